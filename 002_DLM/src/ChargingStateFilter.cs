/*
 * Classifies each charge point status as requesting current or not; ChargePointAllowedDeterminator
 * uses the result as one condition for allowing a slot to charge.
 */
namespace DLM
{
    using System;

    using ChargePoint;

    public static class ChargingStateFilter
    {
        public static bool IsChargePointReadyToCharge(ChargePointStatus state)
        {
            switch (state)
            {
                case ChargePointStatus.Available:
                case ChargePointStatus.NotAvailable:
                case ChargePointStatus.Illegal:
                case ChargePointStatus.ManualStartupRequired:
                case ChargePointStatus.Interrupted:
                case ChargePointStatus.Startup:
                case ChargePointStatus.Terminated:
                case ChargePointStatus.Error:
                    // Only a plugged-in car and the charging states listed next count as
                    // requesting.
                    return false;
                case ChargePointStatus.PluggedIn:
                case ChargePointStatus.Charging:
                case ChargePointStatus.ChargingAndVentilation:
                case ChargePointStatus.ChargingWithReducedCurrent:
                    return true;
                // Statuses not listed, such as an integer cast to the enum, throw instead of
                // counting as not requesting, and the exception reaches the caller of Determine.
                default:
                    throw new ArgumentOutOfRangeException("state", state, null);
            }
        }
    }
}

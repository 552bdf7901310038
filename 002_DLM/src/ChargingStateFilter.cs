namespace DLM
{
    using System;

    using ChargePoint;

    /// <summary>
    /// Maps a charge point status to whether that point is asking for current.
    /// </summary>
    public static class ChargingStateFilter
    {
        public static bool IsChargePointReadyToCharge(ChargePointStatus state)
        {
            switch (state)
            {
                case ChargePointStatus.ChargingStatusNotAttached:
                case ChargePointStatus.ChargingStatusNoShuko:
                case ChargePointStatus.ChargingStatusDP_Low:
                case ChargePointStatus.ChargingStatusDP_High:
                case ChargePointStatus.ChargingStatusReqOK:
                case ChargePointStatus.ChargingStatusDiodeError:
                case ChargePointStatus.ChargingStatusStatusError:
                case ChargePointStatus.ChargingStatusError:
                case ChargePointStatus.ChargingStatusCharging:
                    // The Charging status also returns false, so only the three DP states listed
                    // next count as requesting.
                    return false;
                case ChargePointStatus.ChargingStatusDP_Strike:
                case ChargePointStatus.ChargingStatusDP_Sensor:
                case ChargePointStatus.ChargingStatusDP_Lock:
                    return true;
                default:
                    // A status not listed here throws instead of being treated as not ready.
                    throw new ArgumentOutOfRangeException("state", state, null);
            }
        }
    }
}

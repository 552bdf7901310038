/*
 * Core distributor contract: it takes per-slot allowance changes and the available base current,
 * and reports charging current through ChargingCurrentChanged.
 */
using System;
using ChargePoint.Events;
using DLM.Events;
using UnitValues;

namespace DLM.Interfaces
{
    public interface IChargingCurrentDistributorImplementation
    {
        void ChargePointAllowanceChanged(uint slot, Allowance allowance);
        void AvailableBaseCurrentChanged(CurrentValue baseCurrent);
        event EventHandler<ChargingCurrentEventArgs> ChargingCurrentChanged;
    }
}

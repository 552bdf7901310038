/*
 * Sets the KNX current unit and supplies, per charge point and CO, the action applied to an object
 * value.
 */
using ChargePoint;
using ChargePoint.Interfaces;
using EChargeIIApp.ETSConfiguration;

namespace EChargeIIApp
{
    public interface IChargePointValueProcessor
    {
        void ConfigureKnxCurrentUnit(UnitValues.CurrentUnit unit);
        System.Action<object> ChargePointOperationAction(IGridInterruptableChargePoint cp, CoChargePoint co);
    }
}

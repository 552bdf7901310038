/*
 * Turns values received from KNX communication objects into actions on a grid-interruptable charge
 * point. A caller first sets the unit for received current values with ConfigureKnxCurrentUnit. It
 * then asks ChargePointOperationAction for a delegate for one communication object and invokes
 * that delegate with the raw value. The setpoint delegate reads the configured unit when it runs,
 * so a later unit change also affects delegates obtained earlier.
 */
using System;
using ChargePoint;
using ChargePoint.Interfaces;
using UnitValues;
using log4net;

namespace EChargeIIApp
{
    public class ChargePointValueProcessor : IChargePointValueProcessor
    {
        #region Public Members

        /// <summary>
        /// Configures the unit that is used to convert all current value communication object values
        /// that are received from the KNX/ETS.
        /// If not configured currently, 'A' is always used.
        /// </summary>
        /// <param name="unit">Unit in which received current values are interpreted.</param>
        public void ConfigureKnxCurrentUnit(UnitValues.CurrentUnit unit)
        {
            // GetUnitString runs before the assignment below, so an unknown unit throws here and
            // the previously configured unit stays in effect.
            Logger.Info("KNX current values will be interpreted as " + GetUnitString(unit));
            this._knxCurrentUnit = unit;
        }

        /// <summary>
        /// Retrieves a function belonging to a virtual charge point value that shall be invoked.
        /// The action would, for example, convert the value and trigger a charge point method call.
        /// </summary>
        /// <param name="cp">Charge point, to which the received value is intended.</param>
        /// <param name="co">Communication object, found for specified charge point.</param>
        /// <returns>Action object or null if not found.</returns>
        public Action<object> ChargePointOperationAction(IGridInterruptableChargePoint cp, CoChargePoint co)
        {
            // The null check runs before the switch, so a null charge point throws even for
            // objects that have no action.
            if (cp == null)
            {
                Logger.Debug("Charge point instance is null.");
                throw new ArgumentNullException();
            }

            switch (co)
            {
                case CoChargePoint.CoControlStartStopLoading:
                {
                    Logger.Debug(String.Format("Function found for co {0} is {1}", co.ToString(), "SwitchOperationState"));
                    // The delegate casts its argument to bool, so any other boxed type throws
                    // InvalidCastException when the delegate is invoked.
                    return val =>
                    {
                        ((IChargePoint) cp).SwitchOperationState((bool) val
                            ? OperatingState.Started : OperatingState.Stopped);
                    };
                }

                case CoChargePoint.CoControlChargingInterruption:
                {
                    Logger.Debug(String.Format("Function found for co {0} is {1}", co.ToString(), "SwitchInterruptionState"));
                    return val =>
                    {
                        ((IGridInterruptableChargePoint) cp).SwitchInterruptionState((bool) val
                            ? InterruptionState.Continued : InterruptionState.Interrupted);
                    };
                }

                // The received value is ignored here; any invocation unlocks the plug.
                case CoChargePoint.CoControlUnlockPlug:
                {
                    Logger.Debug(String.Format("Function found for co {0} is {1}", co.ToString(), "UnlockCarConnection"));
                    return val =>
                    {
                        ((IGridInterruptableChargePoint) cp).UnlockCarConnection();
                    };
                }

                case CoChargePoint.CoControlChargeCurrentSetpoint:
                {
                    Logger.Debug(String.Format("Function found for co {0} is {1}", co.ToString(), "SetChargingCurrentSetpoint"));
                    return val =>
                    {
                        try
                        {
                            // The value is rounded to a whole number of the configured unit, with
                            // halves rounded up in magnitude. For example, 15.5 becomes 16.
                            var value = new CurrentValue(Math.Round(Convert.ToDouble(val), 0, MidpointRounding.AwayFromZero), this._knxCurrentUnit);

                            // Nonzero values below the minimum are raised to it, while zero passes
                            // through unchanged. Values above the maximum are lowered to it. With
                            // limits 6 to 16 A: 3.4 gives 6 A, 20 gives 16 A, and 0 stays 0.
                            if (value < ((IGridInterruptableChargePoint) cp).LoadCurrentLimits.Min && !value.Equals(CurrentZero))
                            {
                                value = ((IGridInterruptableChargePoint)cp).LoadCurrentLimits.Min;
                            }
                            else if (((IGridInterruptableChargePoint)cp).LoadCurrentLimits.Max < value)
                            {
                                value = ((IGridInterruptableChargePoint)cp).LoadCurrentLimits.Max;
                            }

                            ((IGridInterruptableChargePoint)cp).SetChargingCurrentSetpoint(value);

                        }
                        catch (Exception ex)
                        {
                            // Every failure in this block is rethrown as InvalidCastException with
                            // the original as inner exception. This includes one thrown by
                            // SetChargingCurrentSetpoint itself.
                            throw new InvalidCastException("Conversion failed", ex);
                        }
                    };
                }

                default:
                {
                    Logger.Debug(String.Format("No function found for co {0}", co.ToString()));
                    // Callers must check for null before invoking the result.
                    return null;
                }
            }
        }

        #endregion

        #region Private Members

        private static readonly ILog Logger = LogManager.GetLogger(typeof(ChargePointValueProcessor).FullName);

        /// <summary>
        /// Read each time a setpoint delegate runs, not when the delegate is created.
        /// </summary>
        UnitValues.CurrentUnit _knxCurrentUnit;

        /// <summary>
        /// Lets an explicit zero setpoint bypass the lower limit.
        /// </summary>
        static readonly CurrentValue CurrentZero = new CurrentValue(0, UnitValues.CurrentUnit.Ampere);

        /// <summary>
        /// Produces the unit label for the log message and rejects units other than ampere and
        /// milliampere.
        /// </summary>
        private string GetUnitString(UnitValues.CurrentUnit unit)
        {
            switch (unit)
            {
                case UnitValues.CurrentUnit.Ampere:
                    return "'A'";
                case UnitValues.CurrentUnit.MilliAmpere:
                    return "'mA'";
                default:
                    throw new ArgumentOutOfRangeException("unit", unit, null);
            }
        }

        #endregion
    }

    /// <summary>
    /// Groups a charge point index with its ETS configuration, the charge point instance and a list
    /// of communication object numbers.
    /// </summary>
    public struct ChargePointEntry
    {
        public uint Index { get; set; }
        public EChargeIIApp.ETSConfiguration.EtsChargePoint EtsChargePoint { get; set; }
        public ChargePoint.Interfaces.IGridInterruptableChargePoint ChargePoint { get; set; }
        public System.Collections.Generic.List<UInt32> ActiveCommunicationObjectList { get; set; }
    }
}

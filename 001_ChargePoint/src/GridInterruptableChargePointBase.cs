/*
 * Abstract decorator that adds grid interruption to an IChargePoint held in _base. Apart from the
 * logger and the two abstract members, every event, method and property forwards to the wrapped
 * point unless a subclass overrides the virtual member. The 0A and 6A subclasses override the
 * interruption, setpoint and operation members to merge sources or throttle current. Pass-through
 * event subscriptions are handed straight to the wrapped point, so the wrapper keeps no subscriber
 * lists for them. Disposing the wrapper disposes the wrapped point, so the wrapper owns it from
 * construction on.
 */
using System;
using ChargePoint.Events;
using ChargePoint.Interfaces;
using log4net;
using ModbusCommunicationManager;
using UnitValues;

namespace ChargePoint
{
    /// <summary>
    ///     Base class for chargepoints which are interruptable by an externe
    ///     grid-interruption relay (usually used for smart-grid or energie managemen)
    /// </summary>
    public abstract class GridInterruptableChargePointBase : IGridInterruptableChargePoint
    {
        /// <summary>
        /// Holds the base chargepoint
        /// </summary>
        protected readonly IChargePoint _base;
        /// <summary>
        /// Read from the wrapped point on every access, not copied at construction.
        /// </summary>
        public ModbusIndividualAddress ClientId { get { return _base.ClientId; } }
        /// <summary>
        /// log4net Logger instance for not Kebasspecific logs
        /// </summary>
        protected ILog Logger { get; private set; }
        public String FullName { get { return _base.FullName; } }

        /// <summary>
        /// An explicit implementation, so the limits are reachable only through an IChargePoint
        /// reference; both get and set go straight to the wrapped point. The 6A subclass reads and
        /// writes the limits through _base directly instead.
        /// </summary>
        CurrentLimits IChargePoint.LoadCurrentLimits
        {
            get { return _base.LoadCurrentLimits; }
            set { _base.LoadCurrentLimits = value; }
        }
        /// <summary>
        /// Constructor hinding base class
        /// </summary>
        protected GridInterruptableChargePointBase(IChargePoint baseChargePoint)
        {
            // _base must be assigned before the logger is created, because FullName reads through
            // it. A null baseChargePoint therefore fails on the next line with a
            // NullReferenceException.
            _base = baseChargePoint;
            // The logger name is the wrapped point's full name followed by the grid-interruption
            // suffix. It is taken once, so a later change of FullName does not rename it.
            Logger = LogManager.GetLogger(FullName + ": Grid-Interruption: ");
        }
        public Type GetChargePointType()
        {
            // Returns the runtime type of the wrapped point, not of this wrapper, so callers see
            // the concrete charge point class behind the decorator.
            return _base.GetType();
        }
        #region Properties / Events
        /// <summary>
        /// Abstract so each subclass decides how grid interruption is reported. The 0A wrapper
        /// derives it from the wrapped point's interruption event; the 6A wrapper raises it itself.
        /// </summary>
        public abstract event EventHandler<InterruptionStateEventArgs> GridInterruptionStateChanged;
        #region Pass-through events
        /// <summary>
        /// Each accessor adds or removes the handler on the wrapped point, so the wrapped point's
        /// event invokes it and this object never stores it. All the pass-through events below work
        /// the same way.
        /// </summary>
        public virtual event EventHandler<FaultStateEventArgs> FaultStateChanged
        {
            add { _base.FaultStateChanged += value; }
            remove { _base.FaultStateChanged -= value; }
        }
        public virtual event EventHandler<StatusEventArgs> StatusChanged
        {
            add { _base.StatusChanged += value; }
            remove { _base.StatusChanged -= value; }
        }
        public virtual event EventHandler<CarConnectionEventArgs> CarConnectionChanged
        {
            add { _base.CarConnectionChanged += value; }
            remove { _base.CarConnectionChanged -= value; }
        }
        public virtual event EventHandler<OperatingStateEventArgs> ChargingStateChanged
        {
            add { _base.ChargingStateChanged += value; }
            remove { _base.ChargingStateChanged -= value; }
        }
        public virtual event EventHandler<ChargingCompletedStateEventArgs> ChargingCompletedStateChanged
        {
            add { _base.ChargingCompletedStateChanged += value; }
            remove { _base.ChargingCompletedStateChanged -= value; }
        }
        /// <summary>
        /// Virtual so interruption wrappers can replace it. Both subclasses do, to filter the
        /// wrapped point's interruption events against their own flags.
        /// </summary>
        public virtual event EventHandler<InterruptionStateEventArgs> InterruptionStateChanged
        {
            add { _base.InterruptionStateChanged += value; }
            remove { _base.InterruptionStateChanged -= value; }
        }
        /// <summary>
        /// The 6A wrapper overrides this to report intended rather than enforced setpoints. The 0A
        /// wrapper keeps the pass-through.
        /// </summary>
        public virtual event EventHandler<ChargingCurrentEventArgs> ChargingCurrentSetpointChanged
        {
            add { _base.ChargingCurrentSetpointChanged += value; }
            remove { _base.ChargingCurrentSetpointChanged -= value; }
        }
        public virtual event EventHandler<ChargingCurrentEventArgs> ChargingCurrentSumChanged
        {
            add { _base.ChargingCurrentSumChanged += value; }
            remove { _base.ChargingCurrentSumChanged -= value; }
        }
        public virtual event EventHandler<ChargingCurrentEventArgs> ChargingCurrentHighestPhaseValueChanged
        {
            add { _base.ChargingCurrentHighestPhaseValueChanged += value; }
            remove { _base.ChargingCurrentHighestPhaseValueChanged -= value; }
        }
        public virtual event EventHandler<ChargingCurrentEventArgs> ChargingCurrentL1Changed
        {
            add { _base.ChargingCurrentL1Changed += value; }
            remove { _base.ChargingCurrentL1Changed -= value; }
        }
        public virtual event EventHandler<ChargingCurrentEventArgs> ChargingCurrentL2Changed
        {
            add { _base.ChargingCurrentL2Changed += value; }
            remove { _base.ChargingCurrentL2Changed -= value; }
        }
        public virtual event EventHandler<ChargingCurrentEventArgs> ChargingCurrentL3Changed
        {
            add { _base.ChargingCurrentL3Changed += value; }
            remove { _base.ChargingCurrentL3Changed -= value; }
        }
        public virtual event EventHandler<ChargingPowerEventArgs> ChargingPowerSumChanged
        {
            add { _base.ChargingPowerSumChanged += value; }
            remove { _base.ChargingPowerSumChanged -= value; }
        }
        public virtual event EventHandler<ChargingPowerEventArgs> ChargingPowerL1Changed
        {
            add { _base.ChargingPowerL1Changed += value; }
            remove { _base.ChargingPowerL1Changed -= value; }
        }
        public virtual event EventHandler<ChargingPowerEventArgs> ChargingPowerL2Changed
        {
            add { _base.ChargingPowerL2Changed += value; }
            remove { _base.ChargingPowerL2Changed -= value; }
        }
        public virtual event EventHandler<ChargingPowerEventArgs> ChargingPowerL3Changed
        {
            add { _base.ChargingPowerL3Changed += value; }
            remove { _base.ChargingPowerL3Changed -= value; }
        }
        public virtual event EventHandler<ChargingEnergyEventArgs> ChargingEnergySumChanged
        {
            add { _base.ChargingEnergySumChanged += value; }
            remove { _base.ChargingEnergySumChanged -= value; }
        }
        public virtual event EventHandler<ChargingEnergyEventArgs> ChargingEnergyL1Changed
        {
            add { _base.ChargingEnergyL1Changed += value; }
            remove { _base.ChargingEnergyL1Changed -= value; }
        }
        public virtual event EventHandler<ChargingEnergyEventArgs> ChargingEnergyL2Changed
        {
            add { _base.ChargingEnergyL2Changed += value; }
            remove { _base.ChargingEnergyL2Changed -= value; }
        }
        public virtual event EventHandler<ChargingEnergyEventArgs> ChargingEnergyL3Changed
        {
            add { _base.ChargingEnergyL3Changed += value; }
            remove { _base.ChargingEnergyL3Changed -= value; }
        }
        public virtual event EventHandler<EnergyConsumptionEventArgs> EnergyConsumptionLastChargeChanged
        {
            add { _base.EnergyConsumptionLastChargeChanged += value; }
            remove { _base.EnergyConsumptionLastChargeChanged -= value; }
        }
        public virtual event EventHandler<EnergyConsumptionEventArgs> TotalEnergyConsumptionChanged
        {
            add { _base.TotalEnergyConsumptionChanged += value; }
            remove { _base.TotalEnergyConsumptionChanged -= value; }
        }
        public virtual event EventHandler<TimeSpanEventArgs> TimeStampStartChargingChanged
        {
            add { _base.TimeStampStartChargingChanged += value; }
            remove { _base.TimeStampStartChargingChanged -= value; }
        }
        public virtual event EventHandler<TimeSpanEventArgs> TimeStampEndChargingChanged
        {
            add { _base.TimeStampEndChargingChanged += value; }
            remove { _base.TimeStampEndChargingChanged -= value; }
        }
        public virtual event EventHandler<TimeSpanEventArgs> LastChargingDurationChanged
        {
            add { _base.LastChargingDurationChanged += value; }
            remove { _base.LastChargingDurationChanged -= value; }
        }
        public virtual event EventHandler<CarIDEventArgs> CarIDChanged
        {
            add { _base.CarIDChanged += value; }
            remove { _base.CarIDChanged -= value; }
        }
        public virtual event EventHandler<SerialNumberEventArgs> SerialNumberChanged
        {
            add { _base.SerialNumberChanged += value; }
            remove { _base.SerialNumberChanged -= value; }
        }
        public virtual event EventHandler<FirmwareVersionEventArgs> FirmwareVersionChanged
        {
            add { _base.FirmwareVersionChanged += value; }
            remove { _base.FirmwareVersionChanged -= value; }
        }
        public virtual event EventHandler<TemperatureEventArgs> InternalTemperatureChanged
        {
            add { _base.InternalTemperatureChanged += value; }
            remove { _base.InternalTemperatureChanged -= value; }
        }
        public virtual event EventHandler<TemperatureWarningEventArgs> TemperatureWarningChanged
        {
            add { _base.TemperatureWarningChanged += value; }
            remove { _base.TemperatureWarningChanged -= value; }
        }
        public virtual event EventHandler<RFIDEventArgs> RFIDTagChanged
        {
            add { _base.RFIDTagChanged += value; }
            remove { _base.RFIDTagChanged -= value; }
        }
        /// <summary>
        /// Both subclasses also attach their own handler to the wrapped point's event through
        /// _base, to re-apply interruption state after reconnects.
        /// </summary>
        public virtual event EventHandler<ConnectedEventArgs> ConnectedChanged
        {
            add { _base.ConnectedChanged += value; }
            remove { _base.ConnectedChanged -= value; }
        }

        #endregion
        #endregion            

        /// <summary>
        /// Also disposes the wrapped point. Subclasses detach their own handlers from _base before
        /// calling this.
        /// </summary>
        public virtual void Dispose()
        {
            _base.Dispose();
        }
        /// <summary>
        /// Communication setup and the connect and disconnect cycle stay entirely with the wrapped
        /// point.
        /// </summary>
        public virtual void InitModbusConnection(IModbusCommunicationManager commManager)
        {
            _base.InitModbusConnection(commManager);
        }
        /// <summary>
        /// By default the setpoint is sent unchanged. The 6A wrapper overrides this to hold values
        /// back during a grid interruption.
        /// </summary>
        public virtual void SetChargingCurrentSetpoint(CurrentValue setpoint)
        {
            _base.SetChargingCurrentSetpoint(setpoint);
        }
        public virtual void StartConnecting()
        {
            _base.StartConnecting();
        }
        public virtual void StopConnecting()
        {
            _base.StopConnecting();
        }
        /// <summary>
        /// Every subclass must implement grid switching; there is no default behaviour.
        /// </summary>
        public abstract void SwitchGridInterruptionState(InterruptionState state);
        /// <summary>
        /// By default the interruption goes straight to the wrapped point; both subclasses override
        /// this.
        /// </summary>
        public virtual void SwitchInterruptionState(InterruptionState state)
        {
            _base.SwitchInterruptionState(state);
        }
        /// <summary>
        /// The 0A wrapper overrides this to refuse Started during a grid interruption.
        /// </summary>
        public virtual void SwitchOperationState(OperatingState state)
        {
            _base.SwitchOperationState(state);
        }
        public virtual void UnlockCarConnection()
        {
            _base.UnlockCarConnection();
        }
    }
}

using System;
using ChargePoint.Interfaces;
using ModbusCommunicationManager;
using Schedulers;
using Timers;
using UnitValues;

namespace ChargePoint.Implementations
{
    /// <summary>
    /// Adds no behaviour of its own; every constructor passes straight through to
    /// ChargePointKebaBase, so the station is driven like the rest of that family.
    /// </summary>
    public sealed class ChargePointEweGoSmart : ChargePointKebaBase
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        /// <param name="slot"></param>
        /// <param name="clientId"></param>
        /// <param name="loadCurrentLimits"></param>
        public ChargePointEweGoSmart(UInt32 slot, IPConfig ipAddr, byte clientId, CurrentLimits loadCurrentLimits, ErrorCallbacks errorCallbackFuncs)
            : base(slot, ipAddr, clientId, loadCurrentLimits, errorCallbackFuncs)
        { }
        /// <summary>
        /// For chargingCompletedMonitoring
        /// </summary>
        /// <param name="slot"></param>
        /// <param name="clientId"></param>
        /// <param name="loadCurrentLimits"></param>
        /// <param name="chargingCompletedMonitoring"></param>
        public ChargePointEweGoSmart(UInt32 slot, IPConfig ipAddr, byte clientId, CurrentLimits loadCurrentLimits, ErrorCallbacks errorCallbackFuncs, IChargingCompletedMonitoring chargingCompletedMonitoring)
            : base(slot, ipAddr, clientId, loadCurrentLimits, errorCallbackFuncs, chargingCompletedMonitoring)
        { }

        /// <summary>
        /// Initializes a chargepoint with a scheduler
        /// </summary>
        /// <param name="slot"></param>
        /// <param name="clientId"></param>
        /// <param name="loadCurrentLimits"></param>
        /// <param name="scheduler"></param>
        public ChargePointEweGoSmart(UInt32 slot, IPConfig ipAddr, byte clientId, CurrentLimits loadCurrentLimits, IScheduler scheduler, ErrorCallbacks errorCallbackFuncs)
            : base(slot, ipAddr, clientId, loadCurrentLimits, scheduler, errorCallbackFuncs)
        { }

        /// <summary>
        /// Initializes a chargepoint with a scheduler and a connecting timer
        /// </summary>
        /// <param name="clientId"></param>
        /// <param name="loadCurrentLimits"></param>
        /// <param name="scheduler"></param>
        /// <param name="connectingTimer"></param>
        public ChargePointEweGoSmart(UInt32 slot, IPConfig ipAddr, byte clientId, CurrentLimits loadCurrentLimits, IScheduler scheduler, ErrorCallbacks errorCallbackFuncs, ITimer connectingTimer)
            : base(slot, ipAddr, clientId, loadCurrentLimits, scheduler, errorCallbackFuncs, connectingTimer)
        { }
    }
}

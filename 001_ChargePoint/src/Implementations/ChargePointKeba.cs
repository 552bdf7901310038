/*
 * A sealed charge point that adds no behaviour of its own: each of its four constructors passes
 * its arguments unchanged to ChargePointKebaBase.
 */
using System.IO.Ports;
using ChargePoint.Interfaces;
using Schedulers;
using Timers;

namespace ChargePoint.Implementations
{
    public sealed class ChargePointKeba : ChargePointKebaBase
    {
        public ChargePointKeba(uint slot, IPConfig ipAddr, byte clientId, CurrentLimits loadCurrentLimits, ErrorCallbacks errorCallbackFuncs)
            : base(slot, ipAddr, clientId, loadCurrentLimits, errorCallbackFuncs)
        {
        }

        /// <summary>
        /// Same as the first overload, plus an IChargingCompletedMonitoring handed to the base.
        /// </summary>
        public ChargePointKeba(uint slot, IPConfig ipAddr, byte clientId, CurrentLimits loadCurrentLimits, ErrorCallbacks errorCallbackFuncs,
            IChargingCompletedMonitoring chargingCompletedMonitoring)
            : base(slot, ipAddr, clientId, loadCurrentLimits, errorCallbackFuncs, chargingCompletedMonitoring)
        {
        }

        /// <summary>
        /// In this overload and the next, the scheduler comes before errorCallbackFuncs, unlike the
        /// first two overloads.
        /// </summary>
        public ChargePointKeba(uint slot, IPConfig ipAddr, byte clientId, CurrentLimits loadCurrentLimits,
            IScheduler scheduler, ErrorCallbacks errorCallbackFuncs)
            : base(slot, ipAddr, clientId, loadCurrentLimits, scheduler, errorCallbackFuncs)
        {
        }

        /// <summary>
        /// Adds a connectingTimer, which the base receives along with the scheduler.
        /// </summary>
        public ChargePointKeba(uint slot, IPConfig ipAddr, byte clientId, CurrentLimits loadCurrentLimits,
            IScheduler scheduler, ErrorCallbacks errorCallbackFuncs, ITimer connectingTimer)
            : base(slot, ipAddr, clientId, loadCurrentLimits, scheduler, errorCallbackFuncs, connectingTimer)
        {
        }
    }
}

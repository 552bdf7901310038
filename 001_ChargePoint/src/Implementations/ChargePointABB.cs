/*
 * Declares a charge point type that adds no logic of its own. Each constructor passes its
 * arguments unchanged to ChargePointKebaBase, so connection handling, polling and events all come
 * from that base class.
 */
namespace ChargePoint.Implementations
{
    using ErrorHandler;
    using Interfaces;
    using Schedulers;
    using Timers;

    public sealed class ChargePointABB : ChargePointKebaBase
    {
        public ChargePointABB(
            uint slot,
            IPConfig ipAddr,
            byte clientId,
            CurrentLimits loadCurrentLimits,
            ErrorCallbacks errorCallbackFuncs)
            : base(slot, ipAddr, clientId, loadCurrentLimits, errorCallbackFuncs)
        {
        }

        /// <summary>
        /// Same as the first overload, but also passes a charging-completed monitor to the base.
        /// </summary>
        public ChargePointABB(
            uint slot,
            IPConfig ipAddr,
            byte clientId,
            CurrentLimits loadCurrentLimits,
            ErrorCallbacks errorCallbackFuncs,
            IChargingCompletedMonitoring chargingCompletedMonitoring)
            : base(slot, ipAddr, clientId, loadCurrentLimits, errorCallbackFuncs, chargingCompletedMonitoring)
        {
        }

        /// <summary>
        /// Takes the scheduler from the caller instead of leaving the choice to the base.
        /// </summary>
        public ChargePointABB(
            uint slot,
            IPConfig ipAddr,
            byte clientId,
            CurrentLimits loadCurrentLimits,
            IScheduler scheduler,
            ErrorCallbacks errorCallbackFuncs)
            : base(slot, ipAddr, clientId, loadCurrentLimits, scheduler, errorCallbackFuncs)
        {
        }

        /// <summary>
        /// Also passes a connecting timer, so both the scheduler and the timer can be supplied from
        /// outside.
        /// </summary>
        public ChargePointABB(
            uint slot,
            IPConfig ipAddr,
            byte clientId,
            CurrentLimits loadCurrentLimits,
            IScheduler scheduler,
            ErrorCallbacks errorCallbackFuncs,
            ITimer connectingTimer)
            : base(
                slot, ipAddr, clientId, loadCurrentLimits, scheduler, errorCallbackFuncs,
                connectingTimer)
        {
        }
    }
}

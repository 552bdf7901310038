/*
 * Adds nothing to ChargePointBenderBase. The sealed class only offers four constructors, and each
 * passes its arguments unchanged to the base constructor with the same parameter list.
 */
using ChargePoint;
using ChargePoint.Events;
using ChargePoint.Exceptions;
using ChargePoint.Implementations;
using ChargePoint.Interfaces;
using System.Threading;
using ErrorHandler;
using Schedulers;
using UnitValues;
using log4net;
using Timers;

namespace ChargePoint.Implementations
{
    /// <summary>
    /// Diese Klasse beschreibt die Mennekes X'tra Professional Wallbox mit einer gleichbleibenden Ladeströmen du verschiedenen Geräten
    /// </summary>
    public sealed class ChargePointMennekes_Professional : ChargePointBenderBase
    {
        /// <summary>
        /// Shortest form, taking only the slot, network settings, client id, current limits and
        /// error callbacks.
        /// </summary>
        public ChargePointMennekes_Professional(uint slot, IPConfig ipConfig, byte clientId, CurrentLimits loadCurrentLimits, ErrorCallbacks errorCallbackFuncs) : base(slot, ipConfig, clientId, loadCurrentLimits, errorCallbackFuncs) { }

        /// <summary>
        /// Same as above, plus a charging-completed monitor as the last argument.
        /// </summary>
        public ChargePointMennekes_Professional(uint slot, IPConfig ipConfig, byte clientId, CurrentLimits loadCurrentLimits, ErrorCallbacks errorCallbackFuncs, IChargingCompletedMonitoring chargingCompletedMonitoring) : base(slot, ipConfig, clientId, loadCurrentLimits, errorCallbackFuncs, chargingCompletedMonitoring) { }

        /// <summary>
        /// Here the scheduler comes before the error callbacks, while in the monitor overload the
        /// extra argument follows them.
        /// </summary>
        public ChargePointMennekes_Professional(uint slot, IPConfig ipConfig, byte clientId, CurrentLimits loadCurrentLimits, IScheduler scheduler, ErrorCallbacks errorCallbackFuncs) : base(slot, ipConfig, clientId, loadCurrentLimits, scheduler, errorCallbackFuncs) { }

        /// <summary>
        /// Scheduler overload with a connecting timer added at the end.
        /// </summary>
        public ChargePointMennekes_Professional(uint slot, IPConfig ipConfig, byte clientId, CurrentLimits loadCurrentLimits, IScheduler scheduler, ErrorCallbacks errorCallbackFuncs, ITimer connectingTimer) : base(slot, ipConfig, clientId, loadCurrentLimits, scheduler, errorCallbackFuncs, connectingTimer) { }
    }
}

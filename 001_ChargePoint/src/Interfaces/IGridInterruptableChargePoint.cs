using System;
using ChargePoint.Events;

namespace ChargePoint.Interfaces
{
    /// <summary>
    /// A charge point that can also be interrupted by the grid operator's relay, apart from the
    /// interruption over KNX.
    /// </summary>
    public interface IGridInterruptableChargePoint : IChargePoint
    {
        event EventHandler<InterruptionStateEventArgs> GridInterruptionStateChanged;

        /// <summary>
        /// Called for the grid operator's relay input; kept apart from SwitchInterruptionState (KNX).
        /// </summary>
        void SwitchGridInterruptionState(InterruptionState state);
    }
}

using System;

namespace ChargePoint
{
    /// <summary>
    /// Callbacks through which a charge point reports its errors to the error handler of its slot.
    /// </summary>
    public struct ErrorCallbacks
    {
        /// <summary>
        /// Sets (or, with NoChargePointError, clears) the error with the given id.
        /// </summary>
        public Action<ErrorHandler.ChargePointErrors, ushort> SetChargePointError;

        /// <summary>
        /// Reports whether the charge point itself is in an error state.
        /// </summary>
        public Action<InternalChargePointErrorState> SetInternalChargePointError;
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using ChargePoint;
using ErrorHandler;

namespace EChargeII.Tests.ChargePoint
{
    /// <summary>
    /// Error callbacks of a slot that remember what the driver reported.
    /// </summary>
    internal sealed class ErrorRecorder
    {
        private readonly List<Tuple<ChargePointErrors, ushort>> _errors = new List<Tuple<ChargePointErrors, ushort>>();

        public ErrorCallbacks Callbacks => new ErrorCallbacks
        {
            SetChargePointError = (error, id) =>
            {
                lock (_errors)
                {
                    _errors.Add(Tuple.Create(error, id));
                }
            },
            SetInternalChargePointError = state => InternalError = state
        };

        public InternalChargePointErrorState? InternalError { get; private set; }

        /// <summary>
        /// The last error reported for the id, null if none.
        /// </summary>
        public ChargePointErrors? Last(ushort id)
        {
            lock (_errors)
            {
                return _errors.LastOrDefault(e => e.Item2 == id)?.Item1;
            }
        }
    }
}

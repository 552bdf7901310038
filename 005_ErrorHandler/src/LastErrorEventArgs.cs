using System;

namespace ErrorHandler
{
    public class LastErrorEventArgs : EventArgs
    {
        public LastErrorEventArgs(ErrorCode value)
        {
            Value = value;
        }

        /// <summary>
        /// Code of the error that became active last.
        /// </summary>
        public ErrorCode Value { get; }
    }
}

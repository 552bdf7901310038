using System;

namespace ErrorHandler
{
    public class LedCodeEventArgs : EventArgs
    {
        public LedCodeEventArgs(int code)
        {
            Code = code;
        }

        /// <summary>
        /// LED code; 0 when no error is active.
        /// </summary>
        public int Code { get; }
    }
}

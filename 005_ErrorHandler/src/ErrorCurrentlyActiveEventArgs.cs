using System;

namespace ErrorHandler
{
    public class ErrorCurrentlyActiveEventArgs : EventArgs
    {
        public ErrorCurrentlyActiveEventArgs(bool isActive)
        {
            IsActive = isActive;
        }

        /// <summary>
        /// True while any error is active.
        /// </summary>
        public bool IsActive { get; }
    }
}

/*
 * Carries one slot's number and whether its invalid-current error is active, as two read-only
 * values set once in the constructor.
 */
using System;

namespace ErrorHandler
{
    public class DlmInvalidCurrentEventArgs : EventArgs
    {
        public DlmInvalidCurrentEventArgs(uint slot, bool isInvalidCurrentErrorActive)
        {
            Slot = slot;
            IsInvalidCurrentErrorActive = isInvalidCurrentErrorActive;
        }

        /// <summary>
        /// 1-based slot number.
        /// </summary>
        public uint Slot { get; }

        public bool IsInvalidCurrentErrorActive { get; }
    }
}

/*
 * Defines the two overcurrent protection modes and the event arguments that carry one. Threshold1A
 * is the enum's default, and the mode is held in a public writable field.
 */
using System;

namespace DLM
{
    public enum OvercurrentProtectionMode
    {
        Threshold1A = 0,

        Threshold10A
    }
}

namespace DLM.Events
{
    public class OvercurrentProtectionModeEventArgs : EventArgs
    {
        public OvercurrentProtectionMode Value;

        public OvercurrentProtectionModeEventArgs(OvercurrentProtectionMode value)
        {
            Value = value;
        }
    }
}

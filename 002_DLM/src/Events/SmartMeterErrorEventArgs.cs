/*
 * Defines the smart meter life state and the event arguments that carry it. IsDead is true only
 * for Dead, which is also the enum's default value.
 */
using System;

namespace DLM.Events
{
    public enum SmartMeterState
    {
        Dead = 0,

        Alive
    }

    public class SmartMeterLifeStateEventArgs : EventArgs
    {
        public SmartMeterState Value;

        public SmartMeterLifeStateEventArgs(SmartMeterState value)
        {
            Value = value;
        }

        public bool IsDead()
        {
            return Value == SmartMeterState.Dead;
        }
    }
}

using System;

namespace DLM.Events
{
    public enum CurrentReadingState
    {
        /// <summary>Invalid current reading. </summary>
        Invalid = 0,

        /// <summary>The charge point reading state has changed to valid. </summary>
        Valid
    }

    /// <summary>
    /// Reports that the current reading became invalid or valid again.
    /// </summary>
    public class InvalidCurrentEventArgs : EventArgs
    {
        /// <summary>
        /// Invalid is the default value of this field.
        /// </summary>
        public CurrentReadingState Value;

        public InvalidCurrentEventArgs(CurrentReadingState value)
        {
            Value = value;
        }

        public bool IsInvalid()
        {
            return Value == CurrentReadingState.Invalid;
        }
    }
}

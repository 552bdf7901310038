/*
 * An exception that carries the numbers of the charge point slots whose configuration is invalid,
 * next to the usual message. Constructors that take a slot list and no inner exception build the
 * message by appending the comma-joined slot numbers. The other constructors with no slot list
 * start with an empty list. The list survives serialization because GetObjectData stores it under
 * a named entry that the serialization constructor reads back.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace EChargeIIApp
{
    [Serializable]
    public class ChargePointConfigException : Exception
    {
        public IList<uint> SlotsWithConfigError { get; }

        public ChargePointConfigException() 
        {
            SlotsWithConfigError = new List<uint>();
        }

        public ChargePointConfigException(string message) : base(message)
        {
            SlotsWithConfigError = new List<uint>();
        }

        public ChargePointConfigException(string message, Exception innerException) : base(message, innerException)
        {
            SlotsWithConfigError = new List<uint>();
        }

        /// <summary>
        /// For example, message "Bad slots" with slots 3 and 7 gives "Bad slots: 3, 7".
        /// </summary>
        public ChargePointConfigException(string message, IList<uint> slotsWithConfigError) : base(SlotListToString(slotsWithConfigError, message))
        {
            SlotsWithConfigError = slotsWithConfigError;
        }

        /// <summary>
        /// This constructor keeps the message as given, without appending the slot numbers.
        /// </summary>
        public ChargePointConfigException(string message, IList<uint> slotsWithConfigError, Exception innerException)
            : base(message, innerException)
        {
            SlotsWithConfigError = slotsWithConfigError;
        }

        public ChargePointConfigException(IList<uint> slotsWithConfigError) : base(SlotListToString(slotsWithConfigError))
        {
            SlotsWithConfigError = slotsWithConfigError;
        }

        [SecurityPermission(SecurityAction.Demand, SerializationFormatter = true)]
        protected ChargePointConfigException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            // The key must match the one written in GetObjectData, or the list cannot be restored.
            SlotsWithConfigError = (IList<uint>)info.GetValue("SlotsWithConfigError", typeof(IList<uint>));
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info?.AddValue("SlotsWithConfigError", SlotsWithConfigError, typeof(IList<uint>));
            base.GetObjectData(info, context);
        }

        /// <summary>
        /// With no message, the default prefix is used before the joined slot numbers.
        /// </summary>
        private static string SlotListToString(IEnumerable<uint> slotsWithConfigError, string message = null)
        {
            if (message != null)
            {
                return (message + ": " + string.Join(", ", slotsWithConfigError));
            }
            return ("Charge points with invalid configuration: " + string.Join(", ", slotsWithConfigError));
        }
    }
}

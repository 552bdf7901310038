using System;
using System.Linq;

namespace ChargePoint.Exceptions
{
    /// <summary>
    /// Needed on each exception type, as Serializable does not pass to subclasses; the protected
    /// constructor alone is not enough.
    /// </summary>
    [Serializable()]
    public class ChargePointNotReachableException : System.Exception
    {
        public ChargePointNotReachableException() : base() { }
        public ChargePointNotReachableException(string message) : base(message) { }
        /// <summary>
        /// The cause stays available as InnerException.
        /// </summary>
        public ChargePointNotReachableException(string message, System.Exception innerException) : base(message, innerException) { }

        // A constructor is needed for serialization when an
        // exception propagates from a remoting server to the client.
        [System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.Demand, SerializationFormatter = true)]
        protected ChargePointNotReachableException(System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
    }
}

using System;
using System.Linq;

namespace ChargePoint.Exceptions
{
    /// <summary>
    /// Serializable is not inherited from System.Exception; without it this type cannot be
    /// serialized, even with the protected constructor below.
    /// </summary>
    [Serializable()]
    public class ChargePointNotIdentifiableException : System.Exception
    {
        public ChargePointNotIdentifiableException() : base() { }
        public ChargePointNotIdentifiableException(string message) : base(message) { }
        /// <summary>
        /// Keeps the original failure reachable through InnerException.
        /// </summary>
        public ChargePointNotIdentifiableException(string message, System.Exception innerException) : base(message, innerException) { }

        // A constructor is needed for serialization when an
        // exception propagates from a remoting server to the client.
        [System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.Demand, SerializationFormatter = true)]
        protected ChargePointNotIdentifiableException(System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
    }
}

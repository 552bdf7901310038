using System;
using System.Runtime.Serialization;

namespace EChargeIIApp
{
	/// <summary>
	/// Serializable together with the protected deserialization constructor below; keep both in
	/// step when adding fields.
	/// </summary>
	[Serializable()]
	public class DynamicLoadManagementMissingCOsException : Exception
	{
		public DynamicLoadManagementMissingCOsException() : base() { }
		public DynamicLoadManagementMissingCOsException(string message) : base(message) { }
		public DynamicLoadManagementMissingCOsException(string message, System.Exception innerException) : base(message, innerException) { }

		// A constructor is needed for serialization when an    
		// exception propagates from a remoting server to the client.  
		protected DynamicLoadManagementMissingCOsException(SerializationInfo info, StreamingContext context) : base(info, context) { }
	}
}

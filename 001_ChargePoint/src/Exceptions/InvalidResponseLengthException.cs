/*
 * Reports a response whose length differs from the expected one, optionally carrying the expected
 * and received lengths as nullable counts. The constructors that take both lengths but no inner
 * exception build their message through BuildErrorMessage, and the others pass the message to the
 * base as given. The lengths survive serialization: GetObjectData writes them under fixed keys and
 * the protected constructor reads them back.
 */
using System;
using System.Runtime.Serialization;

namespace ChargePoint.Exceptions
{
    [Serializable]
    public class InvalidResponseLengthException : Exception
    {
        /// <summary>
        /// Null means unknown; no public member exposes these, and they are carried through
        /// serialization.
        /// </summary>
        private readonly uint? _expectedLength;
        private readonly uint? _receivedLength;

        public InvalidResponseLengthException() : base()
        {
            _expectedLength = null;
            _receivedLength = null;
        }

        public InvalidResponseLengthException(string message) : base(message)
        {
            _expectedLength = null;
            _receivedLength = null;
        }

        public InvalidResponseLengthException(string message, Exception innerException) : base(message, innerException)
        {
            _expectedLength = null;
            _receivedLength = null;
        }

        /// <summary>
        /// The given message becomes a prefix of the built text, e.g. "Read failed" with 4 and null
        /// gives "Read failed Wrong message length received. Expected 4, Got &lt;unknown&gt;."
        /// </summary>
        public InvalidResponseLengthException(string message, uint? expectedLength, uint? receivedLength) : base(BuildErrorMessage(expectedLength, receivedLength, message))
        {
            _expectedLength = expectedLength;
            _receivedLength = receivedLength;
        }

        /// <summary>
        /// Here the message goes to the base unchanged; the lengths are stored but not added to the
        /// text.
        /// </summary>
        public InvalidResponseLengthException(string message, uint? expectedLength, uint? receivedLength, Exception innerException) : base(message, innerException)
        {
            _expectedLength = expectedLength;
            _receivedLength = receivedLength;
        }

        public InvalidResponseLengthException(uint? expectedLength, uint? receivedLength) : base(BuildErrorMessage(expectedLength, receivedLength))
        {
            _expectedLength = expectedLength;
            _receivedLength = receivedLength;
        }

        /// <summary>
        /// The key names must match those written in GetObjectData, or GetValue throws during
        /// deserialization.
        /// </summary>
        [System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.Demand, SerializationFormatter = true)]
        protected InvalidResponseLengthException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            _expectedLength = (uint?) info.GetValue("ExpectedLength", typeof(uint?));
            _receivedLength = (uint?) info.GetValue("ReceivedLength", typeof(uint?));
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info?.AddValue("ExpectedLength", _expectedLength, typeof(uint?));
            info?.AddValue("ReceivedLength", _receivedLength, typeof(uint?));
            base.GetObjectData(info, context);
        }
        
        /// <summary>
        /// A null message adds no prefix and a null length prints as &lt;unknown&gt;, so (4, 2)
        /// gives "Wrong message length received. Expected 4, Got 2."
        /// </summary>
        private static string BuildErrorMessage(uint? expectedLength, uint? receivedLength, string message = null)
        {
            string errorMessage = message == null ? string.Empty : message + " ";
            errorMessage += "Wrong message length received. Expected " + (expectedLength.HasValue ? expectedLength.Value.ToString() : "<unknown>") + ", Got " + (receivedLength.HasValue ? receivedLength.Value.ToString() : "<unknown>") + ".";

            return errorMessage;
        }
    }
}

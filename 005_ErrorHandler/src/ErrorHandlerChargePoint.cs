/*
 * Maps a slot's error reports onto keyed entries in ErrorHandlerBase. Modbus errors are keyed by
 * register id and converted through ToErrorCode, and the slot's own errors by an offset plus their
 * code. Passing ConfigError as the initial state error makes StartEventing return Error once a
 * configuration error has been set. Only the internal and invalid-current errors can be unset
 * here.
 */
using System;

namespace ErrorHandler
{
    /// <summary>
    /// Errors of one charge point slot. Modbus errors are kept per register id; the slot's own
    /// errors under keys above any register id.
    /// </summary>
    public class ErrorHandlerChargePoint : ErrorHandlerBase, IErrorHandlerChargePoint
    {
        /// <summary>
        /// Register ids are ushort, at most 0xFFFF, so this offset plus a code never collides with
        /// them; for example, InternalError (16) gets key 0x10010.
        /// </summary>
        private const int OwnErrorKeyOffset = 0x10000;

        /// <param name="slot">1-based slot number.</param>
        public ErrorHandlerChargePoint(uint slot) : base($"Slot {slot}", ErrorCode.ConfigError)
        {
        }

        public void SetConfigurationError()
        {
            SetError(OwnErrorKeyOffset + (int) ErrorCode.ConfigError, ErrorCode.ConfigError);
        }

        public void SetChargePointError(ChargePointErrors error, ushort id)
        {
            // Each register id holds one entry, so a new error on the same id replaces its old
            // code, and NoChargePointError clears it.
            SetError(id, ToErrorCode(error));
        }

        public void SetInternalChargePointError()
        {
            SetError(OwnErrorKeyOffset + (int) ErrorCode.InternalError, ErrorCode.InternalError);
        }

        public void UnsetInternalChargePointError()
        {
            SetError(OwnErrorKeyOffset + (int) ErrorCode.InternalError, ErrorCode.None);
        }

        public void SetDlmInvalidCurrentError()
        {
            SetError(OwnErrorKeyOffset + (int) ErrorCode.InvalidCurrent, ErrorCode.InvalidCurrent);
        }

        public void UnsetDlmInvalidCurrentError()
        {
            SetError(OwnErrorKeyOffset + (int) ErrorCode.InvalidCurrent, ErrorCode.None);
        }

        private static ErrorCode ToErrorCode(ChargePointErrors error)
        {
            switch (error)
            {
                case ChargePointErrors.NoChargePointError:
                    return ErrorCode.None;
                case ChargePointErrors.ChargePointErrorNotReachable:
                    return ErrorCode.NotReachable;
                case ChargePointErrors.ChargePointErrorWrong:
                    return ErrorCode.WrongDevice;
                case ChargePointErrors.ChargePointCommunicationFault:
                    return ErrorCode.CommFault;
                case ChargePointErrors.ValueOutOfRange:
                    return ErrorCode.OutOfRange;
                case ChargePointErrors.NotSupported:
                    return ErrorCode.NotSupported;
                default:
                    // An undefined enum value throws here, before any entry changes.
                    throw new ArgumentOutOfRangeException(nameof(error), error, null);
            }
        }
    }
}

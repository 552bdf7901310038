using System;

namespace ErrorHandler
{
    public interface IErrorHandlerChargePoint
    {
        event EventHandler<ErrorCurrentlyActiveEventArgs> ErrorCurrentlyActiveChanged;
        event EventHandler<LastErrorEventArgs> LastErrorChanged;
        event EventHandler<LedCodeEventArgs> LedCodeChanged;

        /// <summary>
        /// Raises the current state once and starts eventing; errors set before are only
        /// recorded. Returns Error when a configuration error was recorded.
        /// </summary>
        InitialState StartEventing();

        void SetConfigurationError();

        /// <summary>
        /// Modbus error callback of the drivers. The id is the register, with bit 15 set for
        /// reads (0 = not reachable, 0xFFFF = wrong charge point). NoChargePointError clears the
        /// entry of that id, any other kind sets it.
        /// </summary>
        void SetChargePointError(ChargePointErrors error, ushort id);

        void SetInternalChargePointError();

        void UnsetInternalChargePointError();

        void SetDlmInvalidCurrentError();

        void UnsetDlmInvalidCurrentError();
    }
}

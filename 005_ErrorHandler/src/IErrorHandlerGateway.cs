using System;

namespace ErrorHandler
{
    public interface IErrorHandlerGateway
    {
        event EventHandler<ErrorCurrentlyActiveEventArgs> ErrorCurrentlyActiveChanged;
        event EventHandler<LastErrorEventArgs> LastErrorChanged;
        event EventHandler<LedCodeEventArgs> LedCodeChanged;

        /// <summary>
        /// Raised for every Set/UnsetDlmInvalidCurrent call; the slot's handler records the error.
        /// </summary>
        event EventHandler<DlmInvalidCurrentEventArgs> DlmInvalidCurrentChanged;

        /// <summary>
        /// Raises the current state once and starts eventing; errors set before are only
        /// recorded. Returns Error when an initialisation error was recorded.
        /// </summary>
        InitialState StartEventing();

        void SetInitializationError();

        void SetOvercurrent();

        void UnsetOvercurrent();

        void SetDlmSmartMeterTimeout();

        void UnsetDlmSmartMeterTimeout();

        /// <param name="slot">1-based slot number.</param>
        void SetDlmInvalidCurrent(uint slot);

        /// <param name="slot">1-based slot number.</param>
        void UnsetDlmInvalidCurrent(uint slot);
    }
}

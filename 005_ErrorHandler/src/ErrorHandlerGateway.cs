/*
 * Gateway errors: overcurrent and smart meter timeout are set and cleared through the base
 * SetError, keyed by their own code, with ErrorCode.None written to clear. An invalid DLM current
 * is not stored here; it is only raised per slot as DlmInvalidCurrentChanged.
 */
using System;

namespace ErrorHandler
{
    /// <summary>
    /// Errors of the gateway itself, each kept under its own code.
    /// </summary>
    public class ErrorHandlerGateway : ErrorHandlerBase, IErrorHandlerGateway
    {
        public ErrorHandlerGateway() : base("Gateway", ErrorCode.InitError)
        {
        }

        public event EventHandler<DlmInvalidCurrentEventArgs> DlmInvalidCurrentChanged;

        public void SetInitializationError()
        {
            SetError((int) ErrorCode.InitError, ErrorCode.InitError);
        }

        public void SetOvercurrent()
        {
            SetError((int) ErrorCode.Overcurrent, ErrorCode.Overcurrent);
        }

        public void UnsetOvercurrent()
        {
            // Clearing writes ErrorCode.None under the same key that SetOvercurrent used, so set
            // and unset must cast the same code.
            SetError((int) ErrorCode.Overcurrent, ErrorCode.None);
        }

        public void SetDlmSmartMeterTimeout()
        {
            SetError((int) ErrorCode.MeterTimeout, ErrorCode.MeterTimeout);
        }

        public void UnsetDlmSmartMeterTimeout()
        {
            SetError((int) ErrorCode.MeterTimeout, ErrorCode.None);
        }

        public void SetDlmInvalidCurrent(uint slot)
        {
            // With no subscriber, this call has no effect, because the gateway keeps no per-slot
            // state.
            DlmInvalidCurrentChanged?.Invoke(this, new DlmInvalidCurrentEventArgs(slot, true));
        }

        public void UnsetDlmInvalidCurrent(uint slot)
        {
            DlmInvalidCurrentChanged?.Invoke(this, new DlmInvalidCurrentEventArgs(slot, false));
        }
    }
}

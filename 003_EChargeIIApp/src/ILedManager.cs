/*
 * Accepts integer LED codes for the gateway or a charge point slot, and exposes LedCodeChanged.
 */
using System;
using ErrorHandler;

namespace EChargeIIApp
{
    public interface ILedManager
    {
        void LedCodeChangedGateway(int code);
        void LedCodeChangedChargePoint(uint slot, int code);
        event EventHandler<LedCodeEventArgs> LedCodeChanged;
    }
}

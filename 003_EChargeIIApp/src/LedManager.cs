using System;
using ErrorHandler;

namespace EChargeIIApp
{
    /// <summary>
    /// Merges the LED codes of the gateway and the five slots into one: the gateway code if not 0,
    /// else the first non-zero slot code (slot 1 to 5), else 0.
    /// </summary>
    public class LedManager : ILedManager
    {
        private readonly object _lock = new object();
        private readonly int[] _chargePointCodes = new int[5];
        private int _gatewayCode;
        private int _mergedCode;

        /// <summary>
        /// Raised when the merged code changes.
        /// </summary>
        public event EventHandler<LedCodeEventArgs> LedCodeChanged;

        public void LedCodeChangedGateway(int code)
        {
            lock (_lock)
            {
                _gatewayCode = code;
                UpdateMergedCode();
            }
        }

        /// <summary>
        /// The slot is 1-based.
        /// </summary>
        public void LedCodeChangedChargePoint(uint slot, int code)
        {
            lock (_lock)
            {
                _chargePointCodes[slot - 1] = code;
                UpdateMergedCode();
            }
        }

        private void UpdateMergedCode()
        {
            var mergedCode = _gatewayCode;
            for (var i = 0; mergedCode == 0 && i < _chargePointCodes.Length; i++)
            {
                mergedCode = _chargePointCodes[i];
            }

            if (mergedCode != _mergedCode)
            {
                _mergedCode = mergedCode;
                LedCodeChanged?.Invoke(this, new LedCodeEventArgs(mergedCode));
            }
        }
    }
}

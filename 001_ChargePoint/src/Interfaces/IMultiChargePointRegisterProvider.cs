using System;

namespace ChargePoint.Interfaces
{
    /// <summary>
    /// Register access and error reporting that the parts of an Alfen station share.
    /// </summary>
    public interface IMultiChargePointRegisterProvider
    {
        /// <summary>
        /// Returns null on error or while not connected; errors go to the given callback.
        /// </summary>
        ushort[] ReadHoldingRegisters(byte clientAddress, ushort register, ushort len, Action<byte, ushort, Exception> onClientReadExceptionCallback);

        bool WriteMultipleRegisters(byte clientAddress, ushort register, ushort[] value);

        void HandleClientChargerError(byte clientAddress, ErrorHandler.ChargePointErrors chargePointError, ushort register);

        void HandleClientChargerInternalError(byte clientAddress, InternalChargePointErrorState chargePointInternalError);

        void HandleClientReadException(byte clientAddress, ushort register, Exception ex);

        void DebugLogClientReadException(byte clientAddress, ushort register, Exception ex);
    }
}

namespace ErrorHandler
{
    /// <summary>
    /// Kind of error a charge point driver reports for a Modbus register; NoChargePointError
    /// clears the register's entry.
    /// </summary>
    public enum ChargePointErrors
    {
        NoChargePointError = 0,
        ChargePointErrorNotReachable,
        ChargePointErrorWrong,
        ChargePointCommunicationFault,
        ValueOutOfRange,

        /// <summary>
        /// The charge point refused a command.
        /// </summary>
        NotSupported
    }
}

namespace ChargePoint
{
    /// <summary>
    /// Whether the charge point itself reports an error.
    /// </summary>
    public enum InternalChargePointErrorState
    {
        NoError,
        Error
    }
}

namespace ChargePoint
{
    /// <summary>
    /// Whether the charge point is charging (started) or not (stopped).
    /// </summary>
    public enum OperatingState
    {
        Stopped = 0,
        Started = 1
    }
}

namespace ChargePoint
{
    /// <summary>
    /// Result of the charging completed monitoring.
    /// </summary>
    public enum ChargingCompletedState
    {
        ChargingActive,
        ChargingCompleted
    }
}

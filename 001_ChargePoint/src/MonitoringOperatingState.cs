namespace ChargePoint
{
    /// <summary>
    /// Whether the charging completed monitoring evaluates values; Inactive is the default.
    /// </summary>
    public enum MonitoringOperatingState
    {
        Inactive = 0,
        Active
    }
}

namespace ChargePoint
{
    /// <summary>
    /// Whether a car is plugged in; Disconnected is the default.
    /// </summary>
    public enum CarConnection
    {
        Disconnected = 0,
        Connected = 1
    }
}

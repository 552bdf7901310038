namespace ChargePoint
{
    /// <summary>
    /// Whether the temperature warning of the charge point is active.
    /// </summary>
    public enum TemperatureWarning
    {
        Off = 0,
        On = 1
    }
}

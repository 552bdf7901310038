namespace ChargePoint
{
    /// <summary>
    /// Whether charging is interrupted (paused) or continued. The number is written to the
    /// station as it is (Keba register 5014: 0 = pause, 1 = enable).
    /// </summary>
    public enum InterruptionState
    {
        Interrupted = 0,
        Continued = 1
    }
}

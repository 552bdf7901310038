namespace ErrorHandler
{
    /// <summary>
    /// Code of an error as written to the bus; the number is also the LED code. Names stay at 14
    /// characters or fewer so they fit a bus string.
    /// </summary>
    public enum ErrorCode
    {
        None = 0,

        // Gateway
        InitError = 1,
        Overcurrent = 2,
        MeterTimeout = 3,

        // Charge point
        ConfigError = 10,
        NotReachable = 11,
        WrongDevice = 12,
        CommFault = 13,
        OutOfRange = 14,
        NotSupported = 15,
        InternalError = 16,
        InvalidCurrent = 17
    }
}

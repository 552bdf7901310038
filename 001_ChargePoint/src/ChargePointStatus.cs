namespace ChargePoint
{
    /// <summary>
    /// Status of a charge point; the number is the status byte sent on the bus. Drivers compare
    /// ranges of it, so the order matters.
    /// </summary>
    public enum ChargePointStatus
    {
        Illegal = 0,
        NotAvailable = 1,
        Available = 2,
        PluggedIn = 3,
        ManualStartupRequired = 4,
        Charging = 5,
        ChargingAndVentilation = 6,
        ChargingWithReducedCurrent = 7,
        Interrupted = 8,
        Error = 9,
        Startup = 10,
        Terminated = 11
    }
}

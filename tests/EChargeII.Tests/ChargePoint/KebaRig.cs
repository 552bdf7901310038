namespace EChargeII.Tests.ChargePoint
{
    /// <summary>
    /// A Keba station (protocol 1.02) for the tests of the rules that don't depend on the family.
    /// </summary>
    internal static class KebaRig
    {
        /// <summary>
        /// Device with the given charging state, cable state and current per phase; the setpoint
        /// read-back (1100) follows writes to 5004 and starts at 16 A.
        /// </summary>
        public static TestDevice Start(int port, ushort chargingState, ushort cableState, ushort currentMilliAmpere)
        {
            return TestDevice.Tcp(port, 1)
                .Hr(1, 1018, 0x0102, 0x0300)
                .Hr(1, 1000, 0, chargingState)
                .Hr(1, 1004, 0, cableState)
                .Hr(1, 1008, 0, currentMilliAmpere, 0, currentMilliAmpere, 0, currentMilliAmpere)
                .Hr(1, 1020, 0, 0)
                .Hr(1, 1100, 0, 16000)
                .Mirror(1, 5004, 1101, 1);
        }
    }
}

namespace ChargePoint
{
    /// <summary>
    /// Immutable wrapper around a firmware version string; the string is stored as given, including
    /// null.
    /// </summary>
    public struct FirmwareVersion
    {
        /// <summary>
        /// Holds the Firmware Version as string
        /// </summary>
        public readonly string Value;
        /// <summary>
        /// Instantiating a new thread safe instance
        /// </summary>
        /// <param name="value">Firmware Version as string</param>
        public FirmwareVersion(string value)
        {
            Value = value;
        }
    }
}

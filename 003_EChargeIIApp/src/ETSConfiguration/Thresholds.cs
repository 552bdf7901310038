namespace EChargeIIApp.ETSConfiguration
{
    /// <summary>
    /// Send-on-change thresholds of the measured values.
    /// </summary>
    public struct Thresholds
    {
        public int CurrentMilliAmpere;
        public int PowerWatt;
        public int EnergyWattHour;
        public float TemperatureKelvin;
    }
}

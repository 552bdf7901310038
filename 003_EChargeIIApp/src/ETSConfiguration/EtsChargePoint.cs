/*
 * Holds one charge point slot's settings, filled by EtsConfiguration.ReadChargePointParameter.
 * There, most numeric fields keep only the low 8 bits of their parameter, while the completion
 * threshold keeps the full int.
 */
using ChargePoint;

namespace EChargeIIApp.ETSConfiguration
{
    public struct EtsChargePoint
    {
        public ChargePointType ChargePointType;
        public ChargePoint.IPConfig ChargePointIpConfig;
        public byte ModbusClientId;
        public byte LoadCurrentMinAmpere;
        public byte LoadCurrentMaxAmpere;
        public byte TemperatureWarning;
        public int ChargingCompletedThresholdMilliAmpere;
        public byte ChargingCompletedTimeMinutes;
    };
}

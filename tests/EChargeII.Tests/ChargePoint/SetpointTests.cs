using ChargePoint;
using ChargePoint.Implementations;
using ErrorHandler;
using UnitValues;
using Xunit;

namespace EChargeII.Tests.ChargePoint
{
    /// <summary>
    /// The driver keeps the station's setpoint within the ETS limits and refuses values outside
    /// the station's range.
    /// </summary>
    public class SetpointTests
    {
        [Fact]
        public void ReadBackAboveTheLimitIsRewrittenAndOutOfRangeSetpointIsRefused()
        {
            using (var device = KebaRig.Start(0, 3, 7, 10000).Hr(1, 1100, 0, 20000)) // station set to 20 A
            using (var manager = new ModbusCommunicationManager.ModbusCommunicationManager("unused"))
            {
                var errors = new ErrorRecorder();
                using (var cp = new ChargePointKeba(1, device.IpConfig, 1, new CurrentLimits(new CurrentValue(6), new CurrentValue(16)), errors.Callbacks, null))
                {
                    // A subscriber makes the driver poll the read-back (1100).
                    cp.ChargingCurrentSetpointChanged += (s, e) => { };
                    cp.InitModbusConnection(manager);
                    cp.StartConnecting();

                    Assert.True(Wait.Until(() => device.LastWrite(1, 5004) != null));
                    Assert.Equal(new ushort[] { 16000 }, device.LastWrite(1, 5004));

                    int writes = device.Writes(1, 5004).Count;
                    cp.SetChargingCurrentSetpoint(new CurrentValue(3));
                    Assert.Equal(ChargePointErrors.ValueOutOfRange, errors.Last(5004));
                    Assert.Equal(writes, device.Writes(1, 5004).Count);
                }
            }
        }
    }
}

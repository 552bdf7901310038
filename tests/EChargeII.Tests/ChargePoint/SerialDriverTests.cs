using ChargePoint;
using ChargePoint.Implementations;
using ErrorHandler;
using UnitValues;
using Xunit;

namespace EChargeII.Tests.ChargePoint
{
    /// <summary>
    /// The serial driver families against a device on a socat pty pair, built as the charge point
    /// factory builds them, with the serial master of the communication manager.
    /// </summary>
    public class SerialDriverTests
    {
        private static readonly CurrentLimits Limits = new CurrentLimits(new CurrentValue(6), new CurrentValue(16));

        [Fact]
        public void AblOverAsciiIdentifiesReportsAndWritesItsRegisters()
        {
            using (var device = TestDevice.Serial(true, 38400, 1))
            using (var manager = new ModbusCommunicationManager.ModbusCommunicationManager(device.MasterPortName))
            {
                device.Hr(1, 1, 0x0100, 0x2300) // device id, firmware 2.3
                    .Hr(1, 46, 0x2EC2, 0x8000 | 200, 1000, 90, 100); // charging, car, duty 20 %, L3 none, L2 9 A, L1 10 A
                var errors = new ErrorRecorder();
                using (var cp = new ChargePointABL(1, 1, Limits, errors.Callbacks, null))
                {
                    TestDevice.AssertConnectsCharging(cp, manager, errors, "2.3");

                    cp.SetChargingCurrentSetpoint(new CurrentValue(10));
                    Assert.Equal(new ushort[] { 166 }, device.LastWrite(1, 20)); // duty 16.6 %
                    cp.SwitchInterruptionState(InterruptionState.Continued);
                    Assert.Equal(new ushort[] { 0xA1A1 }, device.LastWrite(1, 5));
                    cp.SwitchInterruptionState(InterruptionState.Interrupted);
                    Assert.Equal(new ushort[] { 0xE0E0 }, device.LastWrite(1, 5));
                }
            }
        }

        [Fact]
        public void StoehrOverRtuIdentifiesReportsAndWritesItsRegisters()
        {
            using (var device = TestDevice.Serial(false, 2400, 2))
            using (var manager = new ModbusCommunicationManager.ModbusCommunicationManager(device.MasterPortName))
            {
                device.Hr(2, 1, 12, 3, 10, 0); // firmware 1.2, charging, setpoint 10 A, not locked
                var errors = new ErrorRecorder();
                using (var cp = new ChargePointStoehr(1, 2, new CurrentLimits(new CurrentValue(8), new CurrentValue(16)), errors.Callbacks))
                {
                    ChargePointStatus? status = null;
                    CurrentValue highest = null;
                    string firmware = null;
                    cp.StatusChanged += (s, e) => status = e.Value;
                    cp.ChargingCurrentHighestPhaseValueChanged += (s, e) => highest = e.Value;
                    cp.FirmwareVersionChanged += (s, e) => firmware = e.Value.Value;

                    cp.InitModbusConnection(manager);
                    cp.StartConnecting();

                    // Connecting writes the configured minimum as default current.
                    Assert.Equal(new ushort[] { 8 }, device.LastWrite(2, 6));
                    Assert.Equal(ChargePointErrors.NoChargePointError, errors.Last(0));
                    Assert.True(Wait.Until(() => status != null && highest?.AsAmpere == 10 && firmware != null));
                    Assert.Equal(ChargePointStatus.Charging, status);
                    Assert.Equal("1.2", firmware);

                    cp.SetChargingCurrentSetpoint(new CurrentValue(12));
                    Assert.Equal(new ushort[] { 12 }, device.LastWrite(2, 3));
                    cp.SwitchInterruptionState(InterruptionState.Interrupted);
                    Assert.Equal(new ushort[] { 1 }, device.LastWrite(2, 4));
                    cp.StartConnecting(); // a reconnect while paused still identifies the station
                    Assert.NotEqual(ChargePointErrors.ChargePointErrorWrong, errors.Last(0xFFFF));
                    cp.SwitchInterruptionState(InterruptionState.Continued);
                    Assert.Equal(new ushort[] { 0 }, device.LastWrite(2, 4));
                }
            }
        }

        [Fact]
        public void VallanexOverRtuIdentifiesReportsAndWritesItsRegisters()
        {
            using (var device = TestDevice.Serial(false, 19200, 3))
            using (var manager = new ModbusCommunicationManager.ModbusCommunicationManager(device.MasterPortName))
            {
                device.Ir(3, 4, 0x0108, 7, 100, 90, 0) // layout 1.08, charging, L1-L3 in 0.1 A
                    .Ir(3, 200, 1)
                    .Ir(3, 203, 1)
                    .Ir(3, 14, 2300) // power W
                    .Hr(3, 261, 160); // max current 16 A
                var errors = new ErrorRecorder();
                using (var cp = new ChargePointVallanexEnergyControl(1, 3, Limits, null, errors.Callbacks, null))
                {
                    ChargePointStatus? status = null;
                    CurrentValue currentL1 = null;
                    cp.StatusChanged += (s, e) => status = e.Value;
                    cp.ChargingCurrentL1Changed += (s, e) => currentL1 = e.Value;

                    cp.InitModbusConnection(manager);
                    cp.StartConnecting();

                    Assert.Equal(ChargePointErrors.NoChargePointError, errors.Last(0));
                    Assert.True(Wait.Until(() => status != null && currentL1 != null));
                    Assert.Equal(ChargePointStatus.Charging, status);
                    Assert.Equal(10, currentL1.AsAmpere, 6);

                    cp.SetChargingCurrentSetpoint(new CurrentValue(10.5));
                    Assert.Equal(new ushort[] { 105 }, device.LastWrite(3, 261));
                    cp.SwitchInterruptionState(InterruptionState.Interrupted);
                    Assert.Equal(new ushort[] { 0 }, device.LastWrite(3, 261));
                    cp.SwitchInterruptionState(InterruptionState.Continued);
                    Assert.Equal(new ushort[] { 105 }, device.LastWrite(3, 261));
                }
            }
        }
    }
}

using System.Collections.Generic;
using System.Threading;
using ChargePoint;
using ChargePoint.Implementations;
using ChargePoint.Interfaces;
using UnitValues;
using Xunit;

namespace EChargeII.Tests.ChargePoint
{
    /// <summary>
    /// The grid interruption wrappers the factory puts around a driver (P19 = 0 A or 6 A).
    /// </summary>
    public class GridInterruptionTests
    {
        [Fact]
        public void Wrapper0AStopsOnGridInterruptionAndKeepsTheKnxStateApart()
        {
            using (var device = KebaRig.Start(0, 2, 0, 0)) // available, no car
            using (var manager = new ModbusCommunicationManager.ModbusCommunicationManager("unused"))
            using (var cp = new GridInterruptableChargePoint0A(new ChargePointKeba(1, device.IpConfig, 1, new CurrentLimits(new CurrentValue(6), new CurrentValue(16)), new ErrorRecorder().Callbacks, null)))
            {
                var knxStates = new List<InterruptionState>();
                int polls = 0;
                cp.InterruptionStateChanged += (s, e) =>
                {
                    lock (knxStates)
                    {
                        knxStates.Add(e.Value);
                    }
                };
                cp.StatusChanged += (s, e) => Interlocked.Increment(ref polls);
                cp.InitModbusConnection(manager);
                cp.StartConnecting();
                Assert.Equal(new ushort[] { 1 }, device.LastWrite(1, 5014)); // released on connect

                cp.SwitchGridInterruptionState(InterruptionState.Interrupted);
                Assert.Equal(new ushort[] { 0 }, device.LastWrite(1, 5014));
                int seen = polls;
                Assert.True(Wait.Until(() => polls >= seen + 2));
                lock (knxStates)
                {
                    // The station is paused, but not by KNX.
                    Assert.DoesNotContain(InterruptionState.Interrupted, knxStates);
                }

                cp.SwitchInterruptionState(InterruptionState.Interrupted);
                cp.SwitchGridInterruptionState(InterruptionState.Continued);
                Assert.Equal(new ushort[] { 0 }, device.LastWrite(1, 5014)); // KNX still holds it
                cp.SwitchInterruptionState(InterruptionState.Continued);
                Assert.Equal(new ushort[] { 1 }, device.LastWrite(1, 5014));
            }
        }

        [Fact]
        public void Wrapper6ALowersToSixAmpereAndRestoresTheConfiguredLimitsAfterRepeatedTelegrams()
        {
            using (var device = KebaRig.Start(0, 3, 7, 10000)) // charging
            using (var manager = new ModbusCommunicationManager.ModbusCommunicationManager("unused"))
            using (var cp = new GridInterruptableChargePoint6A(new ChargePointKeba(1, device.IpConfig, 1, new CurrentLimits(new CurrentValue(8), new CurrentValue(16)), new ErrorRecorder().Callbacks, null), false))
            {
                CurrentValue readBack = null;
                cp.ChargingCurrentSetpointChanged += (s, e) => readBack = e.Value;
                cp.InitModbusConnection(manager);
                cp.StartConnecting();

                // The first read-back (1100) must be in before the test goes on: one arriving
                // during the interruption would count as a new target set at the station.
                Assert.True(Wait.Until(() => readBack != null));
                cp.SetChargingCurrentSetpoint(new CurrentValue(16));
                Assert.Equal(new ushort[] { 16000 }, device.LastWrite(1, 5004));

                cp.SwitchGridInterruptionState(InterruptionState.Interrupted);
                Assert.Equal(new ushort[] { 6000 }, device.LastWrite(1, 5004));
                Assert.Equal(6, ((IChargePoint)cp).LoadCurrentLimits.Min.AsAmpere, 6);
                cp.SwitchGridInterruptionState(InterruptionState.Interrupted); // the telegram repeats

                // A new target during the interruption is held back.
                int writes = device.Writes(1, 5004).Count;
                cp.SetChargingCurrentSetpoint(new CurrentValue(12));
                Assert.Equal(writes, device.Writes(1, 5004).Count);

                cp.SwitchGridInterruptionState(InterruptionState.Continued);
                Assert.Equal(8, ((IChargePoint)cp).LoadCurrentLimits.Min.AsAmpere, 6);
                Assert.Equal(16, ((IChargePoint)cp).LoadCurrentLimits.Max.AsAmpere, 6);
                Assert.Equal(new ushort[] { 12000 }, device.LastWrite(1, 5004));
            }
        }
    }
}

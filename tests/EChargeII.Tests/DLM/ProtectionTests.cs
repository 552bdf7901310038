using System.Diagnostics;
using System.Linq;
using System.Threading;
using ChargePoint;
using Xunit;

namespace EChargeII.Tests.DLM
{
    /// <summary>
    /// Overcurrent protection, the peak consumer hold and the smart meter monitoring: each holds
    /// the slots at their minimum.
    /// </summary>
    public class ProtectionTests
    {
        [Fact]
        public void OvercurrentWithAllSlotsIdleUsesOneAmpereAndInterruptsAfterTheDelay()
        {
            // Fuse 32 A, no reserve; the slot draws 20 A, so overcurrent = meter - 32 A. The slot
            // is not requesting and reads back its 6 A minimum: idle, threshold 1 A.
            const double ratio = 20;
            using (var rig = new DlmRig(DlmRig.Factory(32, 0, ratio).WithChargingCurrentLimits(1, DlmRig.Limits(6, 16))))
            {
                rig.Dlm.ChargingCurrentSetpointReadingChanged(1, DlmRig.A(6));
                rig.Current(1, 20);
                rig.Meter(33, 33, 33);
                Assert.Equal(new[] { "Meter Alive", "1:Continued", "Overcurrent Inactive" }, rig.Events);

                var watch = Stopwatch.StartNew();
                rig.Meter(33.5, 33.5, 33.5);
                Assert.Equal("Overcurrent Active", rig.Events.Last());
                Assert.Equal(6, rig.Last(1), 6);

                // Interrupted after 10 s (scaled), not at once.
                rig.WaitUntil(() => rig.Events.Last() == "1:Interrupted", "interruption");
                Assert.True(watch.Elapsed.TotalSeconds > 0.8 * 10 / ratio, $"interrupted after {watch.Elapsed}");

                rig.Meter(32, 32, 32);
                Assert.Equal(new[] { "1:Continued", "Overcurrent Inactive" }, rig.Events.Skip(rig.Events.Count - 2));
            }
        }

        [Fact]
        public void OvercurrentWhileChargingUsesTenAmpereAndDropsToTheMinimumAtOnce()
        {
            using (var rig = new DlmRig(DlmRig.Factory(32, 0, 100).WithChargingCurrentLimits(1, DlmRig.Limits(6, 16))))
            {
                // Requesting and reading back 12 A, above its minimum: threshold 10 A.
                rig.Status(1, ChargePointStatus.Charging);
                rig.Dlm.ChargingCurrentSetpointReadingChanged(1, DlmRig.A(12));
                rig.Current(1, 20);
                // Meter 40 A: base 12 A.
                rig.Meter(40, 40, 40);
                rig.WaitForSetpoint(1, 12);

                // 10 A over the base is not over the threshold; the lower base applies at once.
                rig.Meter(42, 42, 42);
                Assert.Equal(10, rig.Last(1), 6);
                Assert.Equal("Overcurrent Inactive", rig.Events.Last(e => e.StartsWith("Overcurrent")));

                rig.Meter(42.5, 42.5, 42.5);
                Assert.Equal("Overcurrent Active", rig.Events.Last(e => e.StartsWith("Overcurrent")));
                Assert.Equal(6, rig.Last(1), 6);
            }
        }

        [Fact]
        public void PeakConsumerHoldsTheMinimumUntilAReadingAfterTheHold()
        {
            // Ratio 10: the 20 s hold lasts 2 s. Meter 25 A of 32 A: base 7 A, target 7 A.
            using (var rig = new DlmRig(DlmRig.Factory(32, 0, 10).WithChargingCurrentLimits(1, DlmRig.Limits(6, 16))))
            {
                rig.Status(1, ChargePointStatus.Charging);
                rig.Meter(25, 25, 25);
                rig.WaitForSetpoint(1, 7);

                rig.Dlm.SignalPeakConsumerActivity();
                Assert.Equal(6, rig.Last(1), 6);
                var count = rig.Setpoints(1).Count;

                // A second signal restarts the hold; a reading within it changes nothing.
                Thread.Sleep(1200);
                rig.Dlm.SignalPeakConsumerActivity();
                Thread.Sleep(1200);
                rig.Meter(25, 25, 25);
                // After the hold the minimum stays until the next reading.
                Thread.Sleep(2000);
                Assert.Equal(count, rig.Setpoints(1).Count);

                rig.Meter(25, 25, 25);
                rig.WaitForSetpoint(1, 7);
            }
        }

        [Fact]
        public void SmartMeterTimeoutHoldsTheMinimumUntilTheNextReading()
        {
            // Timeout 90 s, ratio 30: the meter is dead 3 s after the last reading.
            using (var rig = new DlmRig(DlmRig.Factory(32, 0, 30, 90).WithChargingCurrentLimits(1, DlmRig.Limits(6, 16))))
            {
                rig.Status(1, ChargePointStatus.Charging);
                var watch = Stopwatch.StartNew();
                rig.Meter(25, 25, 25);
                Assert.Equal("Meter Alive", rig.Events.First());
                rig.WaitForSetpoint(1, 7);

                rig.WaitUntil(() => rig.Events.Contains("Meter Dead"), "meter timeout");
                Assert.True(watch.Elapsed.TotalSeconds > 2.4, $"dead after {watch.Elapsed}");
                rig.WaitForSetpoint(1, 6);

                rig.Meter(25, 25, 25);
                Assert.Equal("Meter Alive", rig.Events.Last(e => e.StartsWith("Meter")));
                rig.WaitForSetpoint(1, 7);
            }
        }
    }
}

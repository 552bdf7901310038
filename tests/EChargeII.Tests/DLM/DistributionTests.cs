using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using ChargePoint;
using DLM.Interfaces;
using Xunit;

namespace EChargeII.Tests.DLM
{
    /// <summary>
    /// The available base current (fuse minus reserve, minus what others draw) shared over the
    /// slots, and the ramp that leads each slot to its share.
    /// </summary>
    public class DistributionTests
    {
        [Fact]
        public void SlotRampsUpInHalfAmpereStepsAndDropsAtOnce()
        {
            // Fuse 32 A, 10 % reserve: Imax 28.8 A. Meter 20 A of which the slot draws 10 A: base
            // 18.8 A, 12.8 A above the 6 A minimum covers the 10 A headroom, so the target is 16 A.
            const double ratio = 40;
            using (var rig = new DlmRig(DlmRig.Factory(32, 3.2, ratio).WithChargingCurrentLimits(1, DlmRig.Limits(6, 16))))
            {
                rig.Status(1, ChargePointStatus.Charging);
                rig.Current(1, 10);
                var watch = Stopwatch.StartNew();
                rig.Meter(20, 20, 20);
                rig.WaitForSetpoint(1, 16);

                // 0.5 A per 120 s / (16 A / 0.5 A) = 3.75 s (scaled), 20 steps from 6 A to 16 A.
                Assert.True(watch.Elapsed.TotalSeconds > 0.8 * 20 * 3.75 / ratio, $"ramp took {watch.Elapsed}");
                var setpoints = rig.Setpoints(1);
                Assert.Equal(6, setpoints.First(), 6);
                Assert.All(setpoints.Zip(setpoints.Skip(1), (a, b) => b - a), step => Assert.InRange(step, 0.499, 0.501));

                // Meter 29 A: base 9.8 A, applied at once.
                rig.Meter(29, 29, 29);
                Assert.Equal(9.8, rig.Last(1), 6);
            }
        }

        /// <param name="limits">min-max per slot 1, 2, ...</param>
        /// <param name="expected">final setpoint per slot</param>
        [Theory]
        // Base 32 A, two slots 6-16 A: 20 A above the minimums, both get their maximum.
        [InlineData(32, 0, 0, 0, 0u, "6-16 6-16", "16 16")]
        // Imax 60 A, worst phase 40 A of which the slots draw 25 A: base 45 A; 33 A above the
        // minimums does not cover 2 x 26 A headroom, so each gets 6 + 16.5 A.
        [InlineData(63, 3, 25, 40, 0u, "6-32 6-32", "22.5 22.5")]
        // Fuse 50 A, reserve 5 A, meter 7 A: base 38 A, 20 A to share. The 2 A headroom fits
        // into a third: slot 1 gets its maximum; the other two share the 18 A left.
        [InlineData(50, 5, 0, 7, 0u, "6-8 6-16 6-32", "8 15 15")]
        // Prioritized slot 2 is served first: base 20.8 A, 8.8 A above the minimums all to slot 2.
        [InlineData(32, 3.2, 0, 8, 2u, "6-16 6-16", "6 14.8")]
        // Base 7 A is below the sum of the minimums: every slot stays at its minimum.
        [InlineData(32, 0, 0, 25, 0u, "6-16 6-16", "6 6")]
        public void BaseCurrentIsSharedOverTheSlots(double fuse, double reserve, double slot1Current, double meter,
            uint prioritizedSlot, string limits, string expected)
        {
            var bounds = limits.Split(' ').Select(l => l.Split('-').Select(Parse).ToArray()).ToArray();
            var targets = expected.Split(' ').Select(Parse).ToArray();
            var factory = DlmRig.Factory(fuse, reserve, 100);
            for (uint slot = 1; slot <= bounds.Length; slot++)
            {
                factory.WithChargingCurrentLimits(slot, DlmRig.Limits(bounds[slot - 1][0], bounds[slot - 1][1]));
            }
            if (prioritizedSlot != 0)
            {
                factory.WithPrioritizedChargePoint(prioritizedSlot);
            }

            using (var rig = new DlmRig(factory))
            {
                for (uint slot = 1; slot <= bounds.Length; slot++)
                {
                    rig.Status(slot, ChargePointStatus.Charging);
                }
                rig.Current(1, slot1Current);
                rig.Meter(meter, meter, meter);

                for (uint slot = 1; slot <= bounds.Length; slot++)
                {
                    rig.WaitForSetpoint(slot, targets[slot - 1]);
                }
                Thread.Sleep(200);
                for (uint slot = 1; slot <= bounds.Length; slot++)
                {
                    Assert.Equal(targets[slot - 1], rig.Last(slot), 6);
                    Assert.All(rig.Setpoints(slot), a => Assert.InRange(a, bounds[slot - 1][0], bounds[slot - 1][1]));
                }
            }
        }

        /// <param name="steps">readings "L1|L2|L3=setpoint" (empty phase: not in the reading); the
        /// first ramps up, each later one is applied at once</param>
        [Theory]
        // Three phases: the worst phase counts, and a phase missing from a reading keeps its value.
        [InlineData(SmartMeterPhases.Three, "10|20|5=32 40||=23 ||45=18 |50|=13 0||=13")]
        // One phase: only L1 counts; a reading of L2 and L3 alone is dropped.
        [InlineData(SmartMeterPhases.One, "20||=32 |60|60=32 40||=23")]
        public void WorstPhaseOfTheReadingSetsTheBase(SmartMeterPhases phases, string steps)
        {
            // Fuse 63 A, no reserve, one slot 6-32 A: its setpoint is 63 A minus the worst phase.
            using (var rig = new DlmRig(DlmRig.Factory(63, 0, 100, phases: phases).WithChargingCurrentLimits(1, DlmRig.Limits(6, 32))))
            {
                rig.Status(1, ChargePointStatus.Charging);
                var first = true;
                foreach (var step in steps.Split(' '))
                {
                    var phase = step.Split('=')[0].Split('|').Select(p => p.Length == 0 ? (double?)null : Parse(p)).ToArray();
                    var setpoint = Parse(step.Split('=')[1]);
                    rig.Meter(phase[0], phase[1], phase[2]);
                    if (first)
                    {
                        rig.WaitForSetpoint(1, setpoint);
                        first = false;
                    }
                    Assert.Equal(setpoint, rig.Last(1), 6);
                }
            }
        }

        private static double Parse(string text)
        {
            return double.Parse(text, CultureInfo.InvariantCulture);
        }
    }
}

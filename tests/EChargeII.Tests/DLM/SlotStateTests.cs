using System;
using System.Linq;
using System.Threading;
using ChargePoint;
using Xunit;

namespace EChargeII.Tests.DLM
{
    /// <summary>
    /// What a slot reports (status, interruption, completion, error, current reading) and the grid
    /// interruption decide whether it may take more than its minimum.
    /// </summary>
    public class SlotStateTests
    {
        /// <summary>Fuse 32 A, no reserve, meter 0 A: base 32 A, a single 6-16 A slot targets 16 A.</summary>
        private static DlmRig Rig(double ratio)
        {
            var rig = new DlmRig(DlmRig.Factory(32, 0, ratio).WithChargingCurrentLimits(1, DlmRig.Limits(6, 16)));
            rig.Meter(0, 0, 0);
            return rig;
        }

        [Fact]
        public void PluggedInAndChargingStatusesRequestCurrent()
        {
            var requesting = new[]
            {
                ChargePointStatus.PluggedIn, ChargePointStatus.Charging,
                ChargePointStatus.ChargingAndVentilation, ChargePointStatus.ChargingWithReducedCurrent
            };
            using (var rig = Rig(100))
            {
                foreach (ChargePointStatus status in Enum.GetValues(typeof(ChargePointStatus)))
                {
                    rig.Status(1, ChargePointStatus.Available);
                    Assert.Equal(6, rig.Last(1), 6);
                    rig.Status(1, status);
                    if (requesting.Contains(status))
                    {
                        rig.WaitUntil(() => rig.Last(1) > 6, $"ramp for {status}");
                    }
                    else
                    {
                        Thread.Sleep(250);
                        Assert.False(rig.Last(1) > 6, $"{status} got {rig.Last(1)} A");
                    }
                }
            }
        }

        [Theory]
        [InlineData("grid")]
        [InlineData("interrupted")]
        public void SlotIsHeldAtItsMinimumUntilTheCauseEnds(string cause)
        {
            using (var rig = Rig(100))
            {
                rig.Status(1, ChargePointStatus.Charging);
                rig.WaitForSetpoint(1, 16);

                Apply(rig, cause, true);
                Assert.Equal(6, rig.Last(1), 6);

                Apply(rig, cause, false);
                rig.WaitForSetpoint(1, 16);
            }
        }

        private static void Apply(DlmRig rig, string cause, bool active)
        {
            var state = active ? InterruptionState.Interrupted : InterruptionState.Continued;
            if (cause == "grid")
            {
                rig.Dlm.GridInterruptionChanged(state);
            }
            else
            {
                rig.Dlm.InterruptionReadingChanged(1, state);
            }
        }

        [Fact]
        public void KnxInterruptionIsPassedToTheSlotAtOnce()
        {
            using (var rig = Rig(100))
            {
                Assert.True(rig.Dlm.InterruptionChanged(1, InterruptionState.Interrupted));
                Assert.Equal("1:Interrupted", rig.Events.Last());
                Assert.True(rig.Dlm.InterruptionChanged(1, InterruptionState.Continued));
                Assert.Equal("1:Continued", rig.Events.Last());
                Assert.False(rig.Dlm.InterruptionChanged(7, InterruptionState.Interrupted));
            }
        }

        [Fact]
        public void ChargePointErrorPausesTheRampAtOnce()
        {
            // Ratio 20: one 0.5 A step every 3.75 s / 20 = 0.19 s; an error that lasts 90 s / 20 =
            // 4.5 s holds the slot at its minimum.
            using (var rig = Rig(20))
            {
                rig.Status(1, ChargePointStatus.Charging);
                rig.WaitUntil(() => rig.Last(1) >= 7, "ramp start");
                rig.Dlm.ErrorStateChanged(1, InternalChargePointErrorState.Error);
                var count = rig.Setpoints(1).Count;
                Thread.Sleep(800);
                Assert.InRange(rig.Setpoints(1).Count, count, count + 1);

                rig.Dlm.ErrorStateChanged(1, InternalChargePointErrorState.NoError);
                rig.WaitForSetpoint(1, 16);

                rig.Dlm.ErrorStateChanged(1, InternalChargePointErrorState.Error);
                rig.WaitUntil(() => rig.Last(1) == 6, "minimum after the scaled delay", 10);
            }
        }

        [Theory]
        [InlineData("invalid")]
        [InlineData("completed")]
        public void SlotLeftOutOfTheSumIsHeldAtItsMinimum(string cause)
        {
            // Fuse 32 A, 10 % reserve: Imax 28.8 A; two slots 6-16 A, slot 1 draws 8 A.
            using (var rig = new DlmRig(DlmRig.Factory(32, 3.2, 40)
                       .WithChargingCurrentLimits(1, DlmRig.Limits(6, 16))
                       .WithChargingCurrentLimits(2, DlmRig.Limits(6, 16))))
            {
                // A NaN first reading is dropped (left as coded).
                rig.Current(1, double.NaN);
                Assert.Empty(rig.Events);

                rig.Status(1, ChargePointStatus.Charging);
                rig.Status(2, ChargePointStatus.Charging);
                rig.Dlm.ChargingCompletedStateChanged(1, ChargingCompletedState.ChargingActive);
                rig.Current(1, 8);
                // Meter 20 A: base 16.8 A, 4.8 A above the minimums, 2.4 A each.
                rig.Meter(20, 20, 20);
                rig.WaitForSetpoint(1, 8.4);
                rig.WaitForSetpoint(2, 8.4);

                if (cause == "invalid")
                {
                    rig.Current(1, double.NaN);
                    Assert.Equal("1:Invalid", rig.Events.Last());
                }
                else
                {
                    rig.Dlm.ChargingCompletedStateChanged(1, ChargingCompletedState.ChargingCompleted);
                }
                Assert.Equal(6, rig.Last(1), 6);

                // Slot 1 now counts 0 A: with the same meter reading the base is 8.8 A (counted
                // with 8 A it would stay 16.8 A and slot 2 would ramp to 10.8 A).
                rig.Meter(20, 20, 20);
                rig.WaitForSetpoint(2, 8.8);
            }
        }
    }
}

using System.Linq;
using System.Threading;
using Xunit;

namespace EChargeII.Tests.App
{
    /// <summary>
    /// Load management through IscApp (issue 9): fuse 32 A, reserve 10 % (28.8 A), Keba slots
    /// 6-16 A charging 10 A per phase.
    /// </summary>
    public class AppDlmTests
    {
        /// <summary>
        /// P1 0x30000000 = DLM on, three phases; meter current in A (P14 1, P6 2); meter timeout
        /// 30 s; completion monitoring (1 A, 1 min) so the slots count as charging.
        /// </summary>
        private static AppRun DlmRun(int p1 = 0x30000000, int slots = 1)
        {
            var run = new AppRun(slots, p1);
            run.Params[14] = 1;
            run.Params[6] = 2;
            run.Params[15] = 32;
            run.Params[16] = 10;
            run.Params[18] = 30;
            for (uint k = 0; k < slots; k++)
            {
                run.Params[29 + 30 * k] = 1000;
                run.Params[30 + 30 * k] = 1;
            }
            run.Link(10, 11, 12, 61);
            return run;
        }

        /// <summary>
        /// Sends the meter current in A on all three phases.
        /// </summary>
        private static void Meter(AppRun run, double amperes)
        {
            run.Send(10, amperes);
            run.Send(11, amperes);
            run.Send(12, amperes);
        }

        /// <summary>
        /// Starts the app with one charging slot, raises it to 6.5 A by meter 20 A and returns the
        /// number of setpoints written to CO 61 so far.
        /// </summary>
        private static int StartRaised(AppRun run, params uint[] cos)
        {
            run.StartWithDevice(cos);
            Meter(run, 20.0);
            run.WaitWrite(61, 6.5);
            return run.Written(61).Count;
        }

        [Fact]
        public void MeterCurrentsInAmpereOnThreePhasesRaiseTheSetpoint()
        {
            using (var run = DlmRun())
            {
                run.StartWithDevice();
                run.WaitWrite(61, 6.0);
                Meter(run, 20.0);
                run.WaitDeviceWrite(5004, 6500);
                run.WaitWrite(61, 6.5);
                Assert.Equal(new object[] { false }, run.Written(8));
            }
        }

        [Fact]
        public void MeterPowerInKiloWattOnOnePhaseRaisesAndEndsOvercurrent()
        {
            using (var run = DlmRun(p1: 0x20000000))
            {
                run.Params[14] = 0;
                run.Params[6] = 0;
                run.Linked.Remove(11);
                run.Linked.Remove(12);
                run.StartWithDevice();
                run.WaitWrite(8, false);
                // 9.2 kW = 40 A: 28.8 - (40 - 10) = -1.2 A, 11.2 A below the charging 10 A.
                run.Send(10, 9.2);
                run.WaitWrite(8, true);
                run.WaitWrite(9, "Overcurrent");
                run.WaitLed(2);
                run.Send(10, 2.3);
                run.WaitWrite(8, false, skip: 1);
            }
        }

        [Fact]
        public void PeakConsumerHoldsTheSlotAtItsMinimum()
        {
            using (var run = DlmRun())
            {
                var sent = StartRaised(run, 13);
                run.Send(13, true);
                run.WaitWrite(61, 6.0, skip: sent);
                Assert.Equal((ushort)6000, run.DeviceWrites(5004).Last());
            }
        }

        [Fact]
        public void MissingHeartbeatIsAMeterTimeoutUntilTheNextHeartbeat()
        {
            using (var run = DlmRun(p1: 0x38000000))
            {
                run.Params[18] = 2;
                run.StartWithDevice(20);
                run.WaitWrite(8, false);
                run.WaitWrite(8, true);
                run.WaitWrite(9, "MeterTimeout");
                run.Send(20, true);
                run.WaitWrite(8, false, skip: 1);
            }
        }

        [Fact]
        public void PrioritizedSlotIsServedFirst()
        {
            using (var run = DlmRun(slots: 2))
            {
                run.Params[17] = 2;
                // No charging current, so the charge point sum is 0 whichever slot's poll comes
                // first: meter 10 A leaves 18.8 A, 6.8 A above the minimums, all for slot 2.
                foreach (var store in new[] { run.StartDevice(0), run.StartDevice(1) })
                {
                    AppRun.SetU32(store, 1008, 0);
                    AppRun.SetU32(store, 1010, 0);
                    AppRun.SetU32(store, 1012, 0);
                }
                run.Start();
                run.WaitDeviceWrite(5004, 6000, 1);
                Meter(run, 10.0);
                run.WaitDeviceWrite(5004, 6500, 1);
                Thread.Sleep(1000);
                Assert.DoesNotContain((ushort)6500, run.DeviceWrites(5004, 0));
            }
        }

        [Fact]
        public void InterruptionTakesTheSlotOutOfTheDistribution()
        {
            using (var run = DlmRun())
            {
                var sent = StartRaised(run, 55, 56);
                run.Send(55, false);
                run.WaitDeviceWrite(5014, 0);
                run.WaitWrite(56, true);
                run.WaitWrite(61, 6.0, skip: sent);
            }
        }

        [Fact]
        public void GridLockTakesAllSlotsOutOfTheDistributionUntilReleased()
        {
            using (var run = DlmRun())
            {
                var sent = StartRaised(run, 1);
                run.Send(1, false);
                run.WaitWrite(61, 6.0, skip: sent);
                run.Send(1, true);
                run.WaitWrite(61, 6.5, skip: sent);
            }
        }
    }
}

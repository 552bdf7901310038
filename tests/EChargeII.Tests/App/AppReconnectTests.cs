using Xunit;

namespace EChargeII.Tests.App
{
    /// <summary>
    /// Job 2 (GAPS §10): an unreachable charge point, retried every 30 s. A class of its own, so it
    /// runs beside the other app tests.
    /// </summary>
    public class AppReconnectTests
    {
        [Fact]
        public void Job2_UnreachableDeviceIsReportedUntilItAnswers()
        {
            using (var run = new AppRun())
            {
                run.Start();
                run.WaitWrite(94, true);
                run.WaitWrite(95, "NotReachable");
                run.WaitLed(11);
                run.StartDevice();
                run.WaitWrite(94, false, skip: 1, timeoutMs: 40000);
                run.WaitWrite(50, (byte)5);
            }
        }
    }
}

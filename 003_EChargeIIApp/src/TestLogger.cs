using System.Diagnostics;
using log4net;

namespace EChargeIIApp
{
    /// <summary>
    /// Passes Debug and Trace output on to log4net.
    /// </summary>
    public class TestLogger : TraceListener
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(TestLogger));

        public override void Write(string message)
        {
            Logger.Debug(message);
        }

        public override void WriteLine(string message)
        {
            Logger.Debug(message);
        }
    }
}

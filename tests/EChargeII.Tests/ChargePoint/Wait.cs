using System;
using System.Diagnostics;
using System.Threading;

namespace EChargeII.Tests.ChargePoint
{
    /// <summary>
    /// Waits for something a polling thread does.
    /// </summary>
    internal static class Wait
    {
        /// <summary>
        /// True as soon as the condition holds, false after the timeout.
        /// </summary>
        public static bool Until(Func<bool> condition, int timeoutMs = 8000)
        {
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                if (clock.ElapsedMilliseconds > timeoutMs)
                {
                    return false;
                }

                Thread.Sleep(20);
            }

            return true;
        }
    }
}

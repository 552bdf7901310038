/*
 * Selects the power-to-KNX converter from the common power DPT code. Code 0 gives 14.056 in watt,
 * code 1 gives 9.024 in kilowatt, and other codes throw ArgumentOutOfRangeException. This is the
 * reverse of DlmPowerDptCode, where 0 means 9.024.
 */
using log4net;

namespace EChargeIIApp.Converters
{
    public static class PowerToKnxConverterFactory
    {
        private static readonly ILog Logger
            = LogManager.GetLogger(typeof(PowerToKnxConverterFactory).FullName);

        public static PowerValueToKnxValue Build(byte etsPowerDptCode)
        {
            switch (etsPowerDptCode)
            {
                case 0:
                    Logger.Info("DPT 14.056 detected: send power as 'W'");
                    return new PowerValueToKnx14_056();

                case 1:
                    Logger.Info("DPT 9.024 detected: send power as 'kW'");
                    return new PowerValueToKnx9_024();

                default:
                    throw new System.ArgumentOutOfRangeException("etsPowerDptCode", etsPowerDptCode, null);
            }
        }
    }
}

/*
 * Selects the converter for writing current values to KNX from the common current DPT code. Code 0
 * gives 14.019 in ampere, 1 gives 7.012 and 2 gives 9.021, both in milliampere; any other code
 * throws ArgumentOutOfRangeException.
 */
using System;
using log4net;

namespace EChargeIIApp.Converters
{
    public static class CurrentToKnxConverterFactory
    {
        private static readonly ILog Logger
            = LogManager.GetLogger(typeof (CurrentToKnxConverterFactory).FullName);

        /// <summary>
        /// This numbering differs from DlmCurrentDptCode, where 0 means 7.012. Code 1 here equals
        /// EtsConfiguration.CommonCurrentDptCode.Uint16.
        /// </summary>
        public static CurrentValueToKnxValue Build(byte etsCurrentDptCode)
        {
            switch (etsCurrentDptCode)
            {
                case 0:
                    Logger.Info("DPT 14.019 detected: send current as 'A'");
                    return new CurrentValueToKnx14_019();

                case 1:
                    Logger.Info("DPT 7.012 detected: send energy as 'mA'");
                    return new CurrentValueToKnx7_012();

                case 2:
                    Logger.Info("DPT 9.021 detected: send energy as 'mA'");
                    return new CurrentValueToKnx9_021();

                default:
                    throw new System.ArgumentOutOfRangeException("etsCurrentDptCode", etsCurrentDptCode, null);
            }
        }
    }
}

/*
 * Selects the energy-to-KNX converter from the common energy DPT code. Code 0 gives 13.013 in
 * kilowatt-hours, code 1 gives 13.010 in watt-hours, and any other code throws
 * ArgumentOutOfRangeException.
 */
using log4net;

namespace EChargeIIApp.Converters
{
    public static class EnergyToKnxConverterFactory
    {
        private static readonly ILog Logger
            = LogManager.GetLogger(typeof(EnergyToKnxConverterFactory).FullName);

        public static EnergyValueToKnxValue Build(byte etsEnergyDptCode)
        {
            switch (etsEnergyDptCode)
            {
                case 0:
                    Logger.Info("DPT 13.013 detected: send energy as 'kWh'");
                    return new EnergyValueToKnx13_013();

                case 1:
                    Logger.Info("DPT 13.010 detected: send energy as 'Wh'");
                    return new EnergyValueToKnx13_010();

                default:
                    throw new System.ArgumentOutOfRangeException("etsEnergyDptCode", etsEnergyDptCode, null);
            }
        }
    }
}

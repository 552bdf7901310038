/*
 * Builds the converter that turns an incoming load management meter value from KNX into a
 * CurrentValue. Build first picks power or current input from the meter type, then maps the DPT
 * code byte to a unit through the enum matching that type. Each choice is logged at info level. An
 * unknown meter type or an unknown DPT code throws ArgumentOutOfRangeException.
 */
using log4net;
using UnitValues;
using EChargeIIApp.ETSConfiguration;
// ReSharper disable RedundantCast

namespace EChargeIIApp.Converters
{
    public static class CurrentPowerConverterFactory
    {
        private static readonly ILog Logger
            = LogManager.GetLogger(typeof(CurrentPowerConverterFactory).FullName);

        /// <summary>
        /// The same DPT code byte means different things depending on the meter type. Code 1 is
        /// 9.021 in milliampere for current meters but 14.056 in watt for power meters.
        /// </summary>
        public static KnxValueToCurrentValue Build(EtsConfiguration.DlmMeterType etsDlmMeterType, byte etsDlmMeterTypeDptCode)
        {
            switch (etsDlmMeterType)
            {
                case EtsConfiguration.DlmMeterType.DlmMtPower:
                    Logger.Info("DLM value inputs configured as power");
                    return new KnxPowerValueToCurrentValue(GetPowerUnitFromDptCode(etsDlmMeterTypeDptCode));

                case EtsConfiguration.DlmMeterType.DlmMtCurrent:
                    Logger.Info("DLM value inputs configured as current");
                    return new KnxCurrentValueToCurrentValue(GetCurrentUnitFromDptCode(etsDlmMeterTypeDptCode));

                // Any raw value cast to DlmMeterType other than 0 or 1, for example 2, ends here.
                default:
                    throw new System.ArgumentOutOfRangeException("etsDlmMeterType", etsDlmMeterType, null);
            }
        }

        private static CurrentUnit GetCurrentUnitFromDptCode(byte etsDlmMeterTypeDptCode)
        {
            // Casting a byte to the enum never fails, so undefined codes such as 3 reach the
            // default branch and throw.
            switch ((EtsConfiguration.DlmCurrentDptCode)etsDlmMeterTypeDptCode)
            {
                case EtsConfiguration.DlmCurrentDptCode.Dpt7_012:
                    Logger.Info("DPT 7.012 detected: interpret as 'mA'");
                    return (CurrentUnit)CurrentUnit.MilliAmpere;

                // Both 7.012 and 9.021 map to milliampere; only 14.019 yields ampere.
                case EtsConfiguration.DlmCurrentDptCode.Dpt9_021:
                    Logger.Info("DPT 9.021 detected: interpret as 'mA'");
                    return (CurrentUnit)CurrentUnit.MilliAmpere;

                case EtsConfiguration.DlmCurrentDptCode.Dpt14_019:
                    Logger.Info("DPT 14.019 detected: interpret as 'A'");
                    return (CurrentUnit)CurrentUnit.Ampere;

                default:
                    throw new System.ArgumentOutOfRangeException("etsDlmMeterTypeDptCode", etsDlmMeterTypeDptCode, null);
            }
        }

        private static PowerUnit GetPowerUnitFromDptCode(byte etsDlmMeterTypeDptCode)
        {
            // For power meters, code 0 gives kilowatt and code 1 gives watt; this is the reverse
            // of PowerToKnxConverterFactory's numbering.
            switch ((EtsConfiguration.DlmPowerDptCode)etsDlmMeterTypeDptCode)
            {
                case EtsConfiguration.DlmPowerDptCode.Dpt9_024:
                    Logger.Info("DPT 9.024 detected: interpret as 'kW'");
                    return PowerUnit.KiloWatt;

                case EtsConfiguration.DlmPowerDptCode.Dpt14_056:
                    Logger.Info("DPT 14.056 detected: interpret as 'W'");
                    return PowerUnit.Watt;

                default:
                    throw new System.ArgumentOutOfRangeException("etsDlmMeterTypeDptCode", etsDlmMeterTypeDptCode, null);
            }
        }
    }
}

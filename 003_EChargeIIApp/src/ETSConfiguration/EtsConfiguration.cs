/*
 * Reads the ETS parameter download into public structs: common settings, load management settings
 * and one entry per configured charge point slot. ReadConfig calls ReadCommonParameter first
 * because it sets and caps CountOfChargePoints, which bounds the later per-slot loop, then
 * ReadDlmParameter and ReadChargePointParameter. Parameters come through two caller-supplied
 * delegates, one returning an int for a parameter number and one returning an IPAddress for an IP
 * table index, so the class does no reading of its own. Flags and DPT codes are packed into
 * parameter 1 with bit positions counted from its most significant bit.
 */
using System;
using System.Net;
using ChargePoint;
using log4net;

namespace EChargeIIApp.ETSConfiguration
{
    public class EtsConfiguration
    {
        private static readonly ILog Logger
            = LogManager.GetLogger(typeof(EtsConfiguration).FullName);

        //KO Configuration
        //first parameter table
        public EtsCommon EtsCommon;
        public EtsDlm EtsDlm;

        /// <summary>
        /// Sized for MAX_COUNT_CHARGEPOINT slots. Only the first CountOfChargePoints entries are
        /// filled; the rest keep default values, with ChargePointType Unknown (0).
        /// </summary>
        public EtsChargePoint[] EtsChargePoints = new EtsChargePoint[5];

        //important to keep this defined here: CO numbers of charge point related COs are dependent on charge point slot numbers
        public const uint ChargePointCommunicationObjectOffset = 50;

        /// <summary>
        /// Cast directly from the sending type parameters. LogThresholds prints thresholds for
        /// every type except Cyclic.
        /// </summary>
        public enum CoSendingType
        {
            OnChange = 0,
            OnChangeAndCyclic = 1,
            Cyclic = 2
        }

        /// <summary>
        /// Chosen by bit 3 of parameter 1: set means three-phase, clear means single-phase.
        /// </summary>
        public enum DlmConnectionPhase
        {
            Dlm1Phase = 0,
            Dlm3Phase = 1
        }

        /// <summary>
        /// Cast directly from parameter 14. It decides which DPT enum CurrentPowerConverterFactory
        /// applies to the meter DPT code.
        /// </summary>
        public enum DlmMeterType
        {
            DlmMtPower = 0,
            DlmMtCurrent = 1
        }

        /// <summary>
        /// Meter DPT codes used when the meter type is current; CurrentToKnxConverterFactory
        /// numbers the common current code differently.
        /// </summary>
        public enum DlmCurrentDptCode
        {
            Dpt7_012 = 0,
            Dpt9_021 = 1,
            Dpt14_019 = 2,
        }

        /// <summary>
        /// Meter DPT codes used when the meter type is power.
        /// </summary>
        public enum DlmPowerDptCode
        {
            Dpt9_024 = 0,
            Dpt14_056 = 1,
        }

        /// <summary>
        /// Codes of the common current DPT (bits 8-11 of parameter 1) that need a name.
        /// </summary>
        public static class CommonCurrentDptCode
        {
            /// <summary>
            /// DPT 7.012, mA as an unsigned 16-bit value.
            /// </summary>
            public const byte Uint16 = 1;
        }

        //NUMBERED PARAMETERS

        //channel A
        public const byte BitNumber_RTU_TERMINATION = 1;
        /// <summary>
        /// These bit numbers, like RTU termination above, count from the most significant bit of
        /// parameter 1. For example, bit 2 tests mask 1 &lt;&lt; 29 = 0x20000000.
        /// </summary>
        public const byte BitNumber_DLM_ENABLE = 2;
        public const byte BitNumber_DLM_CONNECTION_PHASE = 3;
        public const byte BitNumber_DLM_METER_MONITOR_OBJECT = 4;
        /// <summary>
        /// The DPT codes are 4-bit fields also counted from the top. Start bit 8 covers mask
        /// 0x00F00000, 12 covers 0x000F0000 and 16 covers 0x0000F000.
        /// </summary>
        public const byte StartBitNumber_COMMON_CURRENT_DPT_CODE = 8;
        public const byte StartBitNumber_COMMON_POWER_DPT_CODE = 12;
        public const byte StartBitNumber_COMMON_ENERGY_DPT_CODE = 16;
        public const byte NumBits_COMMON_DPT_CODE = 4;
        /// <summary>
        /// Parameter 1 is read twice, once by ReadCommonParameter for its flags and DPT codes and
        /// once by ReadDlmParameter for the load management flags.
        /// </summary>
        public const uint NumParam_BITFIELD_PARAMETER=1;
        public const uint NumParam_COMMON_NUMBER_OF_CHARGEPOINTS=2;
        public const uint NumParam_COMMON_THRESHOLD_FOR_CURRENT=3;
        public const uint NumParam_COMMON_THRESHOLD_FOR_POWER=4;
        public const uint NumParam_COMMON_THRESHOLD_FOR_ENERGY=5;
        public const uint NumParam_COMMON_SENDING_TYPE_CPE=7;
        public const uint NumParam_COMMON_SENDING_INTERVAL_CPE=8;
        public const uint NumParam_COMMON_SENDING_TYPE_TEMP=9;
        public const uint NumParam_COMMON_SENDING_INTERVAL_TEMP=10;
        /// <summary>
        /// When this parameter reads as int -1 (0xFFFFFFFF as uint), the threshold in parameter 20
        /// applies instead; see ReadCommonParameter.
        /// </summary>
        public const uint NumParam_COMMON_THRESHOLD_FOR_TEMP_DEPRECATED=11;
        public const uint NumParam_COMMON_SENDING_TYPE_ERROR=12;
        public const uint NumParam_COMMON_SENDING_INTERVAL_ERROR=13;

        //add. parameter of CB4324
        public const uint NumParam_COMMON_CURRENT_DURING_GRID_INTERRUPTION=19;
        public const uint NumParam_COMMON_THRESHOLD_FOR_TEMP=20;

        //channel B
        public const uint NumParam_DLM_ELECTRICITY_METER_MEASUREMENT_TYPE=14;
        public const uint NumParam_DLM_ELECTRICITY_METER_MEASUREMENT_DPT_CODE=6;
        public const uint NumParam_DLM_NH1_TYPE=15;
        public const uint NumParam_DLM_LOADRESERVE=16;
        public const uint NumParam_DLM_PRIORITY_CHARGEPOINT=17;
        public const uint NumParam_DLM_METER_HEARTBEAT_INTERVAL=18;

        //second and following parameter tables
        public const uint MAX_COUNT_CHARGEPOINT = 5;

        /// <summary>
        /// Per-slot parameter numbers are base + 30 × slot index. For example, slot index 2 reads
        /// its Modbus ID from 38 + 60 = 98.
        /// </summary>
        public const uint Offset_NUMPARAM_CHARGEPOINT=30;
        public const uint NumParam_CP_MANUFACTURER=27;
        public const uint NumParam_CP_MODEL=28;
        public const uint NumParam_CP_THRESHOLD_FOR_CHARGING_COMPLETED=29;
        public const uint NumParam_CP_TIME_UNTIL_CHARGING_COMPLETED=30;
        /// <summary>
        /// The port read in ReadChargePointParameter uses a literal stride of 30, which equals
        /// Offset_NUMPARAM_CHARGEPOINT.
        /// </summary>
        public const uint NumParam_CP_TCP_PORT=31;
        public const uint NumParam_CP_MODBUS_ID=38;
        public const uint NumParam_CP_LOADCURRENT_MIN=39;
        public const uint NumParam_CP_LOADCURRENT_MAX=40;
        public const uint NumParam_CP_TEMPWARNING_TEMP=41;

        /// <summary>
        /// IP addresses come from their own table with stride 1, so slot index i reads entry 1 + i.
        /// </summary>
        public const uint Offset_IPPARAM_CHARGEPOINT=1;
        public const uint IpParam_CHARGEPOINT_IP_ADDRESS=1;

        /// <summary>
        /// The order matters, because the slot loop depends on the capped count set by
        /// ReadCommonParameter. Any exception from a delegate or a bit helper propagates and leaves
        /// the fields read so far already assigned.
        /// </summary>
        public void ReadConfig(Func<uint, int> funcReadNumberParameter, Func<uint, IPAddress> funcReadIpParameter)
        {
            Logger.Info("Reading ETS configuration...");

            ReadCommonParameter(funcReadNumberParameter);
            Logger.Info("   common parameters done");

            ReadDlmParameter(funcReadNumberParameter);
            Logger.Info("   DLM parameters done");

            // At most 5 slots are read, matching the array length; a count of 0 reads none.
            for (uint indexOfCP = 0; indexOfCP < EtsCommon.CountOfChargePoints; indexOfCP++)
            {
                ReadChargePointParameter(funcReadNumberParameter, funcReadIpParameter, indexOfCP);
                // Slots are logged 1-based while indexOfCP is 0-based.
                Logger.Info(string.Format("   charge point slot {0} parameters done", indexOfCP + 1));
            }
        }

        /// <summary>
        /// Inverts the bit number so it counts from the most significant bit. For example, bit 1
        /// tests mask 1 &lt;&lt; 30 = 0x40000000, and the method returns true when that bit is set.
        /// </summary>
        private static bool GetBitValueFromBitField(int parameterValue, byte bitNumber)
        {
            //analyze only needed bit
            var invertedBitNumber = (byte)(31 - bitNumber);
            return (parameterValue & (1 << invertedBitNumber)) > 0;
        }

        /// <summary>
        /// Extracts numBits bits starting at startBitNumber, counted from the most significant bit.
        /// Example: start 8 with 4 bits gives shift 20 and mask 0x00F00000, so 0x00300000 yields 3.
        /// Lengths outside 1–8 throw ArgumentOutOfRangeException.
        /// </summary>
        private static byte GetByteValueFromBitField(int parameterValue, byte startBitNumber, uint numBits)
        {
            if (numBits == 0 || numBits > 8)
            {
                throw new ArgumentOutOfRangeException("numBits", numBits, "Invalid length");
            }

            // Rejects fields that would run past the last bit; for example, start 30 with 4 bits
            // exceeds the limit of 28 and throws OverflowException.
            if (startBitNumber > 32 - numBits)
            {
                throw new OverflowException(string.Format("{0} + {1} exceeds 32 bits", startBitNumber, numBits));
            }

            var shiftRightBits = (int)(32 - startBitNumber - numBits);
            //create a filter for the bits that should be monitored
            var bitFlags = ((int)Math.Pow(2, numBits) - 1) << shiftRightBits;

            // The byte cast keeps the low 8 bits, so a field starting at bit 0 still comes out
            // right despite the sign-extending shift. For example, 0xFF000000 shifts to -1 and
            // casts to 255.
            return (byte)((parameterValue & bitFlags) >> shiftRightBits);
        }

        /// <summary>
        /// Reads parameter 1 itself instead of reusing ReadCommonParameter's value, so it works on
        /// its own. Its byte casts keep only the low 8 bits, so a raw value of 300 becomes 44.
        /// </summary>
        public void ReadDlmParameter(Func<uint, int> funcReadNumberParameter)
        {
            EtsDlm.PrioritizedChargePoint = (byte)funcReadNumberParameter(NumParam_DLM_PRIORITY_CHARGEPOINT);

            var dlmConfigurationByte = funcReadNumberParameter(NumParam_BITFIELD_PARAMETER);
            EtsDlm.ConnectionPhase = GetBitValueFromBitField(dlmConfigurationByte, BitNumber_DLM_CONNECTION_PHASE) ?
                DlmConnectionPhase.Dlm3Phase
                : DlmConnectionPhase.Dlm1Phase;
            EtsDlm.IsEnabled = GetBitValueFromBitField(dlmConfigurationByte, BitNumber_DLM_ENABLE);
            EtsDlm.Nh1Fuse = (byte)funcReadNumberParameter(NumParam_DLM_NH1_TYPE);
            EtsDlm.LoadReserve = (byte)funcReadNumberParameter(NumParam_DLM_LOADRESERVE);
            // Cast without a range check; an undefined value is kept here and rejected only by
            // CurrentPowerConverterFactory.Build.
            EtsDlm.MeterType = (DlmMeterType)funcReadNumberParameter(NumParam_DLM_ELECTRICITY_METER_MEASUREMENT_TYPE);
            EtsDlm.MeterTypeDptCode = (byte)funcReadNumberParameter(NumParam_DLM_ELECTRICITY_METER_MEASUREMENT_DPT_CODE);
            // The heartbeat interval keeps the full int value.
            EtsDlm.MeterHeartbeatInterval = funcReadNumberParameter(NumParam_DLM_METER_HEARTBEAT_INTERVAL);
            EtsDlm.MeterMonitorObject = GetBitValueFromBitField(dlmConfigurationByte, BitNumber_DLM_METER_MONITOR_OBJECT);
        }

        /// <summary>
        /// indexOfCP is 0-based and must be below 5, or the array access throws
        /// IndexOutOfRangeException; ReadConfig keeps it below CountOfChargePoints.
        /// </summary>
        public void ReadChargePointParameter(Func<uint, int> funcReadNumberParameter, Func<uint, IPAddress> funcReadIpParameter, uint indexOfCP)
        {
            
            var manufacturer = funcReadNumberParameter(NumParam_CP_MANUFACTURER + Offset_NUMPARAM_CHARGEPOINT*indexOfCP);
            var model = funcReadNumberParameter(NumParam_CP_MODEL + Offset_NUMPARAM_CHARGEPOINT * indexOfCP);
            // Manufacturer goes into the upper 16 bits and model into the lower 16. For example,
            // manufacturer 5 and model 4 give 327684, mennekesAmedioProfessional_V_5_12. Pairs not
            // defined in ChargePointType are stored as undefined enum values.
            EtsChargePoints[indexOfCP].ChargePointType = (ChargePointType)((((manufacturer & 0xffff) << 16) + (model & 0xffff)));

            //IPConfig
            EtsChargePoints[indexOfCP].ChargePointIpConfig = new ChargePoint.IPConfig
            {
                //Address owned by IP-Address table
                Address = funcReadIpParameter(IpParam_CHARGEPOINT_IP_ADDRESS + indexOfCP),
                Port = funcReadNumberParameter(NumParam_CP_TCP_PORT + 30 * indexOfCP),

                IgnorePortOnCompare = true
            };

            // These byte casts keep only the low 8 bits; the completion threshold below stays a
            // full int.
            EtsChargePoints[indexOfCP].ModbusClientId = (byte)funcReadNumberParameter(NumParam_CP_MODBUS_ID + Offset_NUMPARAM_CHARGEPOINT*indexOfCP);
            EtsChargePoints[indexOfCP].LoadCurrentMaxAmpere = (byte)funcReadNumberParameter(NumParam_CP_LOADCURRENT_MAX + Offset_NUMPARAM_CHARGEPOINT * indexOfCP);
            EtsChargePoints[indexOfCP].LoadCurrentMinAmpere = (byte)funcReadNumberParameter(NumParam_CP_LOADCURRENT_MIN + Offset_NUMPARAM_CHARGEPOINT * indexOfCP);
            EtsChargePoints[indexOfCP].TemperatureWarning = (byte)funcReadNumberParameter(NumParam_CP_TEMPWARNING_TEMP + Offset_NUMPARAM_CHARGEPOINT * indexOfCP);

            EtsChargePoints[indexOfCP].ChargingCompletedThresholdMilliAmpere = funcReadNumberParameter(NumParam_CP_THRESHOLD_FOR_CHARGING_COMPLETED + Offset_NUMPARAM_CHARGEPOINT * indexOfCP);
            EtsChargePoints[indexOfCP].ChargingCompletedTimeMinutes
                = (byte)funcReadNumberParameter(NumParam_CP_TIME_UNTIL_CHARGING_COMPLETED + Offset_NUMPARAM_CHARGEPOINT * indexOfCP);

            // Port handling must follow the type assignment above. This model keeps its configured
            // port, even 0, and compares it. Every other type ignores the port on compare and gets
            // 502, the standard Modbus TCP port, when 0 is configured.
            if (EtsChargePoints[indexOfCP].ChargePointType == ChargePointType.mennekesAmedioProfessional_V_5_12)
            {
                //Mennekes Amedio Wallbox must check source port
                EtsChargePoints[indexOfCP].ChargePointIpConfig.IgnorePortOnCompare = false;
            }
            else if (EtsChargePoints[indexOfCP].ChargePointIpConfig.Port == 0)
            {
                EtsChargePoints[indexOfCP].ChargePointIpConfig.Port = 502;
            }
        }

        /// <summary>
        /// Fills EtsCommon from the parameter 1 bits and parameters 2–5, 7–13, 19 and 20.
        /// SendingBehaviors is replaced with a new instance before the three Add calls, so each
        /// call starts from a fresh collection.
        /// </summary>
        public void ReadCommonParameter(Func<uint, int> funcReadNumberParameter)
        {
            //Channel A
            var commonConfigurationBits = funcReadNumberParameter(NumParam_BITFIELD_PARAMETER);
            // Bit 1 is mask 0x40000000 of parameter 1.
            EtsCommon.ActivateRtuTermination = GetBitValueFromBitField(commonConfigurationBits, BitNumber_RTU_TERMINATION);
            // Each DPT code is kept as read, 0–15. Codes the converter factories don't accept are
            // rejected only when a factory builds its converter.
            EtsCommon.CurrentDptCode = GetByteValueFromBitField(commonConfigurationBits, StartBitNumber_COMMON_CURRENT_DPT_CODE, NumBits_COMMON_DPT_CODE);
            EtsCommon.PowerDptCode = GetByteValueFromBitField(commonConfigurationBits, StartBitNumber_COMMON_POWER_DPT_CODE, NumBits_COMMON_DPT_CODE);
            EtsCommon.EnergyDptCode = GetByteValueFromBitField(commonConfigurationBits, StartBitNumber_COMMON_ENERGY_DPT_CODE, NumBits_COMMON_DPT_CODE);

            // The byte cast happens before the cap, so a raw value of 261 becomes 5 and passes
            // unchanged, while 7 is logged and capped to 5.
            EtsCommon.CountOfChargePoints = (byte)funcReadNumberParameter(NumParam_COMMON_NUMBER_OF_CHARGEPOINTS);
            if (EtsCommon.CountOfChargePoints > MAX_COUNT_CHARGEPOINT)
            {
                Logger.Warn(string.Format("Configured number of charge points ({0}) larger than supported. " +
                                          "Limiting to the first {1}.",
                    EtsCommon.CountOfChargePoints, MAX_COUNT_CHARGEPOINT));
                EtsCommon.CountOfChargePoints = (byte)MAX_COUNT_CHARGEPOINT;
            }

            //channel B
            EtsCommon.SendingBehaviors = new SendingBehaviors();
            // Each behavior takes its interval and sending type from its own parameter pair. The
            // type is cast without a range check.
            EtsCommon.SendingBehaviors.Type.Add(SendingBehaviorType.CurrentPowerEnergy, new SendingBehavior
            {
                Interval = (uint)funcReadNumberParameter(NumParam_COMMON_SENDING_INTERVAL_CPE),
                SendingType = (CoSendingType)funcReadNumberParameter(NumParam_COMMON_SENDING_TYPE_CPE)
            });

            EtsCommon.SendingBehaviors.Type.Add(SendingBehaviorType.Error, new SendingBehavior
            {
                Interval = (uint)funcReadNumberParameter(NumParam_COMMON_SENDING_INTERVAL_ERROR),
                SendingType = (CoSendingType)funcReadNumberParameter(NumParam_COMMON_SENDING_TYPE_ERROR)
            });

            EtsCommon.SendingBehaviors.Type.Add(SendingBehaviorType.Temperature, new SendingBehavior
            {
                Interval = (uint)funcReadNumberParameter(NumParam_COMMON_SENDING_INTERVAL_TEMP),
                SendingType = (CoSendingType)funcReadNumberParameter(NumParam_COMMON_SENDING_TYPE_TEMP)
            });

            // Thresholds are stored in the units their field names state: milliampere, watt and
            // watt-hour.
            EtsCommon.Thresholds.CurrentMilliAmpere = funcReadNumberParameter(NumParam_COMMON_THRESHOLD_FOR_CURRENT);
            EtsCommon.Thresholds.PowerWatt = funcReadNumberParameter(NumParam_COMMON_THRESHOLD_FOR_POWER);
            EtsCommon.Thresholds.EnergyWattHour = funcReadNumberParameter(NumParam_COMMON_THRESHOLD_FOR_ENERGY);

            // A value of 0xFFFFFFFF (int -1 read as uint) selects parameter 20 divided by 10, so
            // 2981 gives 298.1. Any other value counts as an older download and is stored as a
            // whole number.
            var temperatureThresholDekaKelvinDeprecated = (uint)funcReadNumberParameter(NumParam_COMMON_THRESHOLD_FOR_TEMP_DEPRECATED);
            if (temperatureThresholDekaKelvinDeprecated == UInt32.MaxValue)
            {
                EtsCommon.Thresholds.TemperatureKelvin =((float)funcReadNumberParameter(NumParam_COMMON_THRESHOLD_FOR_TEMP)) / 10.0f;
            }
            else
            {
                Logger.Info("KNX download prior v1.2 detected.");
                EtsCommon.Thresholds.TemperatureKelvin = (int)temperatureThresholDekaKelvinDeprecated;
            }

            // Must follow the sending behavior setup, because LogThresholds looks up Type by
            // CurrentPowerEnergy and Temperature.
            LogThresholds();

            //channel D
            var gridInterruption = funcReadNumberParameter(NumParam_COMMON_CURRENT_DURING_GRID_INTERRUPTION);
            // Raw values 0 and 6 map to the enum values 0 and 1. Anything else is logged as an
            // error and falls back to Interrupt0A.
            switch (gridInterruption)
            {
                case 0:
                    EtsCommon.GridInterruption = GridInterruptionType.Interrupt0A;
                    break;

                case 6:
                    EtsCommon.GridInterruption = GridInterruptionType.Interrupt6A;
                    break;

                default:
                    Logger.Error(string.Format("Unknown interruption current configured: {0}; Using 0A.", gridInterruption));
                    EtsCommon.GridInterruption = GridInterruptionType.Interrupt0A;
                    break;
            }
                    
        }

        /// <summary>
        /// Logs thresholds only for the current/power/energy and temperature behaviors, and only
        /// when their sending type is not Cyclic.
        /// </summary>
        private void LogThresholds()
        {
            if (EtsCommon.SendingBehaviors.Type[SendingBehaviorType.CurrentPowerEnergy].SendingType != CoSendingType.Cyclic)
            {
                Logger.Info(string.Format("Current threshold: {0} mA", EtsCommon.Thresholds.CurrentMilliAmpere));
                Logger.Info(string.Format("Power threshold: {0} W", EtsCommon.Thresholds.PowerWatt));
                Logger.Info(string.Format("Energy threshold: {0} Wh", EtsCommon.Thresholds.EnergyWattHour));
            }

            if (EtsCommon.SendingBehaviors.Type[SendingBehaviorType.Temperature].SendingType != CoSendingType.Cyclic)
            {
                Logger.Info(string.Format("Temperature threshold: {0} K", EtsCommon.Thresholds.TemperatureKelvin));
            }
        }
    }
}

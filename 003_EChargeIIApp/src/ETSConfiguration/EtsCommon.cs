/*
 * Holds the settings shared by all charge points, filled by EtsConfiguration.ReadCommonParameter.
 * The three DPT codes come from 4-bit fields, so each lies in the range 0–15.
 */
namespace EChargeIIApp.ETSConfiguration
{
    public struct EtsCommon
    {
        public byte CountOfChargePoints;
        public bool ActivateRtuTermination;
        public Thresholds Thresholds;
        public SendingBehaviors SendingBehaviors;
        public GridInterruptionType GridInterruption;
        public byte CurrentDptCode;
        public byte PowerDptCode;
        public byte EnergyDptCode;
    };
}

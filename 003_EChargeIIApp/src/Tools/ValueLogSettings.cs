namespace EChargeIIApp.Tools
{
    /// <summary>
    /// When a CO's values are logged, and the name they are logged under.
    /// </summary>
    public class ValueLogSettings
    {
        public ValueLogSettings(ValueLogType type, string coName)
        {
            Type = type;
            CoName = coName;
        }

        public ValueLogType Type { get; }

        public string CoName { get; }
    }
}

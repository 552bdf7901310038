using System.Configuration;

namespace EChargeIIApp.Properties
{
    /// <summary>
    /// Application settings; the host's exe config can override them in its applicationSettings
    /// section EChargeIIApp.Properties.Settings.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        private static readonly Settings DefaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return DefaultInstance; }
        }

        /// <summary>
        /// The serial port of the RTU / ASCII charge points.
        /// </summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("/tmp/ttyEcharge")]
        public string SerialPortName
        {
            get { return (string)this["SerialPortName"]; }
        }
    }
}

using System.Collections.Generic;
using EChargeIIApp.Values;
using log4net;

namespace EChargeIIApp.Tools
{
    /// <summary>
    /// Logs the values set on COs as their log settings say: never, only on a change, or always.
    /// A CO without settings is not logged.
    /// </summary>
    public class ValueLogger : IValueLogger
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(ValueLogger));
        private readonly Dictionary<uint, ValueLogSettings> _logSettings = new Dictionary<uint, ValueLogSettings>();

        public void SetupLogSettings(uint coNumber, ValueLogSettings logSettings)
        {
            lock (_logSettings)
            {
                _logSettings[coNumber] = logSettings;
            }
        }

        public void ExecuteLog(uint coNumber, object value, ValueSetState valueSetState)
        {
            ValueLogSettings logSettings;
            lock (_logSettings)
            {
                if (!_logSettings.TryGetValue(coNumber, out logSettings))
                {
                    return;
                }
            }

            var changed = valueSetState == ValueSetState.ChangedKnx || valueSetState == ValueSetState.ChangedInternal;
            if (logSettings.Type == ValueLogType.Always || (logSettings.Type == ValueLogType.ChangedOnly && changed))
            {
                Logger.Info($"CO {coNumber} ({logSettings.CoName}) = {value}: {valueSetState}");
            }
        }
    }
}

using System;
using System.Collections.Generic;
using EChargeIIApp.Tools;
using EChargeIIApp.Values;

namespace EChargeIIApp
{
    /// <summary>
    /// Keeps one value per CO and writes it to the bus when the value says so (on change, cyclic).
    /// </summary>
    public class KnxValueSender : IKnxValueSender
    {
        private readonly Action<uint, object> _write;
        private readonly IValueLogger _valueLogger = new ValueLogger();
        private readonly Dictionary<uint, IValue> _values = new Dictionary<uint, IValue>();
        private readonly HashSet<uint> _notifyDependentCos = new HashSet<uint>();

        /// <param name="write">Writes a value to a CO on the bus.</param>
        public KnxValueSender(Action<uint, object> write)
        {
            _write = write;
        }

        /// <summary>
        /// Raised for each value set on a CO set up with NotifyDependentCaller.Enabled.
        /// </summary>
        public event EventHandler<KnxValueSentEventArgs> RaiseKnxValueSentEvent;

        public void SetupValue(uint coNumber, IValue initialValue)
        {
            SetupValue(coNumber, initialValue, new ValueLogSettings(ValueLogType.None, coNumber.ToString()));
        }

        public void SetupValue(uint coNumber, IValue initialValue, ValueLogSettings valueLogSettings)
        {
            SetupValue(coNumber, initialValue, valueLogSettings, NotifyDependentCaller.Disabled);
        }

        public void SetupValue(uint coNumber, IValue initialValue, ValueLogSettings valueLogSettings, NotifyDependentCaller notifyDependentCaller)
        {
            initialValue.AddCallback(value => _write(coNumber, value));
            _valueLogger.SetupLogSettings(coNumber, valueLogSettings);
            lock (_values)
            {
                _values[coNumber] = initialValue;
                if (notifyDependentCaller == NotifyDependentCaller.Enabled)
                {
                    _notifyDependentCos.Add(coNumber);
                }
            }
        }

        /// <summary>
        /// A CO that was not set up gives Undefined.
        /// </summary>
        public ValueSetState SetValue(uint coNumber, object value)
        {
            IValue knxValue;
            bool notifyDependent;
            lock (_values)
            {
                if (!_values.TryGetValue(coNumber, out knxValue))
                {
                    return ValueSetState.Undefined;
                }
                notifyDependent = _notifyDependentCos.Contains(coNumber);
            }

            var state = knxValue.SetValue(value);
            _valueLogger.ExecuteLog(coNumber, value, state);
            if (notifyDependent)
            {
                RaiseKnxValueSentEvent?.Invoke(this, new KnxValueSentEventArgs(coNumber, value, state));
            }

            return state;
        }
    }
}

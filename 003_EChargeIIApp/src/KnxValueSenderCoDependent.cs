using System;
using System.Collections.Generic;
using System.Linq;
using EChargeIIApp.Values;

namespace EChargeIIApp
{
    /// <summary>
    /// Sends a CO's values only while another CO's last set state allows it (its filter); a value
    /// that may not go yet is held and sent when the state allows it. COs without a filter pass
    /// through.
    /// </summary>
    public class KnxValueSenderCoDependent : IKnxValueSenderCoDependent
    {
        private readonly Func<uint, object, ValueSetState> _setValue;
        private readonly Dictionary<uint, KnxValueSetCoFilter> _filters = new Dictionary<uint, KnxValueSetCoFilter>();
        private readonly Dictionary<uint, ValueSetState> _lastStates = new Dictionary<uint, ValueSetState>();
        private readonly Dictionary<uint, object> _heldValues = new Dictionary<uint, object>();

        /// <param name="setValue">Sets the value of a CO, e.g. IKnxValueSender.SetValue.</param>
        public KnxValueSenderCoDependent(Func<uint, object, ValueSetState> setValue)
        {
            _setValue = setValue;
        }

        public void SetupDependencies(uint coNumber, KnxValueSetCoFilter knxValueSetCoFilter)
        {
            lock (_filters)
            {
                _filters[coNumber] = knxValueSetCoFilter;
            }
        }

        /// <summary>
        /// A held value gives ChangedInternal.
        /// </summary>
        public ValueSetState SetValue(uint coNumber, object value)
        {
            lock (_filters)
            {
                KnxValueSetCoFilter filter;
                if (_filters.TryGetValue(coNumber, out filter) && !IsAllowed(filter))
                {
                    _heldValues[coNumber] = value;
                    return ValueSetState.ChangedInternal;
                }

                _heldValues.Remove(coNumber);
            }

            return _setValue(coNumber, value);
        }

        /// <summary>
        /// Records the state of the CO and sends the held values its new state allows.
        /// </summary>
        public void OnRaiseKnxValueSentEvent(KnxValueSentEventArgs e)
        {
            List<KeyValuePair<uint, object>> allowedValues;
            lock (_filters)
            {
                _lastStates[e.Co] = e.State;
                allowedValues = _heldValues.Where(held => _filters[held.Key].CoNumber == e.Co && IsAllowed(_filters[held.Key])).ToList();
                foreach (var held in allowedValues)
                {
                    _heldValues.Remove(held.Key);
                }
            }

            foreach (var held in allowedValues)
            {
                _setValue(held.Key, held.Value);
            }
        }

        /// <summary>
        /// A filter CO with no value set yet counts as Undefined.
        /// </summary>
        private bool IsAllowed(KnxValueSetCoFilter filter)
        {
            ValueSetState state;
            if (!_lastStates.TryGetValue(filter.CoNumber, out state))
            {
                state = ValueSetState.Undefined;
            }
            return filter.AllowedStates.Contains(state);
        }
    }
}

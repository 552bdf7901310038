using System;
using System.Collections.Generic;
using System.Timers;

namespace EChargeIIApp.Values
{
    /// <summary>
    /// The logic all typed values share. A new value that differs from the stored one is stored;
    /// with send-on-change on and a difference to the last sent value that reaches the threshold,
    /// it goes to the callbacks. Each elapse of the cyclic timer sends the stored value again.
    /// </summary>
    public abstract class ValueBase<T> : IValue
    {
        private readonly object _lock = new object();
        private readonly List<Action<object>> _callbacks = new List<Action<object>>();
        private readonly ValueSettings _settings;
        private bool _isDefined;
        private T _value;
        private bool _isSent;
        private T _lastSentValue;

        /// <summary>
        /// The initial value is stored, not sent; isDefined false leaves the value undefined.
        /// </summary>
        protected ValueBase(bool isDefined, T value, ValueSettings settings)
        {
            _isDefined = isDefined;
            _value = value;
            _settings = settings;
            if (settings.CyclicTimer != null)
            {
                settings.CyclicTimer.Elapsed += OnCyclicTimerElapsed;
            }
        }

        public void AddCallback(Action<object> cb)
        {
            lock (_lock)
            {
                _callbacks.Add(cb);
            }
        }

        /// <summary>
        /// Null or a value that can't be converted gives Undefined and changes nothing.
        /// </summary>
        public ValueSetState SetValue(object newVal)
        {
            T value;
            try
            {
                if (newVal == null)
                {
                    return ValueSetState.Undefined;
                }
                value = Convert(newVal);
            }
            catch (Exception ex) when (ex is InvalidCastException || ex is FormatException || ex is OverflowException)
            {
                return ValueSetState.Undefined;
            }

            lock (_lock)
            {
                if (_isDefined && EqualityComparer<T>.Default.Equals(_value, value))
                {
                    return ValueSetState.Unchanged;
                }

                _isDefined = true;
                _value = value;
                if (_settings.SendOnValueChanged == SendOnValueChanged.Disabled || (_isSent && !IsBeyondThreshold(value, _lastSentValue)))
                {
                    return ValueSetState.ChangedInternal;
                }

                Send();
                return ValueSetState.ChangedKnx;
            }
        }

        /// <summary>
        /// Converts the received object into the value type; throws if it can't.
        /// </summary>
        protected abstract T Convert(object newVal);

        /// <summary>
        /// Without a threshold any change is sent.
        /// </summary>
        protected virtual bool IsBeyondThreshold(T value, T lastSentValue)
        {
            return true;
        }

        private void Send()
        {
            _isSent = true;
            _lastSentValue = _value;
            foreach (var callback in _callbacks)
            {
                callback(_value);
            }
        }

        private void OnCyclicTimerElapsed(object sender, ElapsedEventArgs e)
        {
            lock (_lock)
            {
                if (_isDefined)
                {
                    Send();
                }
            }
        }
    }
}

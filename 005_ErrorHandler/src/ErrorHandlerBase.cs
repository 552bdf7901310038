using System;
using System.Collections.Generic;
using log4net;

namespace ErrorHandler
{
    /// <summary>
    /// Keeps the active errors of one handler, each under a key, in the order they were set. Before
    /// StartEventing changes are only recorded; afterwards the events are raised outside the lock.
    /// </summary>
    public abstract class ErrorHandlerBase
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(ErrorHandlerBase));

        private readonly object _lock = new object();

        /// <summary>
        /// Active errors, the most recently set one last.
        /// </summary>
        private readonly List<KeyValuePair<int, ErrorCode>> _activeErrors = new List<KeyValuePair<int, ErrorCode>>();

        private readonly string _name;
        private readonly ErrorCode _initialStateError;
        private bool _eventing;
        private bool _initialStateErrorSet;
        private ErrorCode _lastError = ErrorCode.None;
        private bool _errorActive;
        private int _ledCode;

        /// <param name="name">Names the handler in logs.</param>
        /// <param name="initialStateError">The error that makes StartEventing return Error.</param>
        private protected ErrorHandlerBase(string name, ErrorCode initialStateError)
        {
            _name = name;
            _initialStateError = initialStateError;
        }

        public event EventHandler<ErrorCurrentlyActiveEventArgs> ErrorCurrentlyActiveChanged;
        public event EventHandler<LastErrorEventArgs> LastErrorChanged;
        public event EventHandler<LedCodeEventArgs> LedCodeChanged;

        public InitialState StartEventing()
        {
            bool errorActive;
            int ledCode;
            ErrorCode lastError;
            bool initialStateErrorSet;
            lock (_lock)
            {
                _eventing = true;
                errorActive = _errorActive;
                ledCode = _ledCode;
                lastError = _lastError;
                initialStateErrorSet = _initialStateErrorSet;
            }

            Logger.Info($"{_name}: start eventing, error active: {errorActive}, last error: {lastError}");
            ErrorCurrentlyActiveChanged?.Invoke(this, new ErrorCurrentlyActiveEventArgs(errorActive));
            LedCodeChanged?.Invoke(this, new LedCodeEventArgs(ledCode));
            if (lastError != ErrorCode.None)
            {
                LastErrorChanged?.Invoke(this, new LastErrorEventArgs(lastError));
            }

            return initialStateErrorSet ? InitialState.Error : InitialState.Ok;
        }

        /// <summary>
        /// Sets the entry of the key to the code, or clears it when the code is None. Setting an
        /// entry again with the same code changes nothing.
        /// </summary>
        private protected void SetError(int key, ErrorCode code)
        {
            bool eventing;
            bool errorActive;
            bool activeChanged;
            int ledCode;
            bool ledChanged;
            lock (_lock)
            {
                int index = _activeErrors.FindIndex(e => e.Key == key);
                if (code == ErrorCode.None ? index < 0 : index >= 0 && _activeErrors[index].Value == code)
                {
                    return;
                }

                if (index >= 0)
                {
                    _activeErrors.RemoveAt(index);
                }

                if (code != ErrorCode.None)
                {
                    _activeErrors.Add(new KeyValuePair<int, ErrorCode>(key, code));
                    _lastError = code;
                    _initialStateErrorSet |= code == _initialStateError;
                }

                // The LED shows the most recently set error still active.
                errorActive = _activeErrors.Count > 0;
                ledCode = errorActive ? (int) _activeErrors[_activeErrors.Count - 1].Value : 0;
                activeChanged = errorActive != _errorActive;
                ledChanged = ledCode != _ledCode;
                _errorActive = errorActive;
                _ledCode = ledCode;
                eventing = _eventing;
            }

            if (code != ErrorCode.None)
            {
                Logger.Warn($"{_name}: error {code} set (id 0x{key:X})");
            }
            else
            {
                Logger.Info($"{_name}: error with id 0x{key:X} cleared");
            }

            if (!eventing)
            {
                return;
            }

            if (code != ErrorCode.None)
            {
                LastErrorChanged?.Invoke(this, new LastErrorEventArgs(code));
            }

            if (activeChanged)
            {
                ErrorCurrentlyActiveChanged?.Invoke(this, new ErrorCurrentlyActiveEventArgs(errorActive));
            }

            if (ledChanged)
            {
                LedCodeChanged?.Invoke(this, new LedCodeEventArgs(ledCode));
            }
        }
    }
}

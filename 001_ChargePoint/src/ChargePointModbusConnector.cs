/*
 * Keeps a charge point reachable through the configured client. Each attempt reinitialises the
 * Modbus connection and checks availability. On success it clears the errors, marks the client
 * connected, starts polling and raises Connected. A failed attempt, or a reported connection
 * error, stops polling, sets an error and starts a one-shot 30 s timer whose handler runs another
 * attempt, so retries repeat until one succeeds. Attempts and error reports share the
 * _reconnecting flag and the timer starts under one lock. SetClient must be called before
 * StartConnecting or ConnectionErrorOccurred.
 */
using ChargePoint.Exceptions;
using ChargePoint.Interfaces;
using log4net;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Timers;
using ChargePoint.Events;

namespace ChargePoint
{
    public class ChargePointModbusConnector : IDisposable
    {
        private bool _disposed;
        private ILog _logger;
        private IChargePointModbusConnectorClient _client;
        /// <summary>
        /// True only when the parameterless constructor created the timer; Dispose then disposes
        /// it, while an injected timer is only unhooked and stopped.
        /// </summary>
        private readonly bool _timerOwner;
        private readonly object _connectingTimerLock = new Object();

        private Timers.ITimer _connectingTimer;
        /// <summary>
        /// Set by a failed attempt or by the first connection error report, and cleared only by a
        /// successful attempt; while it is set, further error reports only log.
        /// </summary>
        private bool _reconnecting;

        public ChargePointModbusConnector()
        {
            _connectingTimer = new Timers.Timer();
            _timerOwner = true;
            ConfigureTimer();
        }

        /// <summary>
        /// A null timer is accepted; failures are then still reported, but no retry is ever
        /// scheduled.
        /// </summary>
        public ChargePointModbusConnector(Timers.ITimer connectingTimer)
        {
            _connectingTimer = connectingTimer;
            if (_connectingTimer != null)
            {
                ConfigureTimer();
            }
        }

        public void SetClient(IChargePointModbusConnectorClient client)
        {
            _client = client;
        }

        public void SetLogger(ILog logger)
        {
            _logger = logger;
        }

        public bool StartConnecting()
        {
            return ReStartConnecting();
        }

        public void ConnectionErrorOccurred()
        {
            lock (_connectingTimerLock) // ensure that StartConnecting is returned entirely (error already set, IsConnected = false, etc.)
            {
                // A repeated report during reconnection returns here, so the timer is not
                // restarted and this method raises Disconnected only for the first report.
                if (_reconnecting)
                {
                    _logger?.Debug("Connection to the charge point still unavailable. Will reconnect in 30s.");
                    return;
                }

                _logger?.Error("Connection to charge point lost. Try reconnection every 30s.");

                _client.SetConnected(false);
                _client.CallStopPolling();

                _reconnecting = true;
                _connectingTimer?.Start();
            }

            // Raised after the lock is released, so event handlers run without this instance
            // holding it.
            _client.CallOnConnectedChanged(ConnectedEventArgs.ConnectedState.Disconnected);
            _client.SetNotReachableError();
        }

        public void Dispose()
        {
            // Repeat calls return early, so the timer is unhooked and disposed at most once.
            if (_disposed)
            {
                return;
            }

            _logger?.Debug("Called ChargePointModbusConnector Dispose.");

            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_connectingTimer != null)
                {
                    //this prevents the timer being called after the dispose has finished
                    _connectingTimer.Elapsed -= ConnectingTimerElapsed;
                    _connectingTimer.Stop();
                }
                if (_timerOwner)
                {
                    _logger?.Debug("Call ConnectingTimer Dispose.");
                    _connectingTimer?.Dispose();
                }
                // With the field null, every later Start or Stop through ?. does nothing, so no
                // retry can follow disposal.
                _connectingTimer = null;
            }
            _disposed = true;
        }

        private void ConfigureTimer()
        {
            // One-shot: each Start gives a single Elapsed, and a failed attempt starts it again,
            // which yields one retry every 30 s until an attempt succeeds.
            _connectingTimer.AutoReset = false;
            _connectingTimer.Interval = TimeSpan.FromSeconds(30d).TotalMilliseconds; //spec says every 30s
            _connectingTimer.Elapsed += ConnectingTimerElapsed;
        }

        private void ConnectingTimerElapsed(object source, ElapsedEventArgs e)
        {
            // Stopped before retrying; a failed retry starts it again from inside
            // ReStartConnecting.
            _connectingTimer?.Stop();
            ReStartConnecting();
        }

        private bool ReStartConnecting()
        {
            // Checked before the lock; without a client nothing is attempted and no retry is
            // scheduled.
            if (_client == null)
            {
                _logger?.Error("No client configured.");
                return false;
            }

            lock (_connectingTimerLock)
            {
                try
                {
                    // Failure is handled only for the two caught exception types; any other
                    // exception propagates to the caller, including the timer handler, without
                    // scheduling a retry.
                    _client.CallReInitModbusConnection();
                    _client.CallCheckChargePointAvailability();
                }
                catch (ChargePointNotReachableException e)
                {
                    // An unreachable charge point only sets the not-reachable error and stops
                    // polling before the retry is scheduled.
                    _logger?.Debug($"Failed to connect to charge point: {e}");
                    _client.SetNotReachableError();
                    _client.CallStopPolling();

                    _reconnecting = true;
                    _connectingTimer?.Start(); // retry in 30s
                    return false;
                }
                catch (ChargePointNotIdentifiableException e)
                {
                    // A reachable but wrong device clears the not-reachable error, marks the
                    // client disconnected and sets the wrong-charger error, and raises
                    // Disconnected on every failed identification.
                    _client.UnsetNotReachableError();
                    _logger?.Debug($"Failed to identify charge point: {e}");
                    _logger?.Error("Could not identify configured charge point. Try every 30s.");

                    _client.SetConnected(false);
                    _client.CallStopPolling();

                    _reconnecting = true;
                    _connectingTimer?.Start(); // retry in 30s

                    _client.CallOnConnectedChanged(ConnectedEventArgs.ConnectedState.Disconnected);
                    _client.SetWrongChargerError();
                    return false;
                }

                // Success clears both errors and _reconnecting, so the next
                // ConnectionErrorOccurred runs the full disconnect path again.
                _client.UnsetNotReachableError();
                _client.UnsetWrongChargerError();
                _client.SetConnected(true);

                _reconnecting = false;
            }

            // Polling starts and Connected is raised only after the lock is released.
            _client.CallStartPolling();
            _client.CallOnConnectedChanged(ConnectedEventArgs.ConnectedState.Connected);

            return true;
        }
    }
}

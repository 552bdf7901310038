/*
 * Heartbeat watchdog contract: configure the timeout, start monitoring, report each heartbeat, and
 * receive Alive or Dead changes.
 */
using System;
using DLM.Events;

namespace DLM.Interfaces
{
    public interface ISmartMeterMonitoring : IDisposable
    {
        void Configure(TimeSpan timeout);
        void StartMonitoring();
        void NotifyHeartbeat();
        event EventHandler<SmartMeterLifeStateEventArgs> SmartMeterLifeStateChanged;
    }
}

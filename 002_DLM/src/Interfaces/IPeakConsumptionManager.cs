/*
 * Contract for peak consumer tracking: configured with a lock time and fed peak consumer signals
 * and smart meter readings, it reports activity by event.
 */
using System;
using DLM.Events;

namespace DLM.Interfaces
{
    public interface IPeakConsumptionManager : IDisposable
    {
        void Configure(TimeSpan lockTime);
        void SignalPeakConsumerActivity();
        void SignalSmartMeterReading();
        event EventHandler<PeakConsumerActivityEventArgs> PeakConsumerActivityChanged;
    }
}

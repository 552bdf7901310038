/*
 * Builds a real DLM from the eight component classes and records its outputs, so tests can drive
 * it like the host does. Tests feed inputs through Meter, Status and Current, and read back
 * through Setpoints, Last and Events. Every DLM event lands in shared lists under one lock.
 * WaitUntil and WaitForSetpoint poll those lists, because the setpoints are checked by polling
 * rather than awaited, and they fail with the event log attached.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using ChargePoint;
using DLM;
using DLM.Events;
using DLM.Interfaces;
using UnitValues;
using Xunit;

namespace EChargeII.Tests.DLM
{
    /// <summary>
    /// A DLM built through the factory with the eight classes IscApp.Init passes, started, with
    /// its outputs recorded. Setpoints are kept per slot in amperes.
    /// </summary>
    internal sealed class DlmRig : IDisposable
    {
        /// <summary>
        /// Guards both collections: the handlers append to them, and the test thread reads copies.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Keyed by slot number; values are kept in arrival order, so the last entry is the current
        /// setpoint.
        /// </summary>
        private readonly Dictionary<uint, List<double>> _setpoints = new Dictionary<uint, List<double>>();
        private readonly List<string> _events = new List<string>();

        public IDynamicLoadManagement Dlm { get; }

        /// <summary>
        /// Factory with phases, fuse, reserve, ratio and a meter timeout long enough to stay alive
        /// during a test unless one is given.
        /// </summary>
        public static IDynamicLoadManagementFactory Factory(double fuse, double reserve, double ratio,
            double timeoutSeconds = 3600, SmartMeterPhases phases = SmartMeterPhases.Three)
        {
            // The ratio goes to WithTimeScalingRatio, and the tests divide DLM delays by it, e.g.
            // ratio 20 turns a 10 s delay into 0.5 s. With the default timeout of 3600 s, the
            // meter stays alive through a test.
            return new DynamicLoadManagementFactory<SmartMeterManager, CurrentSumCalculator, OvercurrentProtectionManager,
                    PeakConsumptionManager, ChargingCurrentDistributor, ChargePointControlLoop,
                    ChargePointAllowedDeterminator, ChargePointErrorDelayor>()
                .WithNumPhases(phases)
                .WithFuse(A(fuse))
                .WithLoadReserve(A(reserve))
                .WithMonitoringTimeout(TimeSpan.FromSeconds(timeoutSeconds))
                .WithTimeScalingRatio(ratio);
        }

        public static CurrentLimits Limits(double min, double max)
        {
            return new CurrentLimits(A(min), A(max));
        }

        public static CurrentValue A(double ampere)
        {
            return new CurrentValue(ampere, CurrentUnit.Ampere);
        }

        public DlmRig(IDynamicLoadManagementFactory factory)
        {
            Dlm = factory.Build();
            // The sender is the slot number, cast to uint; the setpoint is stored in amperes.
            Dlm.ChargingCurrentSetpointChanged += (s, e) => Record((uint)s, e.Value.AsAmpere);
            Dlm.ChargingInterruptionStateChanged += (s, e) => Log($"{s}:{e.Value}");
            Dlm.OvercurrentStateChanged += (s, e) => Log($"Overcurrent {e.Value}");
            Dlm.SmartMeterLifeStateChanged += (s, e) => Log($"Meter {e.Value}");
            Dlm.InvalidCurrentChanged += (s, e) => Log($"{s}:{e.Value}");
            // Handlers are attached before Start, so events raised once the DLM runs are recorded.
            Dlm.Start();
        }

        /// <summary>Every recorded event other than setpoints, e.g. "1:Interrupted", "Meter Dead".</summary>
        public List<string> Events
        {
            get { lock (_lock) { return _events.ToList(); } }
        }

        public List<double> Setpoints(uint slot)
        {
            lock (_lock)
            {
                // Returns a copy, so the caller can enumerate it without the lock; a slot with no
                // setpoint yet gives an empty list.
                return _setpoints.TryGetValue(slot, out var list) ? list.ToList() : new List<double>();
            }
        }

        public double Last(uint slot)
        {
            var list = Setpoints(slot);
            // NaN is never Near any value, so WaitForSetpoint keeps polling until a first setpoint
            // arrives.
            return list.Count == 0 ? double.NaN : list.Last();
        }

        public void Meter(double? l1, double? l2 = null, double? l3 = null)
        {
            // A null phase is left out of the reading, e.g. Meter(40) sends L1 alone.
            Dlm.SmartMeterCurrentValueChanged(new SmartMeterReading
            {
                CurrentL1 = l1.HasValue ? A(l1.Value) : null,
                CurrentL2 = l2.HasValue ? A(l2.Value) : null,
                CurrentL3 = l3.HasValue ? A(l3.Value) : null
            });
        }

        public void Status(uint slot, ChargePointStatus status)
        {
            Dlm.ChargePointStateReadingChanged(slot, status);
        }

        public void Current(uint slot, double ampere)
        {
            Dlm.ChargingCurrentReadingChanged(slot, A(ampere));
        }

        /// <summary>Polls until the condition holds; fails after the (generous) timeout.</summary>
        public void WaitUntil(Func<bool> condition, string what, double seconds = 20)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed.TotalSeconds > seconds)
                {
                    // Assert.Fail throws, which ends the loop; the event log in the message shows
                    // what the DLM did before the timeout.
                    Assert.Fail($"Timed out waiting for {what}; events: {string.Join(", ", Events)}");
                }
                Thread.Sleep(5);
            }
        }

        public void WaitForSetpoint(uint slot, double ampere)
        {
            WaitUntil(() => Near(Last(slot), ampere), $"slot {slot} at {ampere} A (setpoints: {string.Join(" ", Setpoints(slot))})");
        }

        /// <summary>
        /// The 1e-6 tolerance absorbs floating error in computed shares, e.g. 6 + 16.5 compared
        /// with 22.5.
        /// </summary>
        public static bool Near(double a, double b)
        {
            return Math.Abs(a - b) < 1e-6;
        }

        public void Dispose()
        {
            // Only the DLM is disposed; the recorded setpoints and events stay readable
            // afterwards.
            Dlm.Dispose();
        }

        private void Record(uint slot, double ampere)
        {
            lock (_lock)
            {
                // The first setpoint for a slot creates its list.
                if (!_setpoints.ContainsKey(slot))
                {
                    _setpoints.Add(slot, new List<double>());
                }
                _setpoints[slot].Add(ampere);
            }
        }

        private void Log(string text)
        {
            lock (_lock)
            {
                _events.Add(text);
            }
        }
    }
}

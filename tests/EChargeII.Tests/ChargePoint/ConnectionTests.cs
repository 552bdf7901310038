using System.Collections.Generic;
using System.Net;
using ChargePoint;
using ChargePoint.Events;
using ChargePoint.Implementations;
using ErrorHandler;
using Schedulers;
using UnitValues;
using Xunit;

namespace EChargeII.Tests.ChargePoint
{
    /// <summary>
    /// Connecting, identifying and the 30 s retry (observed on the connector's timer, which the
    /// test then shortens).
    /// </summary>
    public class ConnectionTests
    {
        private static readonly CurrentLimits Limits = new CurrentLimits(new CurrentValue(6), new CurrentValue(16));

        [Fact]
        public void StationNotAnsweringRaisesNotReachableAndIsRetried()
        {
            int port = TestDevice.FreePort();
            var errors = new ErrorRecorder();
            var connected = new List<ConnectedEventArgs.ConnectedState>();
            using (var timer = new Timers.Timer())
            using (var scheduler = new Scheduler(1))
            using (var manager = new ModbusCommunicationManager.ModbusCommunicationManager("unused"))
            using (var cp = new ChargePointKeba(1, new IPConfig { Address = IPAddress.Loopback, Port = port }, 1, Limits, scheduler, errors.Callbacks, timer))
            {
                cp.ConnectedChanged += (s, e) =>
                {
                    lock (connected)
                    {
                        connected.Add(e.Value);
                    }
                };
                cp.InitModbusConnection(manager);
                cp.StartConnecting();

                Assert.Equal(ChargePointErrors.ChargePointErrorNotReachable, errors.Last(0));
                Assert.True(timer.Enabled);
                Assert.Equal(30000, timer.Interval);

                using (KebaRig.Start(port, 2, 0, 0))
                {
                    timer.Interval = 100;
                    Assert.True(Wait.Until(() =>
                    {
                        lock (connected)
                        {
                            return connected.Contains(ConnectedEventArgs.ConnectedState.Connected);
                        }
                    }));
                    Assert.Equal(ChargePointErrors.NoChargePointError, errors.Last(0));
                    cp.StopConnecting();
                }
            }
        }

        [Fact]
        public void LinkLostWhilePollingDisconnectsAndSchedulesTheRetry()
        {
            var device = KebaRig.Start(0, 2, 0, 0);
            var errors = new ErrorRecorder();
            var connected = new List<ConnectedEventArgs.ConnectedState>();
            using (var timer = new Timers.Timer())
            using (var scheduler = new Scheduler(1))
            using (var manager = new ModbusCommunicationManager.ModbusCommunicationManager("unused"))
            using (var cp = new ChargePointKeba(1, device.IpConfig, 1, Limits, scheduler, errors.Callbacks, timer))
            {
                cp.ConnectedChanged += (s, e) =>
                {
                    lock (connected)
                    {
                        connected.Add(e.Value);
                    }
                };
                cp.InitModbusConnection(manager);
                cp.StartConnecting();
                Assert.False(timer.Enabled);

                device.Dispose();
                Assert.True(Wait.Until(() => errors.Last(0) == ChargePointErrors.ChargePointErrorNotReachable));
                Assert.True(timer.Enabled);
                Assert.Equal(new[] { ConnectedEventArgs.ConnectedState.Connected, ConnectedEventArgs.ConnectedState.Disconnected }, connected.ToArray());
            }
        }

        [Fact]
        public void LinkLostDuringAWriteDisconnectsAndSchedulesTheRetry()
        {
            var device = KebaRig.Start(0, 2, 0, 0);
            var errors = new ErrorRecorder();
            using (var timer = new Timers.Timer())
            using (var scheduler = new Scheduler(1))
            using (var manager = new ModbusCommunicationManager.ModbusCommunicationManager("unused"))
            using (var cp = new ChargePointKeba(1, device.IpConfig, 1, Limits, scheduler, errors.Callbacks, timer))
            {
                cp.InitModbusConnection(manager);
                cp.StartConnecting();
                cp.StopConnecting(); // no polls, so the write is the first to meet the lost link

                device.Dispose();
                cp.SetChargingCurrentSetpoint(new CurrentValue(10));
                Assert.Equal(ChargePointErrors.ChargePointErrorNotReachable, errors.Last(0));
                Assert.True(timer.Enabled);
            }
        }

        [Fact]
        public void ConfigIgnoringThePortIsFoundInAHashSet()
        {
            var configs = new HashSet<IPConfig> { new IPConfig { Address = IPAddress.Loopback, Port = 502 } };
            Assert.Contains(new IPConfig { Address = IPAddress.Loopback, Port = 1502, IgnorePortOnCompare = true }, configs);
        }

        [Fact]
        public void StationWithoutIdentificationIsTheWrongCharger()
        {
            using (var device = TestDevice.Tcp(0, 1).Hr(1, 1000, 0, 2)) // no 1018 / 1013
            using (var manager = new ModbusCommunicationManager.ModbusCommunicationManager("unused"))
            {
                var errors = new ErrorRecorder();
                using (var cp = new ChargePointKeba(1, device.IpConfig, 1, Limits, errors.Callbacks, null))
                {
                    var connected = new List<ConnectedEventArgs.ConnectedState>();
                    cp.ConnectedChanged += (s, e) => connected.Add(e.Value);
                    cp.InitModbusConnection(manager);
                    cp.StartConnecting();

                    Assert.Equal(ChargePointErrors.ChargePointErrorWrong, errors.Last(0xFFFF));
                    Assert.Equal(ChargePointErrors.NoChargePointError, errors.Last(0));
                    Assert.Equal(ConnectedEventArgs.ConnectedState.Disconnected, Assert.Single(connected));
                }
            }
        }
    }
}

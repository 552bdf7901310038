/*
 * Drives IscApp through AppRun for the numbered jobs: each test sets ETS parameters and linked
 * COs, starts the simulated Keba device and the app, then sends CO values and waits for the CO
 * writes, register writes or LED codes that follow. Every wait gives up after 8 s unless told
 * otherwise, so a missing reaction fails the test instead of hanging it. The serial test swaps the
 * app's serial port setting and must put it back. One test builds the charge point factory
 * directly so that it can inspect the factory after a configuration error.
 */
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using EChargeIIApp;
using EChargeIIApp.ETSConfiguration;
using IIscAppLoaderInterfaces;
using Xunit;

namespace EChargeII.Tests.App
{
    /// <summary>
    /// The app's jobs (GAPS §10) through IscApp with one Keba slot on 127.0.0.1 (6-16 A).
    /// </summary>
    public class AppJobTests
    {
        [Fact]
        public void Job1_RunConnectsAndWritesTheSlotStatus()
        {
            using (var run = new AppRun())
            {
                run.StartWithDevice(51, 52);
                run.WaitWrite(8, false);
                run.WaitWrite(94, false);
                // CO 80 must carry the 12345 that StartDevice stores in register 1014.
                run.WaitWrite(80, "12345");
                run.WaitWrite(81, "1.2.3");
                run.WaitWrite(50, (byte)5);
                run.WaitWrite(51, true);
                run.WaitWrite(52, true);
            }
        }

        [Fact]
        public void Job3_DeviceWithoutIdentifyRegisterIsTheWrongDevice()
        {
            using (var run = new AppRun())
            {
                // Registers 1013 and 1018 are removed, so the device answers but cannot be
                // identified; slot 1's COs 94/95 and LED 12 report a wrong device, not the
                // NotReachable and LED 11 seen when no device runs.
                run.StartDevice(identifiable: false);
                run.Start();
                run.WaitWrite(94, true);
                run.WaitWrite(95, "WrongDevice");
                run.WaitLed(12);
            }
        }

        [Fact]
        public void Job5_InterruptionPausesAndResumesTheStation()
        {
            using (var run = new AppRun())
            {
                run.StartWithDevice(55, 56);
                run.WaitWrite(56, false);
                run.Send(55, false);
                run.WaitDeviceWrite(5014, 0);
                run.WaitWrite(56, true);
                run.Send(55, true);
                run.WaitDeviceWrite(5014, 1);
                // skip: 1 passes over the false written at start, so only the false written after
                // resuming counts.
                run.WaitWrite(56, false, skip: 1);
            }
        }

        [Fact]
        public void Job6_UnlockWritesTheUnlockRegister()
        {
            using (var run = new AppRun())
            {
                run.StartWithDevice(59);
                run.WaitWrite(94, false);
                run.Send(59, true);
                run.WaitDeviceWrite(5012, 0);
            }
        }

        [Fact]
        public void Job7_SetpointIsClampedToTheLimitsAndZeroIsOutOfRange()
        {
            using (var run = new AppRun())
            {
                run.StartWithDevice(60, 61);
                run.WaitWrite(61, 10.0);
                // 3 A lies below the slot minimum of 6 A (Params[39] in the AppRun constructor),
                // so register 5004 gets 6000 and CO 61 reports 6.0; 20 A is clamped to the 16 A
                // maximum in the same way.
                run.Send(60, 3);
                run.WaitDeviceWrite(5004, 6000);
                run.WaitWrite(61, 6.0);
                run.Send(60, 20.0);
                run.WaitDeviceWrite(5004, 16000);
                run.WaitWrite(61, 16.0);
                run.Send(60, 0);
                run.WaitWrite(95, "OutOfRange");
                // Zero is rejected with OutOfRange and never written, so register 5004 holds only
                // the two clamped values.
                Assert.Equal(2, run.DeviceWrites(5004).Count);
            }
        }

        [Fact]
        public void Job10_GridLockPausesTheStationAndEchoesOnCo2()
        {
            using (var run = new AppRun())
            {
                run.StartWithDevice(1, 2, 56);
                run.WaitWrite(56, false);
                run.Send(1, false);
                run.WaitDeviceWrite(5014, 0);
                run.Send(1, true);
                run.WaitDeviceWrite(5014, 1);
                run.Send(1, false);
                run.WaitWrite(2, false);
                // CO 2 must hold exactly the release (true) and then the second lock (false); grid
                // lock pauses the station through register 5014 without setting the interruption
                // CO 56.
                Assert.Equal(new object[] { true, false }, run.Written(2));
                Assert.DoesNotContain(true, run.Written(56));
            }
        }

        [Fact]
        public void Job11_GridLockWith6ALowersTheSetpointAndRestoresTheConfiguredMinimum()
        {
            using (var run = new AppRun())
            {
                // Params[39] raises the slot minimum to 8 A, so the 6 A used under grid lock lies
                // below the normal minimum.
                run.Params[19] = 6;
                run.Params[39] = 8;
                run.StartWithDevice(1, 2, 60, 61);
                run.WaitWrite(94, false);
                // The first read-back (10 A) must be in before the setpoint, or it becomes the target.
                run.WaitWrite(61, 10.0);
                run.Send(60, 12);
                run.WaitDeviceWrite(5004, 12000);
                run.Send(1, false);
                run.WaitDeviceWrite(5004, 6000);
                // After the lock is repeated and then released, the last write to register 5004
                // must be the 12000 set before the lock.
                run.Send(1, false);
                run.Send(1, true);
                run.WaitWrite(2, true);
                Assert.Equal((ushort)12000, run.DeviceWrites(5004).Last());
                // After release, 3 A is clamped to the configured 8 A minimum again, not to the 6
                // A of the grid lock.
                run.Send(60, 3);
                run.WaitDeviceWrite(5004, 8000);
            }
        }

        [Fact]
        public void Job12_DlmWithoutMeterCoIsAnInitErrorAndDisablesTheApp()
        {
            using (var run = new AppRun(p1: 0x20000000))
            {
                // DLM is on with fuse and meter timeout set, but no meter CO is linked.
                run.Params[15] = 32;
                run.Params[18] = 30;
                run.StartWithDevice(55);
                run.WaitWrite(8, true);
                run.WaitWrite(9, "InitError");
                run.WaitLed(1);
                // The app is disabled: an interruption sent 1.5 s later reaches neither register
                // 5014 nor CO 50.
                run.Send(55, false);
                Thread.Sleep(1500);
                Assert.Empty(run.DeviceWrites(5014));
                Assert.Empty(run.Written(50));
            }
        }

        [Theory]
        [InlineData(2, 1)] // both slots serial: a config error
        [InlineData(0, 0)] // slot 1 unused: its Modbus id is taken by no one
        public void Job13_TwoSerialSlotsWithOneModbusIdAreAConfigError(int slot1Manufacturer, int slot1Model)
        {
            var port = "/tmp/echarge-app-tests-" + Process.GetCurrentProcess().Id;
            // socat joins two pseudo-terminals, giving the app a serial port at the path and
            // leaving the other end at path-device.
            var socat = Process.Start(new ProcessStartInfo("socat", $"pty,raw,echo=0,link={port} pty,raw,echo=0,link={port}-device") { UseShellExecute = false });
            // The port name is read through reflection from the app's Settings.Default, which
            // outlives this test, so the old value is restored in finally.
            var settings = (SettingsBase)typeof(IscApp).Assembly.GetType("EChargeIIApp.Properties.Settings").GetProperty("Default").GetValue(null);
            var defaultPort = settings["SerialPortName"];
            try
            {
                using (var run = new AppRun(slots: 2))
                {
                    run.Params[27] = slot1Manufacturer;
                    run.Params[28] = slot1Model;
                    // Params[57] is slot 2's manufacturer (27 + 30); both slots keep Modbus id 1
                    // from the AppRun constructor.
                    run.Params[57] = 2;
                    // Waits up to 5 s (50 × 100 ms) for socat to create the link before the app
                    // opens the port.
                    for (var i = 0; i < 50 && !File.Exists(port); i++)
                    {
                        Thread.Sleep(100);
                    }
                    settings["SerialPortName"] = port;
                    run.Start();
                    if (slot1Manufacturer == 0)
                    {
                        run.WaitWrite(8, false);
                        Assert.DoesNotContain("ConfigError", run.Written(145));
                        return;
                    }
                    // COs 144/145 are slot 2's counterparts of 94/95, 50 higher; the config error
                    // also stops the whole app with InitError.
                    run.WaitWrite(144, true);
                    run.WaitWrite(145, "ConfigError");
                    run.WaitWrite(8, true);
                    run.WaitWrite(9, "InitError");
                }
            }
            finally
            {
                settings["SerialPortName"] = defaultPort;
                socat.Kill();
                File.Delete(port);
                File.Delete(port + "-device");
            }
        }

        [Fact]
        public void FailedMiddleSlotKeepsItsKeyAndTheLaterSlotsFound()
        {
            using (var run = new AppRun(slots: 3))
            {
                run.Params[28 + 30] = 9; // slot 2: a Keba model that doesn't exist
                run.Link(150);
                // The factory is built from the connector's own parameters so that its CO map can
                // still be read after CreateChargePoints throws; the no-op callbacks leave only
                // that mapping to check.
                IIscAppConnector connector = run;
                var config = new EtsConfiguration();
                config.ReadConfig(connector.ReadNumberParameter, connector.ReadIpParameter);
                using (var factory = new ChargePointFactory(connector.IsCoActive, new ModbusCommunicationManager.ModbusCommunicationManager("unused")))
                {
                    var ex = Assert.Throws<ChargePointConfigException>(() => factory.CreateChargePoints(config, slot => (e, r) => { }, slot => s => { }));
                    // Only slot 2 is reported, and slot 3 is still created under its own COs, as
                    // the lookups below show.
                    Assert.Equal(new uint[] { 2 }, ex.SlotsWithConfigError);
                    Assert.Null(factory.GetChargePointForCo(100).Item1); // slot 2's state
                    Assert.NotNull(factory.GetChargePointForCo(150).Item1); // slot 3's state
                }
            }
        }

        [Fact]
        public void Job14_LinkedInputsAreReadAtStartAndTheAnswersAct()
        {
            using (var run = new AppRun())
            {
                run.Link(2, 10, 11, 12);
                // Only linked COs holding a value are answered, here 1 and 55; 10-12 are read but
                // get no answer, CO 2 is not read, and the reads must come in this order.
                run.Linked[1] = true;
                run.Linked[55] = false;
                run.StartWithDevice();
                // The false answer for CO 55 pauses the station, and the true answer for CO 1 is
                // echoed on CO 2.
                run.WaitDeviceWrite(5014, 0);
                run.WaitWrite(2, true);
                Assert.Equal(new uint[] { 1, 10, 11, 12, 55 }, run.Reads.ToArray());
            }
        }
    }
}

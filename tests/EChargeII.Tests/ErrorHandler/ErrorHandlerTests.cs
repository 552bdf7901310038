/*
 * Tests for the gateway and charge-point error handlers that compare the order of events each
 * handler raises. Record subscribes to the three change events and returns a shared log. Each test
 * sets or clears errors before or after StartEventing and then compares the log. Before
 * StartEventing, changes are only collected. StartEventing then raises the active state, the LED
 * code and the last error in one burst, and returns Error only for an initialization or
 * configuration error. After it, every change raises events as it happens.
 */
using System;
using System.Collections.Generic;
using ErrorHandler;
using Xunit;

namespace EChargeII.Tests.ErrorHandler
{
    public class ErrorHandlerTests
    {
        /// <summary>
        /// Must run before the changes whose events are to be captured. The prefixes "active:",
        /// "last:" and "led:" let one list assert the order across all three events.
        /// </summary>
        private static List<string> Record(ErrorHandlerBase handler)
        {
            var log = new List<string>();
            handler.ErrorCurrentlyActiveChanged += (_, e) => log.Add($"active:{e.IsActive}");
            handler.LastErrorChanged += (_, e) => log.Add($"last:{e.Value}");
            handler.LedCodeChanged += (_, e) => log.Add($"led:{e.Code}");
            return log;
        }

        [Fact]
        public void GatewayInitErrorIsCollectedAndMakesStartEventingReturnError()
        {
            var gateway = new ErrorHandlerGateway();
            var log = Record(gateway);
            gateway.SetInitializationError();
            gateway.SetOvercurrent();
            // Nothing is raised before StartEventing, not even for the init error.
            Assert.Empty(log);

            Assert.Equal(InitialState.Error, gateway.StartEventing());
            // At start the order is active, then LED, then last error. The last error is the
            // newest set, Overcurrent, while the init error still decides the returned state.
            Assert.Equal(new[] { "active:True", "led:2", "last:Overcurrent" }, log);
        }

        [Fact]
        public void SlotConfigErrorMakesStartEventingReturnError()
        {
            var slot = new ErrorHandlerChargePoint(1);
            var log = Record(slot);
            slot.SetChargePointError(ChargePointErrors.ChargePointCommunicationFault, 0x8010);
            slot.SetConfigurationError();

            Assert.Equal(InitialState.Error, slot.StartEventing());
            // ConfigError was set after the communication fault, so it is the last error and its
            // LED code 10 is shown.
            Assert.Equal(new[] { "active:True", "led:10", "last:ConfigError" }, log);
        }

        [Fact]
        public void OtherErrorsGiveOkAndTheLastErrorIsKeptWhenCleared()
        {
            var gateway = new ErrorHandlerGateway();
            var log = Record(gateway);
            gateway.SetDlmSmartMeterTimeout();
            gateway.UnsetDlmSmartMeterTimeout();
            var slot = new ErrorHandlerChargePoint(2);
            var slotLog = Record(slot);
            slot.SetInternalChargePointError();

            Assert.Equal(InitialState.Ok, gateway.StartEventing());
            // The timeout was cleared before start, so nothing is active and the LED is 0, yet the
            // last error still reports it.
            Assert.Equal(new[] { "active:False", "led:0", "last:MeterTimeout" }, log);
            Assert.Equal(InitialState.Ok, slot.StartEventing());
            // An internal error is active, but the result is still Ok because it is neither an
            // init nor a config error.
            Assert.Equal(new[] { "active:True", "led:16", "last:InternalError" }, slotLog);
        }

        [Fact]
        public void NothingRecordedRaisesNoLastError()
        {
            var slot = new ErrorHandlerChargePoint(3);
            var log = Record(slot);

            Assert.Equal(InitialState.Ok, slot.StartEventing());
            // With no error ever set, no last-error event is raised at all.
            Assert.Equal(new[] { "active:False", "led:0" }, log);
        }

        [Fact]
        public void TheLedShowsTheNewestActiveErrorAndRepeatedSetsRaiseNothing()
        {
            var gateway = new ErrorHandlerGateway();
            gateway.StartEventing();
            // Recording starts after StartEventing, so only live changes are logged.
            var log = Record(gateway);

            gateway.SetOvercurrent();
            gateway.SetDlmSmartMeterTimeout();
            gateway.SetOvercurrent();
            gateway.UnsetDlmSmartMeterTimeout();
            gateway.UnsetDlmSmartMeterTimeout();
            gateway.UnsetOvercurrent();

            // Live, the last-error event comes before the active event. Setting Overcurrent again
            // and the second unset raise nothing. Clearing the newer timeout drops the LED back
            // from 3 to 2.
            Assert.Equal(new[]
            {
                "last:Overcurrent", "active:True", "led:2",
                "last:MeterTimeout", "led:3",
                "led:2",
                "active:False", "led:0"
            }, log);
        }

        [Fact]
        public void SlotErrorsOfDifferentSourcesAreKeptApart()
        {
            var slot = new ErrorHandlerChargePoint(1);
            slot.StartEventing();
            var log = Record(slot);

            slot.SetInternalChargePointError();
            slot.SetDlmInvalidCurrentError();
            // Register 16 (the number of InternalError) must not clear the internal error.
            slot.SetChargePointError(ChargePointErrors.NoChargePointError, 16);
            slot.UnsetDlmInvalidCurrentError();
            slot.UnsetInternalChargePointError();

            // Clearing register 16 raises nothing, so InternalError stays active until its own
            // unset.
            Assert.Equal(new[]
            {
                "last:InternalError", "active:True", "led:16",
                "last:InvalidCurrent", "led:17",
                "led:16",
                "active:False", "led:0"
            }, log);
        }

        [Fact]
        public void ModbusErrorsAreKeptPerRegisterAndClearedOnlyThere()
        {
            var slot = new ErrorHandlerChargePoint(1);
            slot.StartEventing();
            Action<ChargePointErrors, ushort> setError = slot.SetChargePointError;
            var log = Record(slot);

            // Entries are keyed by register, so 0x8010, 0x0010, 0 and 0xFFFF each hold their own
            // error.
            setError(ChargePointErrors.ChargePointCommunicationFault, 0x8010); // read of 0x10
            setError(ChargePointErrors.ValueOutOfRange, 0x0010);              // write of 0x10
            setError(ChargePointErrors.ChargePointErrorNotReachable, 0);
            setError(ChargePointErrors.ChargePointErrorWrong, 0xFFFF);
            setError(ChargePointErrors.NotSupported, 0xFFFF);                 // replaces the entry
            setError(ChargePointErrors.NoChargePointError, 0x0010);
            setError(ChargePointErrors.NoChargePointError, 0xFFFF);
            setError(ChargePointErrors.NoChargePointError, 0);
            setError(ChargePointErrors.NoChargePointError, 0x8010);

            // Trace: clearing 0x10 raises nothing because NotSupported (15) is newer. Clearing
            // 0xFFFF leaves NotReachable at 0 as the newest, so the LED shows 11. Clearing 0
            // leaves CommFault, 13. Clearing 0x8010 ends the active state.
            Assert.Equal(new[]
            {
                "last:CommFault", "active:True", "led:13",
                "last:OutOfRange", "led:14",
                "last:NotReachable", "led:11",
                "last:WrongDevice", "led:12",
                "last:NotSupported", "led:15",
                "led:11",
                "led:13",
                "active:False", "led:0"
            }, log);
        }

        [Fact]
        public void GatewayForwardsDlmInvalidCurrentPerSlotWithoutOwnError()
        {
            var gateway = new ErrorHandlerGateway();
            gateway.StartEventing();
            var log = Record(gateway);
            // This event carries the slot number and the flag.
            gateway.DlmInvalidCurrentChanged += (_, e) => log.Add($"slot{e.Slot}:{e.IsInvalidCurrentErrorActive}");

            gateway.SetDlmInvalidCurrent(3);
            gateway.UnsetDlmInvalidCurrent(3);

            // Only the forwarded event appears; the gateway raises none of its own error events
            // for it.
            Assert.Equal(new[] { "slot3:True", "slot3:False" }, log);
        }
    }
}

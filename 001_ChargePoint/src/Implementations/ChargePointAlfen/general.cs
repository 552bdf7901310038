/*
 * Reads device-wide identification and temperature from Modbus holding registers at a fixed client
 * address and publishes them as events. PrepareBeforeConnection schedules a periodic read only for
 * each event that already has a handler, so subscriptions must come first. Each read decodes its
 * registers and raises its event, or logs an error and raises nothing when the provider returns
 * null. CheckChargePointAvailability does one firmware-register read as a probe and throws if it
 * gets nothing back.
 */
using ChargePoint.Events;
using ChargePoint.Exceptions;
using ChargePoint.Interfaces;
using log4net;
using Schedulers;
using System;
using System.Linq;
using UnitValues;

namespace ChargePoint.Implementations.ChargePointAlfen
{
    public class General : IChargePointAlfenGeneral, IDisposable
    {
        #region Fields

        private ILog _logger;

        private IMultiChargePointRegisterProvider _multiChargePointRegisterProvider;

        #endregion Fields

        public General(IMultiChargePointRegisterProvider multiChargePointRegisterProvider, ILog logger)
        {
            _multiChargePointRegisterProvider = multiChargePointRegisterProvider;

            _logger = logger;
            // The client address is fixed at 200 for every instance; it is not taken from the
            // constructor.
            ClientId = new ModbusIndividualAddress(200);
        }

        public event EventHandler<SerialNumberEventArgs> SerialNumberChanged;

        public event EventHandler<FirmwareVersionEventArgs> FirmwareVersionChanged;

        public event EventHandler<TemperatureEventArgs> InternalTemperatureChanged;

        public ModbusIndividualAddress ClientId { get; }

        public void SetLogger(ILog logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Handlers are checked only at this moment: an event subscribed after this call is never
        /// polled, and one unsubscribed later keeps being read. Firmware version and serial number
        /// are passed 60 seconds, temperature 5 seconds.
        /// </summary>
        public void PrepareBeforeConnection(IScheduler scheduler)
        {          

            if (FirmwareVersionChanged != null)
            {
                scheduler.Add(ReadFirmwareVersion, TimeSpan.FromSeconds(60));
            }

            if (SerialNumberChanged != null)
            {
                scheduler.Add(ReadSerialNumber, TimeSpan.FromSeconds(60));
            }

            if (InternalTemperatureChanged != null)
            {
                scheduler.Add(ReadInternalTemperature, TimeSpan.FromSeconds(5));
            }
        }

        /// <summary>
        /// Unlike ReadFirmwareVersion, this sends read failures to the debug-log callback and turns
        /// a null result into ChargePointNotIdentifiableException instead of an error log line.
        /// </summary>
        public void CheckChargePointAvailability()
        {
            var firmwareVersionAddress = 123;

            var firmwareVersionHoldingValues = _multiChargePointRegisterProvider.ReadHoldingRegisters((byte)ClientId, (ushort)firmwareVersionAddress, 17,
                (clientId, startAddress, exception) => _multiChargePointRegisterProvider.DebugLogClientReadException(clientId, startAddress, exception));

            if (firmwareVersionHoldingValues == null)
            {
                throw new ChargePointNotIdentifiableException("Charge point not identifiable");
            }
        }
        #region Logic

        /// <summary>
        /// Decodes one register as up to two characters, high byte first. 0xFFFF or a zero high
        /// byte gives an empty string, and a zero low byte gives only the high character. Example:
        /// 0x4142 gives "AB", 0x4300 gives "C".
        /// </summary>
        private string ConvertHexValueToString(ushort value)
        {
            if (value == 0xFFFF)
            {
                return "";
            }

            var upper = (byte)((value & 0xFF00) >> 8);

            if (upper == 0)
            {
                return "";
            }

            var upperChar = char.ConvertFromUtf32(upper);

            var lower = (byte)(value & 0x00FF);

            if (lower == 0)
            {
                return upperChar;
            }

            return string.Concat(upperChar, Convert.ToChar(lower).ToString());
        }

        private void ReadSerialNumber()
        {
            var serialNumberAddress = 157;

            var serialNumberHoldingValues = _multiChargePointRegisterProvider.ReadHoldingRegisters((byte)ClientId, (ushort)serialNumberAddress, 11, _multiChargePointRegisterProvider.HandleClientReadException);

            if (serialNumberHoldingValues == null)
            {
                _logger.Error("Can't read serial number");
                return;
            }

            // Stops at the first register equal to 0x0000 or 0xFFFF and ignores the rest, and an
            // empty result is published as "-". Example: registers 0x3132, 0x3300, 0x0000 give
            // "12" + "3" = "123".
            var result = string.Join("", serialNumberHoldingValues.ToArray().TakeWhile(arg => arg != 0x0000 && arg != 0xFFFF).Select(ConvertHexValueToString));

            OnSerialNumberChanged(new SerialNumberEventArgs(result.Length == 0 ? "-" : result));
        }

        private void ReadFirmwareVersion()
        {
            var firmwareVersionAddress = 123;

            var firmwareVersionHoldingValues = _multiChargePointRegisterProvider.ReadHoldingRegisters((byte)ClientId, (ushort)firmwareVersionAddress, 17, _multiChargePointRegisterProvider.HandleClientReadException);

            if (firmwareVersionHoldingValues == null)
            {
                _logger.Error("Can't read firmware version");
                return;
            }
            // Uses the same decoding as the serial number, over 17 registers; the string is
            // wrapped in a FirmwareVersion, with "-" when nothing was decoded.
            var result = string.Join("", firmwareVersionHoldingValues.ToArray().TakeWhile(arg => arg != 0x0000 && arg != 0xFFFF).Select(ConvertHexValueToString));

            OnFirmwareVersionChanged(new FirmwareVersionEventArgs(new FirmwareVersion(result.Length == 0 ? "-" : result)));
        }

        private void ReadInternalTemperature()
        {
            var internalTemperatureAddress = 1102;
            var internalTemperatureHoldingValues = _multiChargePointRegisterProvider.ReadHoldingRegisters((byte)ClientId, (ushort)internalTemperatureAddress, 2, _multiChargePointRegisterProvider.HandleClientReadException);

            if (internalTemperatureHoldingValues == null)
            {
                _logger.Error("Can't read internal temperature");
                return;
            }
            // Helper combines the two registers into one float, which is taken as degrees Celsius.
            var result = new TemperatureValue(Helper.FromRegistryValueToFloat(internalTemperatureHoldingValues), TemperatureUnit.DegCelsius);

            OnInternalTemperatureChanged(new TemperatureEventArgs(result));
        }

        #endregion Logic

        #region Event invoker

        protected virtual void OnSerialNumberChanged(SerialNumberEventArgs args)
        {
            SerialNumberChanged?.Invoke(this, args);
        }

        protected virtual void OnFirmwareVersionChanged(FirmwareVersionEventArgs args)
        {
            FirmwareVersionChanged?.Invoke(this, args);
        }

        protected virtual void OnInternalTemperatureChanged(TemperatureEventArgs args)
        {
            InternalTemperatureChanged?.Invoke(this, args);
        }

        #endregion Event invoker

        /// <summary>
        /// Only clears the provider and logger references.
        /// </summary>
        public void Dispose()
        {
            _multiChargePointRegisterProvider = null;
            _logger = null;
        }
    }
}

/*
 * Shares one Modbus IP connection among up to two charge point sockets (client ids 1 and 2) and a
 * general client, handing each caller an IChargePoint adapter. Callers create instances first.
 * StartConnecting then closes creation, creates or reuses the scheduler, prepares the general part
 * and every socket, and starts the connector. The connector calls back through the Call* methods
 * to rebuild the Modbus master, check availability and start or stop polling. Components read and
 * write registers through ReadHoldingRegisters and WriteMultipleRegisters, which route errors to
 * per-client callbacks stored at creation. SignalDispose removes one client and, once none remain,
 * tears down the shared parts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ChargePoint.Exceptions;
using ChargePoint.Implementations.ChargePointAlfen;
using ChargePoint.Interfaces;
using Modbus.Device;
using ModbusCommunicationManager;
using Modbus;

namespace ChargePoint.Implementations
{
    public sealed class MultiChargePointAlfen : IMultiChargePoint, IMultiChargePointAlfenConnector, IChargePointModbusConnectorClient, IMultiChargePointRegisterProvider
    {
        /// <summary>
        /// Passed as the register value for errors that span the whole connection. Setting and
        /// clearing an error use the same id, so each Unset call pairs with its Set call.
        /// </summary>
        private const ushort ErrorIdNotReachable = 0x0000;
        private const ushort ErrorIdWrongCharger = 0xFFFF;

        #region Attributes

        /// <summary>
        /// Shared by all instances and guarded by InstanceCounterAccess. Each constructor takes the
        /// next number for its logger name, so instances are told apart in logs before any slot is
        /// known.
        /// </summary>
        private static uint _instanceCounter = 0;
        private static readonly object InstanceCounterAccess = new object();

        private log4net.ILog _logger;

        /// <summary>
        /// Holds "&lt;unknown&gt;" until the first CreateInstance, then the slots joined by "-".
        /// </summary>
        private string _prefixLogSlot = "<unknown>";

        /// <summary>
        /// Sorted, so the slot array handed to an owned scheduler is ascending whatever the
        /// creation order.
        /// </summary>
        private readonly SortedSet<uint> _createdSlots = new SortedSet<uint>();

        private IModbusCommunicationManager _modbusCommManager = null;
        private IModbusMaster _modbusMaster = null;
        /// <summary>
        /// Cleared by the first StartConnecting. From then on DoCreateInstance throws, and later
        /// StartConnecting calls return at once.
        /// </summary>
        private bool _allowNewInstances = true;
        private readonly ChargePointModbusConnector _modbusConnector;
        private readonly IChargePointAlfenGeneral _general;
        private readonly IPConfig _ipConfig;
        /// <summary>
        /// Keyed by Modbus client id (1 or 2). A key here, or the general client's id, is what
        /// makes an address accepted for reads, writes and error routing.
        /// </summary>
        private readonly Dictionary<uint, Interfaces.IChargePointAlfenSocket> _socketsByClientIds = new Dictionary<uint, Interfaces.IChargePointAlfenSocket>();
        private Schedulers.IScheduler _scheduler;
        /// <summary>
        /// True only for the ipConfig-only constructor. In that case StartConnecting creates the
        /// scheduler and the last SignalDispose disposes it; a scheduler passed in is never
        /// disposed here.
        /// </summary>
        private readonly bool _schedulerOwner;
        /// <summary>
        /// Filled from each CreateInstance call with the same keys as _socketsByClientIds, and
        /// cleared together with it in SignalDispose.
        /// </summary>
        private readonly Dictionary<uint, Action<ErrorHandler.ChargePointErrors, ushort>> _setErrorsByClientIds = new Dictionary<uint, Action<ErrorHandler.ChargePointErrors, ushort>>();
        private readonly Dictionary<uint, Action<InternalChargePointErrorState>> _setInternalErrorsByClientIds = new Dictionary<uint, Action<InternalChargePointErrorState>>();
        /// <summary>
        /// True only while CallCheckChargePointAvailability runs, letting register access through
        /// before Connected is set.
        /// </summary>
        private bool _runAvailabilityCheck;

        #endregion


        #region Constructors

        /// <summary>
        /// simple constructor.
        /// Creates Logger.
        /// </summary>
        /// <param name="ipConfig"></param>
        public MultiChargePointAlfen(IPConfig ipConfig) : this(ipConfig, new ChargePointModbusConnector(), (multiChargePointRegisterProvider, logger) => new General(multiChargePointRegisterProvider, logger))
        {
            // The scheduler stays null here; StartConnecting builds it from the created slots.
            _schedulerOwner = true;
        }
        
        public MultiChargePointAlfen(IPConfig ipConfig, Schedulers.IScheduler scheduler) : this(ipConfig, new ChargePointModbusConnector(), (multiChargePointRegisterProvider, logger) => new General(multiChargePointRegisterProvider, logger))
        {
            _scheduler = scheduler;
        }

        public MultiChargePointAlfen(IPConfig ipConfig, Schedulers.IScheduler scheduler, Timers.ITimer connectingTimer) : this(ipConfig, new ChargePointModbusConnector(connectingTimer), (multiChargePointRegisterProvider, logger) => new General(multiChargePointRegisterProvider, logger))
        {
            _scheduler = scheduler;
        }

        /// <summary>
        /// The factory lambda discards the register provider and logger, so the caller's general
        /// component receives neither from this instance.
        /// </summary>
        public MultiChargePointAlfen(IPConfig ipConfig, Schedulers.IScheduler scheduler, Timers.ITimer connectingTimer, Func<IChargePointAlfenGeneral> createGeneral) : this(ipConfig, new ChargePointModbusConnector(connectingTimer), (_, __) => createGeneral())
        {
            _scheduler = scheduler;
        }

        /// <summary>
        /// Every public constructor ends here. The logger is created first because the connector
        /// and the general component both take it, and the connector gets this instance as the
        /// client it calls back.
        /// </summary>
        private MultiChargePointAlfen(IPConfig ipConfig, ChargePointModbusConnector modbusConnector, Func<IMultiChargePointRegisterProvider, log4net.ILog, IChargePointAlfenGeneral> createGeneral)
        {
            lock (InstanceCounterAccess)
            {
                _logger = log4net.LogManager.GetLogger(GetType().FullName + $"[{_prefixLogSlot}:{_instanceCounter++}]: ");
            }
            _ipConfig = ipConfig;
            _modbusConnector = modbusConnector;
            _modbusConnector.SetLogger(_logger);
            _modbusConnector.SetClient(this);
            _general = createGeneral(this, _logger);

        }

        #endregion


        #region IMultiChargePoint Member

        /// <summary>
        /// Both CreateInstance overloads use this. The client id is validated before any dictionary
        /// is changed, so a rejected id leaves the state unchanged. The shared logger is then
        /// rebuilt with the new slot prefix and pushed to the connector and the general component.
        /// </summary>
        private IChargePoint DoCreateInstance(uint slot, ModbusIndividualAddress clientId, CurrentLimits loadCurrentLimits, TemperatureWarningLimits temperatureWarningLimits, ref ErrorCallbacks errorCallbackFuncs, Interfaces.IChargingCompletedMonitoring chargingCompletedMonitoring, Func<IMultiChargePointRegisterProvider, log4net.ILog, byte, Interfaces.IChargingCompletedMonitoring, Interfaces.IChargePointAlfenSocket> createSocket)
        {
            if (!_allowNewInstances)
                throw new InvalidOperationException($"Creation of instances not allowed anymore. Cannot create instance in slot {slot} (client id {clientId})");

            CheckClientId(clientId);

            // With slot 1 already created and slot 2 now added, "1" + "-" + "2" gives "1-2". For
            // the first slot the separator is left out. Earlier slots come in sorted order and the
            // new slot is appended last.
            _prefixLogSlot = $"{string.Join("-", _createdSlots)}{(_createdSlots?.Count > 0 ? "-" : "")}{slot}";
            _logger = log4net.LogManager.GetLogger(GetType().FullName + "[" + _prefixLogSlot + "]: ");
            _modbusConnector.SetLogger(_logger);
            _general.SetLogger(_logger);

            // Each socket gets its own logger named only by its own slot, unlike the shared
            // logger.
            log4net.ILog loggerChargePoint = log4net.LogManager.GetLogger(GetType().FullName + $"[{slot}]: ");

            _socketsByClientIds.Add(clientId.Value, createSocket(this, loggerChargePoint, clientId.Value, chargingCompletedMonitoring));

            _setErrorsByClientIds.Add(clientId.Value, errorCallbackFuncs.SetChargePointError);
            _setInternalErrorsByClientIds.Add(clientId.Value, errorCallbackFuncs.SetInternalChargePointError);

            _createdSlots.Add(slot);

            // Every adapter gets this instance and the same general component, so all adapters
            // share one connection.
            return new ChargePointAdapter(slot, clientId, loadCurrentLimits, temperatureWarningLimits, this, _general, _socketsByClientIds[clientId.Value]);
        }

        public IChargePoint CreateInstance(uint slot, ModbusIndividualAddress clientId, CurrentLimits loadCurrentLimits, TemperatureWarningLimits temperatureWarningLimits, ErrorCallbacks errorCallbackFuncs, Interfaces.IChargingCompletedMonitoring chargingCompletedMonitoring = null)
        {
            // Default path: the socket is built with this instance as register provider, the
            // slot's logger and the client id. chargingCompletedMonitoring is passed on as given,
            // null included.
            return DoCreateInstance(slot, clientId, loadCurrentLimits, temperatureWarningLimits, ref errorCallbackFuncs, chargingCompletedMonitoring, (multiChargePointRegisterProvider, logger, id, monitoring) => new SocketSpecific(multiChargePointRegisterProvider, logger, id, monitoring));
        }

        public IChargePoint CreateInstance(uint slot, ModbusIndividualAddress clientId, CurrentLimits loadCurrentLimits, TemperatureWarningLimits temperatureWarningLimits, ErrorCallbacks errorCallbackFuncs, Func<IChargePointAlfenSocket> createSocket)
        {
            // The caller-built socket receives no register provider, logger, id or monitoring from
            // here.
            return DoCreateInstance(slot, clientId, loadCurrentLimits, temperatureWarningLimits, ref errorCallbackFuncs, null, (_, __, ___, ____) => createSocket());
        }

        #endregion

        public IPConfig IpConfig
        {
            get
            {
                return _ipConfig;
            }
        }

        #region private / protected

        /// <summary>
        /// Calls the error callback of the affected client, or of every client for the general client address
        /// </summary>
        private void SetClientChargerError(byte clientModbusAddress, ErrorHandler.ChargePointErrors chargePointError, ushort register)
        {
            // The general client's address stands for the whole device, so its errors go to every
            // client's callback.
            if (_general.ClientId.Value == clientModbusAddress)
            {
                foreach (KeyValuePair<uint, Action<ErrorHandler.ChargePointErrors, ushort>> keyValuePair in _setErrorsByClientIds)
                    keyValuePair.Value(chargePointError, register);
            }
            else if (_setErrorsByClientIds.ContainsKey(clientModbusAddress))
                _setErrorsByClientIds[clientModbusAddress](chargePointError, register);
            else
                _logger.Error($"Called with unknown client address {clientModbusAddress}.");
        }

        /// <summary>
        /// Calls the internal error callback of the affected client, or of every client for the general client address
        /// </summary>
        private void SetClientChargerInternalError(byte clientModbusAddress, InternalChargePointErrorState chargePointInternalError)
        {
            // Same routing as SetClientChargerError, but for internal error states.
            if (_general.ClientId.Value == clientModbusAddress)
            {
                foreach (KeyValuePair<uint, Action<InternalChargePointErrorState>> keyValuePair in _setInternalErrorsByClientIds)
                    keyValuePair.Value(chargePointInternalError);
            }
            else if (_setInternalErrorsByClientIds.ContainsKey(clientModbusAddress))
                _setInternalErrorsByClientIds[clientModbusAddress](chargePointInternalError);
            else
                _logger.Error($"Called with unknown client address {clientModbusAddress}.");
        }
        #endregion

        #region IMultiChargePointAlfenConnector Member

        public event EventHandler<Events.ConnectedEventArgs> ConnectedChanged;

        public void InitModbusConnection(IModbusCommunicationManager commManager)
        {
            // Only the first manager is kept. A later call, even one with a different manager, is
            // logged and ignored.
            if (_modbusCommManager != null)
            {
                _logger.Debug("Already initialized. We keep using the previous instance");
                return;
            }
            // A null argument throws before anything is stored, so the field stays null and a
            // later call can still set it.
            _modbusCommManager = commManager ?? throw new NullReferenceException("ModbusCommunicationManager instance is null");
        }

        public void StartConnecting()
        {
            // Each adapter may call this, but only the first call does the work.
            if (!_allowNewInstances)
            {
                _logger.Debug("Already called on previous charge point adapter instance. Nothing to do.");
                return;
            }

            // This check runs before _allowNewInstances is cleared, so a call that throws here
            // leaves creation open.
            if (_createdSlots.Count == 0)
                throw new InvalidOperationException("No charge point instance created yet");
            
            _allowNewInstances = false;
            // For example, slots {1, 2} give the scheduler the array [1, 2].
            if (_schedulerOwner)
                _scheduler = new Schedulers.Scheduler(_createdSlots.ToArray());

            // The general component and every socket receive the scheduler before the connector is
            // started.
            _general.PrepareBeforeConnection(_scheduler);
            foreach (KeyValuePair<uint, Interfaces.IChargePointAlfenSocket> keyValuePair in _socketsByClientIds)
                keyValuePair.Value.PrepareBeforeConnection(_scheduler);

            _logger.Info("Connecting to charge point ..");
            // The result only tells whether the first attempt connected. On false this method only
            // logs, and any later attempt is left to the connector.
            if (_modbusConnector.StartConnecting())
                _logger.Info("Charge point connected.");
            else
                _logger.Error("Connection to charge point not possible. Try reconnection every 30s.");
        }

        public void StopConnecting()
        {
            StopPolling();
        }

        /// <summary>
        /// Called per client on disposal. The shared parts (general component, owned scheduler,
        /// Modbus master, connector) are disposed only when the last socket is gone. An id that is
        /// not registered, for example one already disposed, is only logged.
        /// </summary>
        public void SignalDispose(ModbusIndividualAddress clientId)
        {
            if (!_socketsByClientIds.ContainsKey(clientId))
            {
                _logger.Error($"Cannot dispose components relating to client id {clientId}. Not found.");
                return;
            }

            _logger.Info($"Disposing socket instance (client id {clientId})");

            _socketsByClientIds[clientId].Dispose();

            _socketsByClientIds.Remove(clientId);
            _setErrorsByClientIds.Remove(clientId);
            _setInternalErrorsByClientIds.Remove(clientId);

            // Other sockets still use the shared connection, so the teardown stops here.
            if (_socketsByClientIds.Count > 0)
                return;

            _logger.Info("No socket instances left, continue disposing shared components");

            _general.Dispose();
            
            if (_schedulerOwner)
                _scheduler?.Dispose();

            // Set to null after disposal so ReInitModbusConnection does not dispose it again.
            _modbusMaster?.Dispose();
            _modbusMaster = null;

            _modbusConnector.Dispose();
        }

        /// <summary>
        /// Set by the connector through SetConnected. Together with _runAvailabilityCheck it gates
        /// every register read and write.
        /// </summary>
        public bool Connected { get; private set; }
        #endregion

        #region IChargePointModbusConnectorClient Member

        public void CallReInitModbusConnection()
        {
            ReInitModbusConnection();
        }

        /// <summary>
        /// Checks the availability of the charge point.
        /// </summary>
        public void CallCheckChargePointAvailability()
        {
            // The finally block clears the flag even when a check throws, so register access does
            // not stay open while disconnected.
            try
            {
                // Lets the general component and the sockets pass the Connected gate for the
                // checks that follow.
                _runAvailabilityCheck = true;
                _general.CheckChargePointAvailability();
                foreach (KeyValuePair<uint, Interfaces.IChargePointAlfenSocket> keyValuePair in _socketsByClientIds)
                    keyValuePair.Value.CheckChargePointAvailability();
            }
            finally
            {
                _runAvailabilityCheck = false;
            }
        }

        /// <summary>
        /// Starts polling
        /// </summary>
        public void CallStartPolling()
        {
            StartPolling();
        }
        /// <summary>
        /// Stops polling by stopping the scheduler
        /// </summary>
        public void CallStopPolling()
        {
            StopPolling();
        }

        public void CallOnConnectedChanged(Events.ConnectedEventArgs.ConnectedState connectionState)
        {
            OnConnectedChanged(connectionState);
        }

        public void SetNotReachableError()
        {
            // Here we don't know which charge point is affected, because maybe only one channel
            // cannot be reached.

            foreach (KeyValuePair<uint, Action<ErrorHandler.ChargePointErrors, ushort>> keyValuePair in _setErrorsByClientIds)
                keyValuePair.Value(ErrorHandler.ChargePointErrors.ChargePointErrorNotReachable, ErrorIdNotReachable);
        }

        /// <summary>
        /// Called with the same ErrorIdNotReachable value that SetNotReachableError used, for every
        /// client.
        /// </summary>
        public void UnsetNotReachableError()
        {
            // Here we don't know which charge point is affected, because maybe only one channel
            // can be reached.

            foreach (KeyValuePair<uint, Action<ErrorHandler.ChargePointErrors, ushort>> keyValuePair in _setErrorsByClientIds)
                keyValuePair.Value(ErrorHandler.ChargePointErrors.NoChargePointError, ErrorIdNotReachable);
        }

        public void SetWrongChargerError()
        {
            // Here we don't know which charge point is affected, because maybe only one channel
            // is different than expected.

            foreach (KeyValuePair<uint, Action<ErrorHandler.ChargePointErrors, ushort>> keyValuePair in _setErrorsByClientIds)
                keyValuePair.Value(ErrorHandler.ChargePointErrors.ChargePointErrorWrong, ErrorIdWrongCharger);
        }

        /// <summary>
        /// Called with ErrorIdWrongCharger for every client, matching SetWrongChargerError.
        /// </summary>
        public void UnsetWrongChargerError()
        {
            // Here we don't know which charge point is affected, because maybe only one channel
            // is different than expected.

            foreach (KeyValuePair<uint, Action<ErrorHandler.ChargePointErrors, ushort>> keyValuePair in _setErrorsByClientIds)
                keyValuePair.Value(ErrorHandler.ChargePointErrors.NoChargePointError, ErrorIdWrongCharger);
        }

        public void SetConnected(bool isConnected)
        {
            Connected = isConnected;
        }
        #endregion


        #region IMultiChargePointRegisterProvider Member

        /// <summary>
        /// An accepted error is logged and routed through SetClientChargerError, which sends an
        /// error on the general address to every client.
        /// </summary>
        public void HandleClientChargerError(byte clientAddress, ErrorHandler.ChargePointErrors chargePointError, ushort register)
        {
            // Errors also occur for all charge points, even if only a single charge point is affected.
            // To avoid multiple errors for single issues we only accept the error if it is based on a client address
            // we this instance is working on.
            if (_general.ClientId.Value == clientAddress || _socketsByClientIds.ContainsKey(clientAddress))
            {
                _logger.Error($"Can't read register [{clientAddress}] {register}");
                SetClientChargerError(clientAddress, chargePointError, register);
            }
            else
                _logger.Error($"Called with unknown client address {clientAddress}.");
        }

        public void HandleClientChargerInternalError(byte clientAddress, InternalChargePointErrorState chargePointInternalError)
        {
            // Errors also occur for all charge points, even if only a single charge point is affected.
            // To avoid multiple errors for single issues we only accept the error if it is based on a client address
            // we this instance is working on.
            if (_general.ClientId.Value == clientAddress || _socketsByClientIds.ContainsKey(clientAddress))
                SetClientChargerInternalError(clientAddress, chargePointInternalError);
            else
                _logger.Error($"Called with unknown client address {clientAddress}.");
        }

        /// <summary>
        /// Sorts read failures into two kinds. InvalidOperationException, TimeoutException and
        /// IOException count as connection problems and go to the connector. An IOException whose
        /// message contains "Unexpected byte count", and any other exception, becomes a
        /// communication fault for that client's register.
        /// </summary>
        public void HandleClientReadException(byte clientAddress, ushort register, Exception ex)
        {
            if (ex is InvalidOperationException || ex is TimeoutException || (ex is IOException && !ex.Message.Contains("Unexpected byte count")))
            {
                _logger.Error($"Connection problem during read register [{clientAddress}] {register}: {ex.Message}");
                _modbusConnector.ConnectionErrorOccurred();
            }
            else
            {
                _logger.Error($"Can't read register [{clientAddress}] {register}: {ex.Message}");
                SetClientChargerError(clientAddress, ErrorHandler.ChargePointErrors.ChargePointCommunicationFault, register);
            }
        }

        /// <summary>
        /// Another callback for ReadHoldingRegisters. It logs the whole exception at debug level
        /// and neither raises an error nor tells the connector.
        /// </summary>
        public void DebugLogClientReadException(byte clientAddress, ushort register, Exception ex)
        {
            _logger.Debug($"Can't read register [{clientAddress}] {register}: {ex}");
        }

        /// <summary>
        /// Returns null when disconnected outside an availability check, for an unknown address, or
        /// after any exception. Exceptions go to the callback the caller picks and are not
        /// rethrown.
        /// </summary>
        public ushort[] ReadHoldingRegisters(byte clientAddress, ushort register, ushort len, Action<byte, ushort, Exception> onClientReadExceptionCallback)
        {
            if (!Connected && !_runAvailabilityCheck)
            {
                _logger.Error($"Ignoring read to register [{clientAddress}] {register}, because we are not connected.");
                return null;
            }

            try
            {
                // Accept the error only if it is a error on a register from a client that we are responsible for
                if (_general.ClientId.Value == clientAddress || _socketsByClientIds.ContainsKey(clientAddress))
                {
                    ushort[] result = _modbusMaster.ReadHoldingRegisters(clientAddress, register, len);
                    // A reply whose length is not len, for example 1 value when 2 were asked for,
                    // or a null reply, throws here and so reaches the callback.
                    if (result?.Length != len)
                        throw new InvalidResponseLengthException((uint)len, (uint?)result?.Length);
                    // A full reply clears this register's error for the client, or for every
                    // client when the general address was read.
                    SetClientChargerError(clientAddress, ErrorHandler.ChargePointErrors.NoChargePointError, register);
                    return result;
                }
                else
                    _logger.Error($"Called with unknown client address {clientAddress}.");
                return null;
            }
            catch (Exception ex)
            {
                onClientReadExceptionCallback(clientAddress, register, ex);
                return null;
            }
        }

        /// <summary>
        /// Returns true only after a write that did not throw. Unlike reads, every IOException
        /// counts as a connection problem here, whatever its message. Other exceptions set a
        /// communication fault, and a success clears the client's error for that register.
        /// </summary>
        public bool WriteMultipleRegisters(byte clientAddress, ushort register, ushort[] value)
        {
            if (!Connected && !_runAvailabilityCheck)
            {
                _logger.Error($"Ignoring write to register [{clientAddress}] {register}, because we are not connected.");
                return false;
            }
            
            // Accept the error only if it is a error on a register from a client that we are responsible for
            if (_general.ClientId.Value == clientAddress || _socketsByClientIds.ContainsKey(clientAddress))
            {
                try
                {
                    _modbusMaster.WriteMultipleRegisters(clientAddress, register, value);
                }
                catch (Exception ex)
                {
                    if (ex is InvalidOperationException || ex is TimeoutException || ex is IOException)
                    {
                        _logger.Error($"Connection problem during write register [{clientAddress}] {register}");
                        _modbusConnector.ConnectionErrorOccurred();
                        return false;
                    }
                    _logger.Error($"Can't write register [{clientAddress}] {register}: {ex}");
                    SetClientChargerError(clientAddress, ErrorHandler.ChargePointErrors.ChargePointCommunicationFault, register);
                    return false;
                }

                SetClientChargerError(clientAddress, ErrorHandler.ChargePointErrors.NoChargePointError, register);
                return true;
            }
            else
                _logger.Error($"Called with unknown client address {clientAddress}.");
            return false;
        }

        #endregion


        #region private

        /// <summary>
        /// A repeated id is rejected before the range check. Only ids 1 and 2 pass, so at most two
        /// sockets can exist.
        /// </summary>
        private void CheckClientId(ModbusIndividualAddress clientId)
        {
            if (_socketsByClientIds.ContainsKey(clientId))
                throw new InvalidOperationException($"Client id already used: {clientId}");

            if (clientId.Value < 1 || clientId.Value > 2)
                throw new ArgumentOutOfRangeException(nameof(clientId), clientId, "client ID must either be 1 or 2");
        }
        

        /// <summary>
        /// Any previous master is disposed first, so only one connection is held. A creation
        /// failure and a null result both reach the caller as ChargePointNotReachableException, and
        /// in either case _modbusMaster stays null.
        /// </summary>
        private void ReInitModbusConnection()
        {
            if (_modbusMaster != null)
            {
                _modbusMaster.Dispose();
                _modbusMaster = null;
            }

            try
            {
                _modbusMaster = _modbusCommManager.CreateModbusIP(new ModbusCommunicationManager.Settings.ModbusIpSettings(_ipConfig.Address, false, 3, _ipConfig.Port));
            }
            catch (Exception ex)
            {
                throw new ChargePointNotReachableException("Connecting to charge point failed", ex);
            }

            if (_modbusMaster == null)
                throw new ChargePointNotReachableException("ModbusMaster instance is null");
        }

        /// <summary>
        /// When no scheduler exists, polling is skipped with a warning. This happens when a
        /// constructor was given null, or when an owned scheduler has not yet been built by
        /// StartConnecting.
        /// </summary>
        private void StartPolling()
        {
            _logger.Debug("Start polling");
            if (_scheduler == null)
            {
                _logger.Warn("No scheduler available. Polling cannot be started.");
                return;
            }
            _scheduler.Start();
        }

        /// <summary>
        /// StopConnecting and CallStopPolling both end here; with no scheduler nothing is stopped.
        /// </summary>
        private void StopPolling()
        {
            _logger.Debug("Stop polling");
            _scheduler?.Stop();
        }

        private void OnConnectedChanged(Events.ConnectedEventArgs.ConnectedState state)
        {
            ConnectedChanged?.Invoke(this, new Events.ConnectedEventArgs(state));
        }

        #endregion

    }
}

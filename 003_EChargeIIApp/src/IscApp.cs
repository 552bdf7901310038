/*
 * Connects the KNX bus connector to up to five charge points, an optional dynamic load management
 * (DLM) component and the gateway and per-slot error handlers. Init wires the collaborators
 * together. Run starts error eventing; unless the gateway reports an initialization error, it then
 * starts the receiving queue, value initialization, charge point connections and the DLM, and
 * finally the cyclic timers. Exit tears these down again. Bus values enter through
 * OnValueReceived, which filters and enqueues them. The queue later delivers them to
 * HandleRequest, which tries gateway handling, then DLM handling, then charge point handling.
 * Outgoing values flow the other way, from charge point, DLM and error handler events through the
 * KNX value senders, which are configured per communication object (CO) for send-on-change or
 * cyclic sending.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using EChargeIIApp.Converters;
using EChargeIIApp.Tools;
using EChargeIIApp.Values;
using ChargePoint;
using ChargePoint.Events;
using ChargePoint.Interfaces;
using DLM;
using DLM.Events;
using DLM.Interfaces;
using ErrorHandler;
using IIscAppLoaderInterfaces;
using log4net;
using ModbusCommunicationManager;
using Timers;
using UnitValues;
using IDynamicLoadManagement = DLM.Interfaces.IDynamicLoadManagement;

namespace EChargeIIApp
{
   public partial class IscApp : IIscAppV2, IReceivingQueueHandler
   {
      /// <summary>
      /// Bus-side connector. This class uses it to check whether a CO is bound, to write early
      /// error values directly, to set the run LED, and (through the default Init) as the write
      /// target of the value sender. Exit sets it to null.
      /// </summary>
      private IIscAppConnector _appConnector;

      private ETSConfiguration.EtsConfiguration _etsConfiguration;
      private IChargePointFactory _chargePointFactory;
      private IChargePointValueProcessor _chargePointValueProcessor;
      /// <summary>
      /// Shared timer set for cyclic sending. The fault, current/power and temperature timers are
      /// passed into ValueSettings, and EnableCyclicTimer switches one to auto-reset once a CO that
      /// uses it is configured. Being readonly, it is only assigned by the constructor that takes
      /// KnxCyclicTimers.
      /// </summary>
      private readonly KnxCyclicTimers _timers;
      private IKnxValueSender _knxValueSender;
      private IKnxValueSenderCoDependent _knxValueSenderCoDependent;
      /// <summary>
      /// Collects LED codes from the gateway and slot error handlers; its own LedCodeChanged event
      /// is forwarded to the connector's run LED in SetupEarlyErrorEventing.
      /// </summary>
      private readonly ILedManager _ledManager;

      /// <summary>
      /// Turns raw KNX smart meter values into currents for the DLM. SetupDlmInputConverter builds
      /// it from the meter type and DPT code, or a DLM-taking constructor supplies it. If it is
      /// null, the smart meter cases in OnValueReceived end in a logged NullReferenceException.
      /// </summary>
      private KnxValueToCurrentValue _dlmCurrentPowerConverter;
      /// <summary>
      /// Null whenever DLM is not active. Run clears it when initialization failed, and Exit clears
      /// it after disposing it. Every event lambda and request path therefore checks it or calls it
      /// through the null-conditional operator.
      /// </summary>
      private IDynamicLoadManagement _dlm;

      private EChargeIIErrorHandlers _errorHandlers;
      /// <summary>
      /// Starts true, so OnValueReceived drops every value that arrives before Run. Run sets it
      /// from the gateway's initial state, and the DLM-taking constructors set it to false
      /// directly.
      /// </summary>
      private bool _disabledCommunication = true;

      private ValueInitializationHandler _valueInitializationHandler;
      /// <summary>
      /// Decouples the bus receive path from processing. OnValueReceived adds items, and the queue
      /// hands them back to HandleRequest through the IReceivingQueueHandler interface once Run has
      /// started it.
      /// </summary>
      private IReceivingQueue _receivingQueue;
      /// <summary>
      /// The three output converters are built together in SetupKnxConverters from the ETS DPT
      /// codes and are used both for thresholds at setup time and for every value sent later.
      /// </summary>
      private CurrentValueToKnxValue _currentToKnxConverter;
      private PowerValueToKnxValue _powerToKnxConverter;
      private EnergyValueToKnxValue _energyToKnxConverter;
      private static readonly ILog Logger = LogManager.GetLogger(typeof(IscApp));
      /// <summary>
      /// Holds the latest L1/L2/L3 meter readings between queue deliveries. OnValueReceived updates
      /// it and enqueues this same reference. TryHandleAsDlmRequest then swaps in a fresh instance
      /// before passing the queued one to the DLM, so later readings never change an object the DLM
      /// already holds.
      /// </summary>
      private SmartMeterReading _smartMeterReadingBuffer = new SmartMeterReading();
      
      /// <summary>
      /// Production constructor. It creates a new timer for each sending behaviour type, a fresh
      /// LED manager and the receiving queue named "KnxReceiver".
      /// </summary>
      public IscApp() 
         : this(
            new KnxCyclicTimers(sendingBehaviorType => new Timers.Timer()),
            new LedManager(),
            new ReceivingQueue("KnxReceiver", true))
      {
      }

      /// <summary>
      /// Debug.Listeners is a process-wide collection, so every instance built through this
      /// constructor adds one more TestLogger. DLM, converter and factory stay unset until Init.
      /// </summary>
      public IscApp(KnxCyclicTimers cyclicTimer, ILedManager ledManager, IReceivingQueue receivingQueue)
      {
         Debug.Listeners.Add(new TestLogger());
         _timers = cyclicTimer;
         _ledManager = ledManager;
         _receivingQueue = receivingQueue;
      }

      /// <summary>
      /// Leaves the timers, LED manager, receiving queue and error handlers unset. Only code paths
      /// that do not touch them can run on such an instance. Communication is enabled at once,
      /// without Run.
      /// </summary>
      public IscApp(IDynamicLoadManagement dlm, KnxValueToCurrentValue converter = null, IChargePointFactory cpFactory = null)
      {
         _dlm = dlm;
         _dlmCurrentPowerConverter = converter;
         _chargePointFactory = cpFactory;
         _disabledCommunication = false;
      }

      /// <summary>
      /// Like the constructor above, but with a receiving queue, so OnValueReceived can enqueue.
      /// DLM, converter and factory may be left null.
      /// </summary>
      public IscApp(IReceivingQueue queue, IDynamicLoadManagement dlm = null, KnxValueToCurrentValue converter = null, IChargePointFactory cpFactory = null)
      {
         _receivingQueue = queue;
         _dlm = dlm;
         _dlmCurrentPowerConverter = converter;
         _chargePointFactory = cpFactory;
         _disabledCommunication = false;
      }

      public void Init(IIscAppConnector iscAppConn)
      {
         Logger.Debug("Call Init with default instances");
         // Five slot error handlers are stored at indexes 0..4 but constructed with numbers 1..5,
         // the same 1-based slot numbering the DLM uses elsewhere in this class.
         EChargeIIErrorHandlers errorHandlers = new EChargeIIErrorHandlers
         {
            Gateway = new ErrorHandlerGateway(),
            ChargePoints = new IErrorHandlerChargePoint[5]
         };
         for (uint i = 0; i < errorHandlers.ChargePoints.Length; i++)
         {
            errorHandlers.ChargePoints[i] = new ErrorHandlerChargePoint(i + 1);
         }
         // Passes production instances to the full overload. The charge point factory receives
         // IsCoActive so it can check which COs are bound, Modbus runs on the serial port from the
         // application settings, and the value sender writes through the connector's WriteValue.
         Init(iscAppConn,
              new ChargePointFactory(iscAppConn.IsCoActive,
                                     new ModbusCommunicationManager.ModbusCommunicationManager(
                                        EChargeIIApp.Properties.Settings.Default.SerialPortName)),
              new ChargePointValueProcessor(),
              errorHandlers,
              new KnxValueSender(iscAppConn.WriteValue),
              new DynamicLoadManagementFactory<SmartMeterManager, CurrentSumCalculator, OvercurrentProtectionManager, PeakConsumptionManager, ChargingCurrentDistributor, ChargePointControlLoop, ChargePointAllowedDeterminator, ChargePointErrorDelayor>());
      }

      public void Init(IIscAppConnector iscAppConn,
                       IChargePointFactory chargePointFactory,
                       IChargePointValueProcessor chargePointValueProcessor,
                       EChargeIIErrorHandlers errorHandlers,
                       IKnxValueSender knxValueSender,
                       IDynamicLoadManagementFactory dlmFactory)
      {
         // The co-dependent sender wraps the plain sender's SetValue, so values it lets through
         // take the same send path as all other values.
         Init(iscAppConn, chargePointFactory, chargePointValueProcessor, errorHandlers, knxValueSender, dlmFactory,
              new KnxValueSenderCoDependent(knxValueSender.SetValue));
      }

      /// <summary>
      /// Maps the configured current DPT code to the unit the charge point value processor is told
      /// to use for KNX currents. Any code outside the three cases throws
      /// ArgumentOutOfRangeException, which stops setup.
      /// </summary>
      private static CurrentUnit GetCurrentUnitForCurrentDptCode(byte etsCurrentDptCode)
      {
         switch (etsCurrentDptCode)
         {
         case ETSConfiguration.EtsConfiguration.CommonCurrentDptCode.Uint16:
            return CurrentUnit.MilliAmpere;
         case 0:
            return CurrentUnit.Ampere;
         case 2:
            return CurrentUnit.MilliAmpere;
         default:
            throw new ArgumentOutOfRangeException(nameof(etsCurrentDptCode), etsCurrentDptCode, null);
         }
      }

      /// <summary>
      /// Must run before status eventing is set up. The threshold arguments there call these
      /// converters while configuring values, and the event lambdas call them on every change.
      /// </summary>
      private void SetupKnxConverters()
      {
         _currentToKnxConverter = CurrentToKnxConverterFactory.Build(_etsConfiguration.EtsCommon.CurrentDptCode);
         _chargePointValueProcessor.ConfigureKnxCurrentUnit(GetCurrentUnitForCurrentDptCode(_etsConfiguration.EtsCommon.CurrentDptCode));
         _powerToKnxConverter = PowerToKnxConverterFactory.Build(_etsConfiguration.EtsCommon.PowerDptCode);
         _energyToKnxConverter = EnergyToKnxConverterFactory.Build(_etsConfiguration.EtsCommon.EnergyDptCode);
      }

      /// <summary>
      /// Each slot owns a block of 50 absolute CO ids, and the relative CO is added to the slot's
      /// block start. For example, zero-based index 2 with a relative CO value of 7 gives 2 * 50 +
      /// 7 = 107. Relative values of 50 or more would fall into the next slot's block.
      /// </summary>
      private static uint ChargePointRelCoToAbsCo(uint zeroBasedIndex, CoChargePoint relCo)
      {
         return zeroBasedIndex * 50u + (uint) relCo;
      }

      /// <summary>
      /// Writes straight to the connector so that gateway errors raised before the KNX value sender
      /// is configured still reach the bus. SetupErrorEventing detaches this handler once the
      /// sender takes over.
      /// </summary>
      private void EarlyLastErrorEventing(object sender, LastErrorEventArgs args)
      {
         _appConnector.WriteValue((uint)CoGateway.CoStatusGatewayLastErrorMessage, args.Value);
      }

      /// <summary>
      /// Same direct-write path as EarlyLastErrorEventing, for the error-active flag. It is also
      /// detached in SetupErrorEventing.
      /// </summary>
      private void EarlyActiveErrorEventing(object sender, ErrorCurrentlyActiveEventArgs args)
      {
         _appConnector.WriteValue((uint)CoGateway.CoStatusGatewayErrorActive, args.IsActive);
      }

      /// <summary>
      /// Expects Init to have completed: the error handlers, factory, timers and value
      /// initialization handler are used without null checks. Only the DLM is optional here.
      /// </summary>
      public void Run()
      {
         Logger.Info("Run starts.");

         // The gateway handler's initial state decides whether the app runs with any
         // functionality. Starting its eventing also releases the early error events wired in
         // SetupEarlyErrorEventing.
         var initState = _errorHandlers.Gateway.StartEventing();

         _disabledCommunication = initState == InitialState.Error;

         // Relies on the ChargePoints array holding at least five handlers, as the default Init
         // builds it, even when fewer slots are configured.
         for (uint slot = 0; slot < 5u; slot++)
         {
            _errorHandlers.ChargePoints[slot].StartEventing();
         }

         if (_disabledCommunication)
         {
            // On an initialization error, all five slot entries are overwritten with null and the
            // DLM is dropped. Later loops that filter out null entries then see no charge points,
            // and DLM calls made through ?. do nothing. Error and LED eventing keep running.
            for (uint relCpco = 0; relCpco < 5u; relCpco++)
            {
               _chargePointFactory.ChargePointEntryCollection[relCpco] = null;
            }

            _dlm = null;
            Logger.Fatal("Errors during initialization. App started without any functionality enabled.");
         }
         else
         {
            Logger.Info("Start KNX receiver");
            // Started with this instance as handler, so HandleRequest receives items from now on.
            // It is started before value initialization and before charge points connect.
            _receivingQueue.Start(this);

            _valueInitializationHandler.ExecuteInitialization();

            // Only slots that still hold an entry start connecting; empty slots are skipped.
            foreach (var chargePointEntry in _chargePointFactory.ChargePointEntryCollection.Where(
               chargePointEntry => chargePointEntry.Value != null))
            {
               chargePointEntry.Value.Value.ChargePoint.StartConnecting();
            }

            // The DLM starts last, after its charge points have begun connecting, and only if it
            // was created.
            _dlm?.Start();
         }

         Logger.Info("Start cyclic eventing");
         // Timers start in both branches, so cyclic error values keep being sent even when
         // functionality is disabled.
         _timers.Start();

         Logger.Info("Running.");
      }

      public void Exit()
      {
         Logger.Info("Exit called.");

         // Timers are reset first so that no cyclic send fires while the senders and converters
         // below are being cleared.
         _timers.ResetAllTimers();

         if (_receivingQueue != null)
         {
            // Waits at most five seconds for the queue to stop. If it does not, a warning is
            // logged and teardown continues regardless.
            if (!_receivingQueue.Stop(TimeSpan.FromSeconds(5)))
            {
               Logger.Warn("Receiver queue did not terminate");
            }
            _receivingQueue = null;
         }

         if (_dlm != null)
         {
            // The two handlers that feed the gateway error handler are detached before Dispose,
            // and the field is cleared so that charge point lambdas checking _dlm stop forwarding.
            _dlm.SmartMeterLifeStateChanged -= ForwardSmartMeterLifeStateToErrorHandler;
            _dlm.InvalidCurrentChanged -= ForwardInvalidCurrentToErrorHandler;
            _dlm.Dispose();
            _dlm = null;
         }

         // Charge point connections stop after the DLM is gone. Their DLM-forwarding lambdas now
         // see a null _dlm and return without doing anything.
         foreach (var chargePointEntry in _chargePointFactory.ChargePointEntryCollection.Where(
            chargePointEntry => chargePointEntry.Value != null))
         {
            chargePointEntry.Value.Value.ChargePoint.StopConnecting();
         }

         _dlmCurrentPowerConverter = null;
         _chargePointValueProcessor = null;
         // The factory is disposed only after its charge points have stopped connecting. After
         // this, Exit has nulled the references it holds.
         _chargePointFactory.Dispose();
         _chargePointFactory = null;
         _etsConfiguration = null;
         _appConnector = null;
         _knxValueSender = null;
         _knxValueSenderCoDependent = null;
         _valueInitializationHandler = null;

         Logger.Info("Good-bye!");
      }

      public object GetValue(uint coId, uint reqCounter)
      {
         throw new NotImplementedException();
      }

      /// <summary>
      /// Only classifies the incoming value, converts smart meter readings and enqueues; the real
      /// work happens later in HandleRequest. A NullReferenceException, for example from an unset
      /// converter or factory, is logged and swallowed. Any other exception is logged and rethrown
      /// to the connector.
      /// </summary>
      public void OnValueReceived(uint coId, object value, uint reqCounter)
      {
         if (_disabledCommunication)
         {
            return;
         }

         try
         {
            // The same id is checked against the gateway enum, then the DLM enum, then the charge
            // point lookup. The three id ranges must therefore not overlap, or the first match
            // wins.
            switch ((CoGateway) coId)
            {
            case CoGateway.CoControlDistributionSystemOperatorInterruption:
               Logger.Debug($"OnValueReceived for gateway co {coId} with value {value}. Queuing...");
               _receivingQueue.Add(reqCounter, coId, value);
               return;
            // These gateway COs are outputs of this app, so values received for them are dropped
            // without queuing.
            case CoGateway.CoStatusDistributionSystemOperatorInterruption:
            case CoGateway.CoStatusGatewayErrorActive:
            case CoGateway.CoStatusGatewayLastErrorMessage:
               Logger.Debug($"OnValueReceived ignore gateway co {coId} with value {value}.");
               return;
            }

            switch ((CoDynamicLoadManagement) coId)
            {
            case CoDynamicLoadManagement.CoControlCurrentPowerL1:
               Logger.Debug($"OnValueReceived for DLM co {coId} with value {value}. Queuing...");
               // The phase value is converted and stored under the lock, and the shared buffer
               // reference is queued. All three phases and the heartbeat are queued under the L1
               // id, which TryHandleAsDlmRequest handles the same way as the other meter ids.
               lock (_smartMeterReadingBuffer)
               {
                  _smartMeterReadingBuffer.CurrentL1 = _dlmCurrentPowerConverter.FromKnxValue(value);
                  _receivingQueue.Add(reqCounter, (uint)CoDynamicLoadManagement.CoControlCurrentPowerL1, _smartMeterReadingBuffer);
               }
               break;
            case CoDynamicLoadManagement.CoControlCurrentPowerL2:
               Logger.Debug($"OnValueReceived for DLM co {coId} with value {value}. Queuing...");
               lock (_smartMeterReadingBuffer)
               {
                  // Only L2 of the buffer is updated. Whatever L1 and L3 values are already in the
                  // current buffer travel along in the same queued reading.
                  _smartMeterReadingBuffer.CurrentL2 = _dlmCurrentPowerConverter.FromKnxValue(value);
                  _receivingQueue.Add(reqCounter, (uint)CoDynamicLoadManagement.CoControlCurrentPowerL1, _smartMeterReadingBuffer);
               }
               break;
            case CoDynamicLoadManagement.CoControlCurrentPowerL3:
               Logger.Debug($"OnValueReceived for DLM co {coId} with value {value}. Queuing...");
               lock (_smartMeterReadingBuffer)
               {
                  _smartMeterReadingBuffer.CurrentL3 = _dlmCurrentPowerConverter.FromKnxValue(value);
                  _receivingQueue.Add(reqCounter, (uint)CoDynamicLoadManagement.CoControlCurrentPowerL1, _smartMeterReadingBuffer);
               }
               break;
            case CoDynamicLoadManagement.CoControlActivePeakConsumptionDevice:
               // Only true is queued, and false is discarded here. The queue side signals peak
               // consumer activity without looking at the value. A value that is not a bool throws
               // InvalidCastException, which is logged and rethrown.
               if ((bool) value) 
               {
                  Logger.Debug($"OnValueReceived for DLM co {coId} with value {value}. Queuing...");
                  _receivingQueue.Add(reqCounter, coId, value);
               }
               break;
            case CoDynamicLoadManagement.CoControlSmartMeterMonitoring:
               Logger.Debug($"OnValueReceived for DLM co {coId} with value {value}. Queuing...");
               // The heartbeat queues the buffer unchanged, so the DLM sees a fresh reading even
               // when no current value arrived.
               lock (_smartMeterReadingBuffer)
               {
                  // this is the heartbeat signal for the smart meter - no modification needed
                  _receivingQueue.Add(reqCounter, (uint)CoDynamicLoadManagement.CoControlCurrentPowerL1, _smartMeterReadingBuffer);
               }
               break;
            default:
               // Any other id is treated as a charge point CO. It is queued only when the factory
               // resolves it to a charge point; otherwise an error is logged and the value is
               // lost.
               Tuple<IGridInterruptableChargePoint, uint, CoChargePoint> chargePointEntry = 
                  _chargePointFactory.GetChargePointForCo(coId);
               if (chargePointEntry?.Item1 != null)
               {
                  Logger.Debug($"OnValueReceived for co {coId} ({chargePointEntry.Item3:G}) with value {value}. Queuing...");
                  _receivingQueue.Add(reqCounter, coId, value);
               }
               else
               {
                  Logger.Error($"No charge point found for {coId}.");
               }
               break;
            }
         }
         catch (NullReferenceException ex)
         {
            Logger.Error($"Set value failed for co {coId} with value {value}: {ex.Message}");
         }
         catch (Exception ex)
         {
            Logger.Error($"Set value failed for co {coId} with value {value}", ex);
            throw;
         }
      }

      /// <summary>
      /// Wired before the value sender exists. Error flags go directly to the connector, and LED
      /// codes chain from the gateway handler to the LED manager and on to the connector's run LED.
      /// </summary>
      private void SetupEarlyErrorEventing()
      {
         _errorHandlers.Gateway.ErrorCurrentlyActiveChanged += EarlyActiveErrorEventing;
         _errorHandlers.Gateway.LastErrorChanged += EarlyLastErrorEventing;
         _errorHandlers.Gateway.LedCodeChanged += (_, args) =>
                                                     {
                                                        _ledManager.LedCodeChangedGateway(args.Code);
                                                     };
         _ledManager.LedCodeChanged += (_, args) =>
                                          {
                                             _appConnector.SetRunLedCode(args.Code);
                                          };
      }

      private void SetupErrorEventing()
      {
         // If the error sending behaviour is configured as cyclic, send-on-change is turned off
         // and error values go out only on the fault timer. Otherwise they are sent as soon as
         // they change.
         SendOnValueChanged sendOnChangeError = _etsConfiguration.EtsCommon.SendingBehaviors.Type[ETSConfiguration.SendingBehaviorType.Error].SendingType == ETSConfiguration.EtsConfiguration.CoSendingType.Cyclic
                                                                 ? SendOnValueChanged.Disabled
                                                                 : SendOnValueChanged.Enabled;

         _knxValueSender?.SetupValue((uint) CoGateway.CoStatusGatewayErrorActive, new BoolValue(null, new ValueSettings(sendOnChangeError, _timers.FaultTimer)));
         // The sender-based handler is attached before the early direct-write handler is removed,
         // so no gateway error change falls between the two paths.
         _errorHandlers.Gateway.ErrorCurrentlyActiveChanged += 
            (_, args) => _knxValueSender?.SetValue((uint)CoGateway.CoStatusGatewayErrorActive, args.IsActive);
         _errorHandlers.Gateway.ErrorCurrentlyActiveChanged -= EarlyActiveErrorEventing;

         _knxValueSender?.SetupValue((uint) CoGateway.CoStatusGatewayLastErrorMessage, new StringValue(null, new ValueSettings(sendOnChangeError, _timers.FaultTimer)));
         // The last error is converted to its string form for the StringValue set up just above,
         // unlike the early handler, which writes args.Value as it is.
         _errorHandlers.Gateway.LastErrorChanged += 
            (_, args) => _knxValueSender?.SetValue((uint)CoGateway.CoStatusGatewayLastErrorMessage, args.Value.ToString());
         _errorHandlers.Gateway.LastErrorChanged -= EarlyLastErrorEventing;

         // Loops over the configured slot count, which must not exceed the length of the
         // ChargePoints array (five in the default Init).
         for (uint index = 0; index < _etsConfiguration.EtsCommon.CountOfChargePoints; index++)
         {
            // absCo is declared inside the loop body, so each lambda captures its own slot's id.
            // For example, index 1 uses the block starting at 50, giving 50 plus the relative CO.
            uint absCo = ChargePointRelCoToAbsCo(index, CoChargePoint.CoStatusErrorActive);
            _errorHandlers.ChargePoints[index].ErrorCurrentlyActiveChanged +=
               (_, args) => _knxValueSender?.SetValue(absCo, args.IsActive);
            _knxValueSender?.SetupValue(absCo, new BoolValue(null, new ValueSettings(sendOnChangeError, _timers.FaultTimer)));
            _errorHandlers.ChargePoints[index].ErrorCurrentlyActiveChanged -= EarlyActiveErrorEventing;

            uint lastErrorAbsCo = ChargePointRelCoToAbsCo(index, CoChargePoint.CoStatusLastErrorMessage);
            _errorHandlers.ChargePoints[index].LastErrorChanged +=
               (_, args) => _knxValueSender?.SetValue(lastErrorAbsCo, args.Value.ToString());
            _knxValueSender?.SetupValue(lastErrorAbsCo, new StringValue(null, new ValueSettings(sendOnChangeError, _timers.FaultTimer)));
            _errorHandlers.ChargePoints[index].LastErrorChanged -= EarlyLastErrorEventing;

            // slot is 1-based and is captured per iteration, so each handler reports LED codes for
            // its own slot.
            uint slot = index + 1;
            _errorHandlers.ChargePoints[index].LedCodeChanged +=
               (_, args) => _ledManager.LedCodeChangedChargePoint(slot, args.Code);
         }

         // Invalid current errors raised on the gateway handler carry a 1-based slot and are
         // mirrored to that slot's handler. For example, Slot 3 sets or clears the error on
         // ChargePoints[2].
         _errorHandlers.Gateway.DlmInvalidCurrentChanged += (_, args) =>
         {
            var slotId = args.Slot - 1;
            if (args.IsInvalidCurrentErrorActive)
            {
               _errorHandlers.ChargePoints[slotId].SetDlmInvalidCurrentError();
            }
            else
            {
               _errorHandlers.ChargePoints[slotId].UnsetDlmInvalidCurrentError();
            }
         };

         // Makes the fault timer auto-reset so that error COs configured as cyclic keep being
         // resent.
         EnableCyclicTimer(_timers.FaultTimer);
      }

      /// <summary>
      /// The order is required. CO checks throw before anything is built, the input converter is
      /// needed by OnValueReceived, and event forwarding needs _dlm to exist. Any exception from
      /// these steps reaches the caller.
      /// </summary>
      private void SetupDlm(ref IDynamicLoadManagementFactory dlmFactory)
      {
         CheckRequiredDlmCOsActive();
         Logger.Info("Required COs connected");

         SetupDlmInputConverter();

         CreateDlmInstance(ref dlmFactory);

         SetupDlmEventForwarding();

         SetupChargePointEventsToDlm();
      }

      private void SetupChargePointEventsToDlm()
      {
         // Slots whose subscriptions fail are collected, so a single exception at the end names
         // every incompatible slot instead of only the first.
         List<uint> incompatibleChargingPoints = new List<uint>();
         foreach (var chargePointEntry in _chargePointFactory.ChargePointEntryCollection
                                                             .Where(chargePointEntry => chargePointEntry.Value != null))
         {
            // Dictionary keys are 0-based indexes, and the DLM works with 1-based slots; key 0
            // becomes slot 1.
            uint slot = chargePointEntry.Key + 1;
            try
            {
               chargePointEntry.Value.Value.ChargePoint.ChargingCurrentSetpointChanged += delegate(object sender, ChargingCurrentEventArgs args) {
                   // Checked at event time, not at subscription time, because Run and Exit can set
                   // _dlm to null while these subscriptions stay attached.
                   if (_dlm != null)
                   {
                       _dlm.ChargingCurrentSetpointReadingChanged(slot, args.Value);
                   }
               };
               chargePointEntry.Value.Value.ChargePoint.ChargingCurrentHighestPhaseValueChanged += delegate(object sender, ChargingCurrentEventArgs args) {
                   if (_dlm != null)
                   {
                       _dlm.ChargingCurrentReadingChanged(slot, args.Value);
                   }
               };
               chargePointEntry.Value.Value.ChargePoint.InterruptionStateChanged += delegate(object sender, InterruptionStateEventArgs args) {
                   if (_dlm != null)
                   {
                       _dlm.InterruptionReadingChanged(slot, args.Value);
                   }
               };
               chargePointEntry.Value.Value.ChargePoint.StatusChanged += delegate(object sender, StatusEventArgs args) {
                   if (_dlm != null)
                   {
                       _dlm.ChargePointStateReadingChanged(slot, args.Value);
                   }
               };
               chargePointEntry.Value.Value.ChargePoint.ChargingCompletedStateChanged += delegate(object sender, ChargingCompletedStateEventArgs args) {
                   if (_dlm != null)
                   {
                       _dlm.ChargingCompletedStateChanged(slot, args.Value);
                   }
               };
               // The slot's error handler state is reported to the DLM as a binary error state, so
               // the DLM can take erroneous charge points into account.
               _errorHandlers.ChargePoints[chargePointEntry.Key].ErrorCurrentlyActiveChanged += delegate(object sender, ErrorCurrentlyActiveEventArgs args) {
                   if (_dlm != null)
                   {
                       _dlm.ErrorStateChanged(slot, args.IsActive ? InternalChargePointErrorState.Error : InternalChargePointErrorState.NoError);
                   }
               };
            }
            catch (Exception ex)
            {
               // A failed subscription is logged as fatal but does not stop the loop.
               // Subscriptions made earlier for the same slot remain attached.
               Logger.Fatal($"Failed to connect to required events slot: {slot}, Exception: {ex.Message}");
               incompatibleChargingPoints.Add(slot);
            }
         }

         if (incompatibleChargingPoints.Count != 0)
         {
            // Thrown after all slots have been tried, with the list of 1-based slot numbers that
            // failed.
            throw new ChargePointConfigException("Incompatible charge point for DLM slots", incompatibleChargingPoints);
         }
      }

      /// <summary>
      /// Any overcurrent state other than Active clears the gateway overcurrent error.
      /// </summary>
      private void ForwardOvercurrentStateToErrorHandler(object sender, OvercurrentEventArgs args)
      {
         if (args.Value == OvercurrentState.Active)
         {
            _errorHandlers.Gateway.SetOvercurrent();
         }
         else
         {
            _errorHandlers.Gateway.UnsetOvercurrent();
         }
      }

      /// <summary>
      /// A dead smart meter sets the gateway timeout error, and any other life state clears it.
      /// </summary>
      private void ForwardSmartMeterLifeStateToErrorHandler(object sender, SmartMeterLifeStateEventArgs args)
      {
         if (args.IsDead())
         {
            _errorHandlers.Gateway.SetDlmSmartMeterTimeout();
         }
         else
         {
            _errorHandlers.Gateway.UnsetDlmSmartMeterTimeout();
         }
      }

      /// <summary>
      /// The DLM passes the 1-based slot number as sender, and Convert.ToUInt32 turns it into the
      /// slot. Failures are logged and never propagate back into the DLM's event raise; a null
      /// sender gets its own fatal message.
      /// </summary>
      private void ForwardInvalidCurrentToErrorHandler(object sender, InvalidCurrentEventArgs args)
      {
         try
         {
            uint slot = Convert.ToUInt32(sender);
            if (args.IsInvalid())
            {
               _errorHandlers.Gateway.SetDlmInvalidCurrent(slot);
            }
            else
            {
               _errorHandlers.Gateway.UnsetDlmInvalidCurrent(slot);
            }
         }
         catch (Exception exception)
         {
            if (sender == null)
            {
               Logger.Fatal("Failed to determine slot. Slot is <null>");
            }
            else
            {
               Logger.Error($"Failed to forward invalid current to error handler slot: {sender}, Exception: {exception.Message}");
            }
         }
      }

      /// <summary>
      /// The DLM raises this with the 1-based slot number as sender. The change is applied to the
      /// matching charge point, and any failure is logged rather than thrown.
      /// </summary>
      private void ForwardChargingInterruptionStateChangedToChargePoint(object sender,
                                                                        ChargingInterruptionStateEventArgs args)
      {
         try
         {
            uint slot = Convert.ToUInt32(sender);
            // Converts the 1-based slot to the 0-based dictionary key; slot 1 becomes key 0.
            uint abstractSlotIndex = slot - 1;
            // An entry cleared by Run (set to null) is reported as fatal instead of being
            // dereferenced.
            if (_chargePointFactory.ChargePointEntryCollection[abstractSlotIndex] == null)
            {
               Logger.Fatal($"Event for slot {slot} received, but no ChargePoint instance!");
            }
            else
            {
               _chargePointFactory.ChargePointEntryCollection[abstractSlotIndex].Value.ChargePoint.SwitchInterruptionState(args.Value);
            }
         }
         catch (Exception exception)
         {
            if (sender == null)
            {
               Logger.Fatal("Failed to determine slot. Slot is <null>");
            }
            else
            {
               Logger.Error($"Failed to forward interruption to charge point slot: {sender}, Exception: {exception.Message}");
            }
         }
      }

      /// <summary>
      /// Same slot conversion and null-entry handling as the interruption forwarder, but applies
      /// the DLM's charging current setpoint to the charge point.
      /// </summary>
      private void ForwardChargingCurrentSetpointChangedToChargePoint(object sender,
                                                                      ChargingCurrentEventArgs args)
      {
         try
         {
            uint slot = Convert.ToUInt32(sender);
            uint abstractSlotIndex = slot - 1;
            if (_chargePointFactory.ChargePointEntryCollection[abstractSlotIndex] == null)
            {
               Logger.Fatal($"Event for slot {slot} received, but no ChargePoint instance!");
            }
            else
            {
               _chargePointFactory.ChargePointEntryCollection[abstractSlotIndex].Value.ChargePoint.SetChargingCurrentSetpoint(args.Value);
            }
         }
         catch (Exception exception)
         {
            if (sender == null)
            {
               Logger.Fatal("Failed to determine slot. Slot is <null>");
            }
            else
            {
               Logger.Error($"Failed to forward charging current setpoint ot charge point slot: {sender}, Exception: {exception.Message}");
            }
         }
      }

      /// <summary>
      /// Every missing association is logged before a single exception is thrown, so one start
      /// reports all of them. L1 is always required, L2 and L3 only for a three-phase connection,
      /// and the monitoring object only when it is enabled in ETS.
      /// </summary>
      private void CheckRequiredDlmCOsActive()
      {
         var onError = false;
         if (_etsConfiguration.EtsDlm.ConnectionPhase == ETSConfiguration.EtsConfiguration.DlmConnectionPhase.Dlm3Phase)
         {
            if (!_appConnector.IsCoActive((uint)CoDynamicLoadManagement.CoControlCurrentPowerL3))
            {
               Logger.Fatal($"{CoDynamicLoadManagement.CoControlCurrentPowerL3} must be associated with a group address");
               onError = true;
            }

            if (!_appConnector.IsCoActive((uint)CoDynamicLoadManagement.CoControlCurrentPowerL2))
            {
               Logger.Fatal($"{CoDynamicLoadManagement.CoControlCurrentPowerL2} must be associated with a group address");
               onError = true;
            }
         }

         if (!_appConnector.IsCoActive((uint)CoDynamicLoadManagement.CoControlCurrentPowerL1))
         {
            Logger.Fatal($"{CoDynamicLoadManagement.CoControlCurrentPowerL1} must be associated with a group address");
            onError = true;
         }

         if (_etsConfiguration.EtsDlm.MeterMonitorObject)
         {
            if (!_appConnector.IsCoActive((uint)CoDynamicLoadManagement.CoControlSmartMeterMonitoring))
            {
               Logger.Fatal($"{CoDynamicLoadManagement.CoControlSmartMeterMonitoring} must be associated with a group address");
               onError = true;
            }
         }

         if (onError)
         {
            throw new DynamicLoadManagementMissingCOsException("Missing DLM CO associations");
         }
      }

      private void SetupDlmInputConverter()
      {
         // The converter depends on both the meter type and its DPT code. Its output is the
         // current stored in the smart meter reading buffer.
         _dlmCurrentPowerConverter = CurrentPowerConverterFactory.Build(
            _etsConfiguration.EtsDlm.MeterType, _etsConfiguration.EtsDlm.MeterTypeDptCode);
      }

      private void CreateDlmInstance(ref IDynamicLoadManagementFactory dlmFactory)
      {
         // Only Dlm1Phase selects a single phase; any other connection phase value builds a
         // three-phase DLM.
         SmartMeterPhases phases = _etsConfiguration.EtsDlm.ConnectionPhase ==
                                   ETSConfiguration.EtsConfiguration.DlmConnectionPhase.Dlm1Phase
                                      ? SmartMeterPhases.One
                                      : SmartMeterPhases.Three;

         // The load reserve is a percentage of the main fuse. For example, a fuse of 35 with a
         // LoadReserve of 10 gives 35 * 10 / 100.0 = 3.5.
         var loadReserveCurrent = new CurrentValue(
            Convert.ToDouble(_etsConfiguration.EtsDlm.Nh1Fuse) * _etsConfiguration.EtsDlm.LoadReserve / 100.0);

         var prioritizedChargePoint = _etsConfiguration.EtsDlm.PrioritizedChargePoint;
         bool prioritizedChargePointFound = false;

         // A prioritized charge point of 0 means none is configured. It is then treated as found,
         // so the check below cannot fail.
         if (prioritizedChargePoint != 0)
         {
            dlmFactory.WithPrioritizedChargePoint(prioritizedChargePoint);
         }
         else
         {
             prioritizedChargePointFound = true;
         }

         // Each slot that has a charge point registers its current limits under its 1-based slot
         // number. The same loop checks whether the prioritized slot is one of them.
         foreach (var chargePointEintry in _chargePointFactory.ChargePointEntryCollection)
         {
            if (chargePointEintry.Value?.ChargePoint != null)
            {
               uint slot = chargePointEintry.Key + 1;
               dlmFactory.WithChargingCurrentLimits(slot, chargePointEintry.Value.Value.ChargePoint.LoadCurrentLimits);

               if (prioritizedChargePoint == slot)
               {
                  prioritizedChargePointFound = true;
               }
            }
         }

         if (!prioritizedChargePointFound)
         {
            // For example, a prioritized slot 4 while only slots 1 to 3 hold charge points throws
            // here, naming slot 4.
            throw new ChargePointConfigException("Prioritized charge point not active", new List<uint> {prioritizedChargePoint});
         }

         // The heartbeat interval from ETS is taken in seconds and becomes the DLM's monitoring
         // timeout. The factory has already collected the prioritized slot and the limits above.
         _dlm = dlmFactory.WithLoadReserve(loadReserveCurrent)
                                   .WithFuse(new CurrentValue(Convert.ToDouble(_etsConfiguration.EtsDlm.Nh1Fuse)))
                                   .WithNumPhases(phases)
                                   .WithMonitoringTimeout(TimeSpan.FromSeconds(_etsConfiguration.EtsDlm.MeterHeartbeatInterval))
                                   .Build();
      }

      private void SetupDlmEventForwarding()
      {
         // Forwards the life state of the smart meter to the error handler for gateway on or off
         _dlm.SmartMeterLifeStateChanged += ForwardSmartMeterLifeStateToErrorHandler;

         // The DLM's outputs go to two kinds of target: error states go to the gateway error
         // handler, and setpoint and interruption changes go back to the matching charge points.
         _dlm.InvalidCurrentChanged += ForwardInvalidCurrentToErrorHandler;
         _dlm.ChargingCurrentSetpointChanged += ForwardChargingCurrentSetpointChangedToChargePoint;
         _dlm.ChargingInterruptionStateChanged += ForwardChargingInterruptionStateChangedToChargePoint;
         _dlm.OvercurrentStateChanged += ForwardOvercurrentStateToErrorHandler;
      }

      private void SetupStatusEventing()
      {
         // Computed from the Error behaviour and passed on as the error send mode for each slot's
         // error message COs.
         SendOnValueChanged setupCyclicSending = _etsConfiguration.EtsCommon.SendingBehaviors.Type[ETSConfiguration.SendingBehaviorType.Error].SendingType == ETSConfiguration.EtsConfiguration.CoSendingType.Cyclic
                                                                  ? SendOnValueChanged.Disabled
                                                                  : SendOnValueChanged.Enabled;

         SendOnValueChanged sendOnChangeCurrentEnergyPower = _etsConfiguration.EtsCommon.SendingBehaviors.Type[ETSConfiguration.SendingBehaviorType.CurrentPowerEnergy].SendingType == ETSConfiguration.EtsConfiguration.CoSendingType.Cyclic
                                                                              ? SendOnValueChanged.Disabled
                                                                              : SendOnValueChanged.Enabled;

         SendOnValueChanged sendOnChangeTemperature = _etsConfiguration.EtsCommon.SendingBehaviors.Type[ETSConfiguration.SendingBehaviorType.Temperature].SendingType == ETSConfiguration.EtsConfiguration.CoSendingType.Cyclic
                                                                       ? SendOnValueChanged.Disabled
                                                                       : SendOnValueChanged.Enabled;

         Logger.Info("Setup status events");

         SetupGatewayStatusEventing();
         Logger.Info("   General events done");

         // All five slots are visited. SetupChargePointSlotStatusEventing returns at once for
         // empty slots.
         for (uint slot = 1; slot <= 5u; slot++)
         {
            SetupChargePointSlotStatusEventing(slot - 1, sendOnChangeCurrentEnergyPower, sendOnChangeTemperature, setupCyclicSending);
            Logger.Info($"   Charge point slot {slot} events done");
         }
      }

      private void SetupGatewayStatusEventing()
      {
         // Every member of CoGateway must have a case here. A new member falls into the default
         // branch and makes setup throw.
         foreach (CoGateway gatewayCoId in Enum.GetValues(typeof(CoGateway)))
         {
            switch (gatewayCoId)
            {
            case CoGateway.CoStatusDistributionSystemOperatorInterruption:
               // Configured only when the CO is bound on the bus. It starts as false and is sent
               // on every change.
               if (!_appConnector.IsCoActive((uint)gatewayCoId))
               {
                  continue;
               }
               // set the initial state
               _knxValueSender?.SetupValue((uint)gatewayCoId,
                                           new BoolValue(false, new ValueSettings(SendOnValueChanged.Enabled)),
                                           new ValueLogSettings(ValueLogType.ChangedOnly, $"{gatewayCoId:G}"));
               // we do not need to hook up for status changes to CoControlDistributionSystemOperatorInterruption as we
               // already do that for charge point and dlm events
               break;

            case CoGateway.CoControlDistributionSystemOperatorInterruption:
               // nothing for now
               break;

            // These gateway COs are configured in SetupErrorEventing with the error send mode
            // instead.
            case CoGateway.CoStatusGatewayErrorActive: // bool @ 8
            case CoGateway.CoStatusGatewayLastErrorMessage: // string @ 9
               // we need to handle them explicitly due to the different data types
               break;

            default:
               throw new ArgumentOutOfRangeException();
            }
         }
      }
      /// <summary>
      /// For each CO the slot reports as active, this subscribes to the charge point event behind
      /// it and sets up the matching KNX value type in the sender. The relative CO decides the
      /// case. Cyclic COs also enable their timer.
      /// </summary>
      private void SetupChargePointSlotStatusEventing(uint index, SendOnValueChanged sendOnChangeCurrentEnergyPower, SendOnValueChanged sendOnChangeTemperature, SendOnValueChanged sendOnChangeError)
      {
         // Slots that are empty, or were cleared by Run, are skipped.
         if (_chargePointFactory.ChargePointEntryCollection[index] == null)
         {
            return;
         }

         foreach (var absCo in _chargePointFactory.ChargePointEntryCollection[index].Value.ActiveCommunicationObjectList)
         {
            // The absolute id is resolved back to the charge point tuple: Item2 is the 0-based
            // index and Item3 the relative CO.
            var chargePointEntry = _chargePointFactory.GetChargePointForCo(absCo);
            var co = chargePointEntry.Item3;

            try
            {
               switch (co)
               {

               case CoChargePoint.CoStatusChargePointState:
                  {
                     _chargePointFactory.ChargePointEntryCollection[index].Value.ChargePoint.StatusChanged +=
                        (_, args) =>
                           _knxValueSender?.SetValue(absCo, Convert.ToByte(args.Value));
                     _knxValueSender?.SetupValue(absCo, new ByteValue(null, new ValueSettings(SendOnValueChanged.Enabled)), new ValueLogSettings(ValueLogType.ChangedOnly, $"{co:G}"));
                  }
                  break;
               case CoChargePoint.CoStatusElectricVehicleConnected:
                  {
                     _chargePointFactory.ChargePointEntryCollection[index].Value.ChargePoint.CarConnectionChanged +=
                        (_, args) =>
                           _knxValueSender?.SetValue(absCo, args.Value == CarConnection.Connected);
                     _knxValueSender?.SetupValue(absCo, new BoolValue(null, new ValueSettings(SendOnValueChanged.Enabled)), new ValueLogSettings(ValueLogType.ChangedOnly, $"{co:G}"));
                  }
                  break;
               case CoChargePoint.CoStatusElectricVehicleCharging:
                  {
                     _chargePointFactory.ChargePointEntryCollection[index].Value.ChargePoint.ChargingStateChanged +=
                        (_, args) =>
                           _knxValueSender?.SetValue(absCo, args.Value != 0); //Charging
                     _knxValueSender?.SetupValue(absCo, new BoolValue(null, new ValueSettings(SendOnValueChanged.Enabled)), new ValueLogSettings(ValueLogType.ChangedOnly, $"{co:G}"));
                  }
                  break;
               case CoChargePoint.CoStatusChargingCompleted:
                  {
                     _chargePointFactory.ChargePointEntryCollection[index].Value.ChargePoint.ChargingCompletedStateChanged +=
                        (_, args) =>
                           _knxValueSender?.SetValue(absCo, args.Value == ChargingCompletedState.ChargingActive);
                               //value send is inverted to bool
                     _knxValueSender?.SetupValue(absCo, new BoolValue(null, new ValueSettings(SendOnValueChanged.Enabled)), new ValueLogSettings(ValueLogType.ChangedOnly, $"{co:G}"));
                  }
                  break;
               case CoChargePoint.CoStatusChargingInterruption:
                  {
                     // An interruption state value of 0 is sent as true, and any other value as
                     // false.
                     _chargePointFactory.ChargePointEntryCollection[index].Value.ChargePoint.InterruptionStateChanged += (_, args) => _knxValueSender?.SetValue(absCo, args.Value == 0); //value send is inverted to bool
                     _knxValueSender?.SetupValue(absCo, new BoolValue(null, new ValueSettings(SendOnValueChanged.Enabled)), new ValueLogSettings(ValueLogType.ChangedOnly, $"{co:G}"));
                  }
                  break;

               case CoChargePoint.CoStatusTemperatureAlert:
                  {
                      // The alert depends on the same slot's internal temperature CO, built from
                      // Item2 with ChargePointRelCoToAbsCo. The filter is given the ChangedKnx and
                      // Undefined set states.
                      var hyperThermal = new KnxValueSetCoFilter(ChargePointRelCoToAbsCo(chargePointEntry.Item2, CoChargePoint.CoStatusInternalTemperature), new List<ValueSetState> { ValueSetState.ChangedKnx, ValueSetState.Undefined });
                      _knxValueSenderCoDependent.SetupDependencies(absCo, hyperThermal);

                     _chargePointFactory.ChargePointEntryCollection[index].Value.ChargePoint.TemperatureWarningChanged +=
                        (_, args) =>
                           _knxValueSenderCoDependent?.SetValue(absCo, args.Value == TemperatureWarning.On);
                     _knxValueSender?.SetupValue(absCo, new BoolValue(null, new ValueSettings(SendOnValueChanged.Enabled)), new ValueLogSettings(ValueLogType.ChangedOnly, $"{co:G}"), NotifyDependentCaller.Enabled);
                  }
                  break;

               case CoChargePoint.CoStatusChargeCurrentSetpoint:
                  {
                     _chargePointFactory.ChargePointEntryCollection[index].Value.ChargePoint.ChargingCurrentSetpointChanged +=
                        (_, args) =>
                           _knxValueSender?.SetValue(absCo, _currentToKnxConverter.ToKnxValue(args.Value));
                     // The KNX value type follows the current DPT code: the Uint16 code uses
                     // UShortValue, and every other code uses DoubleValue.
                     if (_etsConfiguration.EtsCommon.CurrentDptCode ==
                         ETSConfiguration.EtsConfiguration.CommonCurrentDptCode.Uint16)
                     {
                        _knxValueSender?.SetupValue(absCo, new UShortValue(null, new ValueSettings(SendOnValueChanged.Enabled)), new ValueLogSettings(ValueLogType.ChangedOnly, $"{co:G}"));
                     }
                     else
                     {
                        _knxValueSender?.SetupValue(absCo, new DoubleValue(null, new ValueSettings(SendOnValueChanged.Enabled)), new ValueLogSettings(ValueLogType.ChangedOnly, $"{co:G}"));
                     }
                  }
                  break;

               case CoChargePoint.CoStatusChargeStartTime:
                  {
                     _chargePointFactory.ChargePointEntryCollection[index].Value.ChargePoint.TimeStampStartChargingChanged +=
                        (_, args) =>
                           _knxValueSender?.SetValue(absCo, TimeStampToKnxTimeOfDay(args.Value));
                     _knxValueSender?.SetupValue(absCo, new DptTimeOfDayValue(null, new ValueSettings(SendOnValueChanged.Enabled)), new ValueLogSettings(ValueLogType.ChangedOnly, $"{co:G}"));
                  }
                  break;

               case CoChargePoint.CoStatusChargeEndTime:
                  {
                     _chargePointFactory.ChargePointEntryCollection[index].Value.ChargePoint.TimeStampEndChargingChanged +=
                        (_, args) =>
                           _knxValueSender?.SetValue(absCo, TimeStampToKnxTimeOfDay(args.Value));
                     _knxValueSender?.SetupValue(absCo, new DptTimeOfDayValue(null, new ValueSettings(SendOnValueChanged.Enabled)), new ValueLogSettings(ValueLogType.ChangedOnly, $"{co:G}"));
                  }
                  break;

               case CoChargePoint.CoStatusChargeDuration:
                  {
                     _chargePointFactory.ChargePointEntryCollection[index].Value.ChargePoint.LastChargingDurationChanged +=
                        (_, args) =>
                           _knxValueSender?.SetValue(absCo, Convert.ToUInt32(args.Value.TotalSeconds));
                     _knxValueSender?.SetupValue(absCo, new Uint32Value(null, new ValueSettings(SendOnValueChanged.Enabled)), new ValueLogSettings(ValueLogType.ChangedOnly, $"{co:G}"));
                  }
                  break;

               case CoChargePoint.CoStatusElectricVehicleId:
                  {
                     _chargePointFactory.ChargePointEntryCollection[index].Value.ChargePoint.CarIDChanged +=
                        (_, args) =>
                           _knxValueSender?.SetValue(absCo, args.Value);
                     _knxValueSender?.SetupValue(absCo, new StringValue(null, new ValueSettings(SendOnValueChanged.Enabled)), new ValueLogSettings(ValueLogType.ChangedOnly, $"{co:G}"));
                  }
                  break;

               case CoChargePoint.CoStatusChargePointSerialNumber:
                  {
                     _chargePointFactory.ChargePointEntryCollection[index].Value.ChargePoint.SerialNumberChanged +=
                        (_, args) =>
                           _knxValueSender?.SetValue(absCo, args.Value);
                     _knxValueSender?.SetupValue(absCo, new StringValue(null, new ValueSettings(SendOnValueChanged.Enabled)), new ValueLogSettings(ValueLogType.ChangedOnly, $"{co:G}"));
                  }
                  break;

               case CoChargePoint.CoStatusChargePointFirmwareVersion:
                  {
                     _chargePointFactory.ChargePointEntryCollection[index].Value.ChargePoint.FirmwareVersionChanged +=
                        (_, args) =>
                           _knxValueSender?.SetValue(absCo, args.Value.Value);
                     _knxValueSender?.SetupValue(absCo, new StringValue(null, new ValueSettings(SendOnValueChanged.Enabled)), new ValueLogSettings(ValueLogType.ChangedOnly, $"{co:G}"));
                  }
                  break;

               case CoChargePoint.CoStatusRFIDTag:
                  {
                     _chargePointFactory.ChargePointEntryCollection[index].Value.ChargePoint.RFIDTagChanged +=
                        (_, args) =>
                           _knxValueSender?.SetValue(absCo, args.Value);
                     _knxValueSender?.SetupValue(absCo, new StringValue(null, new ValueSettings(SendOnValueChanged.Enabled)), new ValueLogSettings(ValueLogType.ChangedOnly, $"{co:G}"));
                  }
                  break;

               case CoChargePoint.CoStatusChargeCurrentSum:
                  {
                     _chargePointFactory.ChargePointEntryCollection[index].Value.ChargePoint.ChargingCurrentSumChanged +=
                        (_, args) =>
                           _knxValueSender?.SetValue(absCo, _currentToKnxConverter.ToKnxValue(args.Value));
                     if (_etsConfiguration.EtsCommon.CurrentDptCode ==
                         ETSConfiguration.EtsConfiguration.CommonCurrentDptCode.Uint16)
                     {
                        // Current, power and energy values share the current/power timer and send
                        // mode. The threshold is given in milliamperes and converted to the
                        // configured KNX unit so it can be compared with converted values.
                        _knxValueSender?.SetupValue(absCo, new UShortValue(null, new ValueSettings(sendOnChangeCurrentEnergyPower, _timers.CurrentPowerTimer), (ushort)_currentToKnxConverter.ToKnxValue(new CurrentValue(_etsConfiguration.EtsCommon.Thresholds.CurrentMilliAmpere, CurrentUnit.MilliAmpere))));
                     }
                     else
                     {
                        _knxValueSender?.SetupValue(absCo, new DoubleValue(null, new ValueSettings(sendOnChangeCurrentEnergyPower, _timers.CurrentPowerTimer), (double)_currentToKnxConverter.ToKnxValue(new CurrentValue(_etsConfiguration.EtsCommon.Thresholds.CurrentMilliAmpere, CurrentUnit.MilliAmpere))));
                     }
                     // Each cyclic current, power or energy CO enables the shared timer again;
                     // setting auto-reset more than once has the same effect as setting it once.
                     EnableCyclicTimer(_timers.CurrentPowerTimer);
                  }
                  break;
               case CoChargePoint.CoStatusChargeCurrentL1:
                  {
                     _chargePointFactory.ChargePointEntryCollection[index].Value.ChargePoint.ChargingCurrentL1Changed +=
                        (_, args) =>
                           _knxValueSender?.SetValue(absCo, _currentToKnxConverter.ToKnxValue(args.Value));
                     if (_etsConfiguration.EtsCommon.CurrentDptCode ==
                         ETSConfiguration.EtsConfiguration.CommonCurrentDptCode.Uint16)
                     {
                        _knxValueSender?.SetupValue(absCo, new UShortValue(null, new ValueSettings(sendOnChangeCurrentEnergyPower, _timers.CurrentPowerTimer), (ushort)_currentToKnxConverter.ToKnxValue(new CurrentValue(_etsConfiguration.EtsCommon.Thresholds.CurrentMilliAmpere, CurrentUnit.MilliAmpere))));
                     }
                     else
                     {
                        _knxValueSender?.SetupValue(absCo, new DoubleValue(null, new ValueSettings(sendOnChangeCurrentEnergyPower, _timers.CurrentPowerTimer), (double)_currentToKnxConverter.ToKnxValue(new CurrentValue(_etsConfiguration.EtsCommon.Thresholds.CurrentMilliAmpere, CurrentUnit.MilliAmpere))));
                     }
                     EnableCyclicTimer(_timers.CurrentPowerTimer);
                  }
                  break;
               case CoChargePoint.CoStatusChargeCurrentL2:
                  {
                     _chargePointFactory.ChargePointEntryCollection[index].Value.ChargePoint.ChargingCurrentL2Changed +=
                        (_, args) =>
                           _knxValueSender?.SetValue(absCo, _currentToKnxConverter.ToKnxValue(args.Value));
                     if (_etsConfiguration.EtsCommon.CurrentDptCode ==
                         ETSConfiguration.EtsConfiguration.CommonCurrentDptCode.Uint16)
                     {
                        _knxValueSender?.SetupValue(absCo, new UShortValue(null, new ValueSettings(sendOnChangeCurrentEnergyPower, _timers.CurrentPowerTimer), (ushort)_currentToKnxConverter.ToKnxValue(new CurrentValue(_etsConfiguration.EtsCommon.Thresholds.CurrentMilliAmpere, CurrentUnit.MilliAmpere))));
                     }
                     else
                     {
                        _knxValueSender?.SetupValue(absCo, new DoubleValue(null, new ValueSettings(sendOnChangeCurrentEnergyPower, _timers.CurrentPowerTimer), (double)_currentToKnxConverter.ToKnxValue(new CurrentValue(_etsConfiguration.EtsCommon.Thresholds.CurrentMilliAmpere, CurrentUnit.MilliAmpere))));
                     }
                     EnableCyclicTimer(_timers.CurrentPowerTimer);
                  }
                  break;
               case CoChargePoint.CoStatusChargeCurrentL3:
                  {
                     _chargePointFactory.ChargePointEntryCollection[index].Value.ChargePoint.ChargingCurrentL3Changed +=
                        (_, args) =>
                           _knxValueSender?.SetValue(absCo, _currentToKnxConverter.ToKnxValue(args.Value));
                     if (_etsConfiguration.EtsCommon.CurrentDptCode ==
                         ETSConfiguration.EtsConfiguration.CommonCurrentDptCode.Uint16)
                     {
                        _knxValueSender?.SetupValue(absCo, new UShortValue(null, new ValueSettings(sendOnChangeCurrentEnergyPower, _timers.CurrentPowerTimer), (ushort)_currentToKnxConverter.ToKnxValue(new CurrentValue(_etsConfiguration.EtsCommon.Thresholds.CurrentMilliAmpere, CurrentUnit.MilliAmpere))));
                     }
                     else
                     {
                        _knxValueSender?.SetupValue(absCo, new DoubleValue(null, new ValueSettings(sendOnChangeCurrentEnergyPower, _timers.CurrentPowerTimer), (double)_currentToKnxConverter.ToKnxValue(new CurrentValue(_etsConfiguration.EtsCommon.Thresholds.CurrentMilliAmpere, CurrentUnit.MilliAmpere))));
                     }
                     EnableCyclicTimer(_timers.CurrentPowerTimer);
                  }
                  break;
               case CoChargePoint.CoStatusChargePowerSum:
                  {
                     _chargePointFactory.ChargePointEntryCollection[index].Value.ChargePoint.ChargingPowerSumChanged +=
                        (_, args) =>
                           _knxValueSender?.SetValue(absCo, _powerToKnxConverter.ToKnxValue(args.Value));
                     // Power is always set up as DoubleValue, whatever the power DPT code, with
                     // the threshold in watts converted to the KNX unit.
                     _knxValueSender?.SetupValue(absCo, new DoubleValue(null, new ValueSettings(sendOnChangeCurrentEnergyPower, _timers.CurrentPowerTimer), _powerToKnxConverter.ToKnxValue(new PowerValue(_etsConfiguration.EtsCommon.Thresholds.PowerWatt))));
                     EnableCyclicTimer(_timers.CurrentPowerTimer);
                  }
                  break;
               case CoChargePoint.CoStatusChargePowerL1:
                  {
                     _chargePointFactory.ChargePointEntryCollection[index].Value.ChargePoint.ChargingPowerL1Changed +=
                        (_, args) =>
                           _knxValueSender?.SetValue(absCo, _powerToKnxConverter.ToKnxValue(args.Value));
                     _knxValueSender?.SetupValue(absCo, new DoubleValue(null, new ValueSettings(sendOnChangeCurrentEnergyPower, _timers.CurrentPowerTimer), _powerToKnxConverter.ToKnxValue(new PowerValue(_etsConfiguration.EtsCommon.Thresholds.PowerWatt))));
                     EnableCyclicTimer(_timers.CurrentPowerTimer);
                  }
                  break;
               case CoChargePoint.CoStatusChargePowerL2:
                  {
                     _chargePointFactory.ChargePointEntryCollection[index].Value.ChargePoint.ChargingPowerL2Changed +=
                        (_, args) =>
                           _knxValueSender?.SetValue(absCo, _powerToKnxConverter.ToKnxValue(args.Value));
                     _knxValueSender?.SetupValue(absCo, new DoubleValue(null, new ValueSettings(sendOnChangeCurrentEnergyPower, _timers.CurrentPowerTimer), _powerToKnxConverter.ToKnxValue(new PowerValue(_etsConfiguration.EtsCommon.Thresholds.PowerWatt))));
                     EnableCyclicTimer(_timers.CurrentPowerTimer);
                  }
                  break;
               case CoChargePoint.CoStatusChargePowerL3:
                  {
                     _chargePointFactory.ChargePointEntryCollection[index].Value.ChargePoint.ChargingPowerL3Changed +=
                        (_, args) =>
                           _knxValueSender?.SetValue(absCo, _powerToKnxConverter.ToKnxValue(args.Value));
                     _knxValueSender?.SetupValue(absCo, new DoubleValue(null, new ValueSettings(sendOnChangeCurrentEnergyPower, _timers.CurrentPowerTimer), _powerToKnxConverter.ToKnxValue(new PowerValue(_etsConfiguration.EtsCommon.Thresholds.PowerWatt))));
                     EnableCyclicTimer(_timers.CurrentPowerTimer);
                  }
                  break;
               case CoChargePoint.CoStatusChargeEnergySum:
                  {
                     _chargePointFactory.ChargePointEntryCollection[index].Value.ChargePoint.ChargingEnergySumChanged +=
                        (_, args) =>
                           _knxValueSender?.SetValue(absCo, _energyToKnxConverter.ToKnxValue(args.Value));
                     // Energy is always set up as Int32Value, with the threshold in watt hours
                     // converted through the energy converter.
                     _knxValueSender?.SetupValue(absCo, new Int32Value(null, new ValueSettings(sendOnChangeCurrentEnergyPower, _timers.CurrentPowerTimer), _energyToKnxConverter.ToKnxValue(new EnergyValue(_etsConfiguration.EtsCommon.Thresholds.EnergyWattHour))));
                     EnableCyclicTimer(_timers.CurrentPowerTimer);
                  }
                  break;
               case CoChargePoint.CoStatusChargeEnergyL1:
                  {
                     _chargePointFactory.ChargePointEntryCollection[index].Value.ChargePoint.ChargingEnergyL1Changed +=
                        (_, args) =>
                           _knxValueSender?.SetValue(absCo, _energyToKnxConverter.ToKnxValue(args.Value));
                     _knxValueSender?.SetupValue(absCo, new Int32Value(null, new ValueSettings(sendOnChangeCurrentEnergyPower, _timers.CurrentPowerTimer), _energyToKnxConverter.ToKnxValue(new EnergyValue(_etsConfiguration.EtsCommon.Thresholds.EnergyWattHour))));
                     EnableCyclicTimer(_timers.CurrentPowerTimer);
                  }
                  break;
               case CoChargePoint.CoStatusChargeEnergyL2:
                  {
                     _chargePointFactory.ChargePointEntryCollection[index].Value.ChargePoint.ChargingEnergyL2Changed +=
                        (_, args) =>
                           _knxValueSender?.SetValue(absCo, _energyToKnxConverter.ToKnxValue(args.Value));
                     _knxValueSender?.SetupValue(absCo, new Int32Value(null, new ValueSettings(sendOnChangeCurrentEnergyPower, _timers.CurrentPowerTimer), _energyToKnxConverter.ToKnxValue(new EnergyValue(_etsConfiguration.EtsCommon.Thresholds.EnergyWattHour))));
                     EnableCyclicTimer(_timers.CurrentPowerTimer);
                  }
                  break;
               case CoChargePoint.CoStatusChargeEnergyL3:
                  {
                     _chargePointFactory.ChargePointEntryCollection[index].Value.ChargePoint.ChargingEnergyL3Changed +=
                        (_, args) =>
                           _knxValueSender?.SetValue(absCo, _energyToKnxConverter.ToKnxValue(args.Value));
                     _knxValueSender?.SetupValue(absCo, new Int32Value(null, new ValueSettings(sendOnChangeCurrentEnergyPower, _timers.CurrentPowerTimer), _energyToKnxConverter.ToKnxValue(new EnergyValue(_etsConfiguration.EtsCommon.Thresholds.EnergyWattHour))));
                     EnableCyclicTimer(_timers.CurrentPowerTimer);
                  }
                  break;
               case CoChargePoint.CoStatusChargeEnergyLastCharge:
                  {
                     _chargePointFactory.ChargePointEntryCollection[index].Value.ChargePoint.EnergyConsumptionLastChargeChanged +=
                        (_, args) =>
                           _knxValueSender?.SetValue(absCo, _energyToKnxConverter.ToKnxValue(args.Value));
                     _knxValueSender?.SetupValue(absCo, new Int32Value(null, new ValueSettings(sendOnChangeCurrentEnergyPower, _timers.CurrentPowerTimer), _energyToKnxConverter.ToKnxValue(new EnergyValue(_etsConfiguration.EtsCommon.Thresholds.EnergyWattHour))));
                     EnableCyclicTimer(_timers.CurrentPowerTimer);
                  }
                  break;
               case CoChargePoint.CoStatusChargeEnergyTotal:
                  {
                     _chargePointFactory.ChargePointEntryCollection[index].Value.ChargePoint.TotalEnergyConsumptionChanged +=
                        (_, args) =>
                           _knxValueSender?.SetValue(absCo, _energyToKnxConverter.ToKnxValue(args.Value));
                     _knxValueSender?.SetupValue(absCo, new Int32Value(null, new ValueSettings(sendOnChangeCurrentEnergyPower, _timers.CurrentPowerTimer), _energyToKnxConverter.ToKnxValue(new EnergyValue(_etsConfiguration.EtsCommon.Thresholds.EnergyWattHour))));
                     EnableCyclicTimer(_timers.CurrentPowerTimer);
                  }
                  break;
               case CoChargePoint.CoStatusInternalTemperature:
                  {
                     // Temperature is set through the co-dependent sender in degrees Celsius. The
                     // threshold, however, is passed directly from the Kelvin setting without
                     // conversion.
                     _chargePointFactory.ChargePointEntryCollection[index].Value.ChargePoint.InternalTemperatureChanged += (_, args) => _knxValueSenderCoDependent.SetValue(absCo, args.Value.AsDegCelsius);
                     _knxValueSender?.SetupValue(absCo, new DoubleValue(null, new ValueSettings(sendOnChangeTemperature, _timers.TemperatureTimer), _etsConfiguration.EtsCommon.Thresholds.TemperatureKelvin), new ValueLogSettings(ValueLogType.ChangedOnly, $"{co:G}"), NotifyDependentCaller.Enabled);
                     // Sent events from the plain sender are relayed to the co-dependent sender,
                     // which lets it re-evaluate values that depend on this temperature, such as
                     // the alert.
                     _knxValueSender.RaiseKnxValueSentEvent += delegate(object _, KnxValueSentEventArgs args) { _knxValueSenderCoDependent.OnRaiseKnxValueSentEvent(args); };
                     EnableCyclicTimer(_timers.TemperatureTimer);
                  }
                  break;

               // The four error message COs all listen to FaultStateChanged, and each sends a
               // different info string from the same fault state.
               case CoChargePoint.CoStatusErrorMessage1:
                  {
                     _chargePointFactory.ChargePointEntryCollection[index].Value.ChargePoint.FaultStateChanged +=
                        (_, args) =>
                           _knxValueSender?.SetValue(absCo, args.Value.Info1AsString);
                     _knxValueSender?.SetupValue(absCo, new StringValue(null, new ValueSettings(sendOnChangeError, _timers.FaultTimer)), new ValueLogSettings(ValueLogType.ChangedOnly, $"{co:G}"));
                  }
                  break;
               case CoChargePoint.CoStatusErrorMessage2:
                  {
                     _chargePointFactory.ChargePointEntryCollection[index].Value.ChargePoint.FaultStateChanged +=
                        (_, args) =>
                           _knxValueSender?.SetValue(absCo, args.Value.Info2AsString);
                     _knxValueSender?.SetupValue(absCo, new StringValue(null, new ValueSettings(sendOnChangeError, _timers.FaultTimer)), new ValueLogSettings(ValueLogType.ChangedOnly, $"{co:G}"));
                  }
                  break;
               case CoChargePoint.CoStatusErrorMessage3:
                  {
                     _chargePointFactory.ChargePointEntryCollection[index].Value.ChargePoint.FaultStateChanged +=
                        (_, args) =>
                           _knxValueSender?.SetValue(absCo, args.Value.Info3AsString);
                     _knxValueSender?.SetupValue(absCo, new StringValue(null, new ValueSettings(sendOnChangeError, _timers.FaultTimer)), new ValueLogSettings(ValueLogType.ChangedOnly, $"{co:G}"));
                  }
                  break;
               case CoChargePoint.CoStatusErrorMessage4:
                  {
                     _chargePointFactory.ChargePointEntryCollection[index].Value.ChargePoint.FaultStateChanged +=
                        (_, args) =>
                           _knxValueSender?.SetValue(absCo, args.Value.Info4AsString);
                     _knxValueSender?.SetupValue(absCo, new StringValue(null, new ValueSettings(sendOnChangeError, _timers.FaultTimer)), new ValueLogSettings(ValueLogType.ChangedOnly, $"{co:G}"));
                  }
                  break;

               // Control COs are handled on the receive path, and the slot error COs in
               // SetupErrorEventing, so nothing is configured for them here.
               case CoChargePoint.CoControlStartStopLoading:
               case CoChargePoint.CoControlChargingInterruption:
               case CoChargePoint.CoControlUnlockPlug:
               case CoChargePoint.CoControlChargeCurrentSetpoint:
               case CoChargePoint.CoStatusErrorActive:
               case CoChargePoint.CoStatusLastErrorMessage:
                  break;

               default:
                  // Any relative CO not listed above makes setup throw, so a new CoChargePoint
                  // member needs its own case.
                  throw new ArgumentOutOfRangeException();
               }
            }
            catch (NotSupportedException)
            {
               // A charge point that lacks a status is fatal only when the CO is bound on the bus;
               // the exception is then rethrown. Otherwise the CO is logged and skipped, and the
               // loop continues.
               if (_appConnector.IsCoActive(absCo))
               {
                  Logger.Fatal($"CO available on KNX, but charge point does not support status: {co:G}, Charge point: {_chargePointFactory.ChargePointEntryCollection[index].Value.EtsChargePoint.ChargePointType}");
                  throw;
               }
               Logger.Info($"Web page CO not supported: {co:G}, Charge point: {_chargePointFactory.ChargePointEntryCollection[index].Value.EtsChargePoint.ChargePointType}");
            }
         }
      }

      private static DptTimeOfDay TimeStampToKnxTimeOfDay(TimeSpan timeStamp)
      {
         // Duration() removes the sign, and only the time-of-day components are kept. For example,
         // 1.02:03:04 gives 2:03:04, and -00:05:00 gives 0:05:00.
         TimeSpan absSpan = timeStamp.Duration();
         return new DptTimeOfDay((byte)absSpan.Hours, (byte)absSpan.Minutes, (byte)absSpan.Seconds, IIscAppLoaderInterfaces.DayOfWeek.NoDay);
      }

      /// <summary>
      /// Null timers are ignored. The timer only becomes auto-reset here; _timers.Start in Run is
      /// what starts it.
      /// </summary>
      private static void EnableCyclicTimer(ITimer timer)
      {
         if (timer == null)
         {
            return;
         }
         timer.AutoReset = true;
      }

      /// <summary>
      /// Registers the COs whose values should be requested when Run calls ExecuteInitialization.
      /// Only COs bound on the bus are added.
      /// </summary>
      private void SetupCosForInitialization()
      {
         if (_valueInitializationHandler == null)
         {
            Logger.Error("The ValueInitializationHandler instance is null.");
         }
         else
         {
            var cosGateway = new List<CoGateway>
                                {
                                   CoGateway.CoControlDistributionSystemOperatorInterruption
                                };

            // Only the three meter currents are initialized; the smart meter monitoring CO is not
            // part of this list.
            var cosDlm = new List<CoDynamicLoadManagement>
                            {
                               CoDynamicLoadManagement.CoControlCurrentPowerL1,
                               CoDynamicLoadManagement.CoControlCurrentPowerL2,
                               CoDynamicLoadManagement.CoControlCurrentPowerL3
                            };

            var cosChargePoint = new List<CoChargePoint>
                                    {
                                       CoChargePoint.CoControlChargingInterruption
                                    };
            foreach (var co in cosGateway)
            {
               if (_appConnector.IsCoActive((uint)co))
               {
                  _valueInitializationHandler.AddInitializeCo((uint)co);
               }
            }

            foreach (var co in cosDlm)
            {
               if (_appConnector.IsCoActive((uint)co))
               {
                  _valueInitializationHandler.AddInitializeCo((uint)co);
               }
            }

            if (cosChargePoint.Count > 0)
            {
               // Every dictionary entry is checked with HasValue, so slots cleared to null are
               // skipped.
               foreach (var chargePointEntry in _chargePointFactory.ChargePointEntryCollection)
               {
                  if (chargePointEntry.Value.HasValue)
                  {
                     var availableCos = chargePointEntry.Value.Value.ActiveCommunicationObjectList;
                     if (availableCos != null && availableCos.Count > 0)
                     {
                        foreach (var co in cosChargePoint)
                        {
                           // Uses the entry's own Index to build the absolute id, and adds it only
                           // if that slot lists the CO as active.
                           var cpAbsCo = ChargePointRelCoToAbsCo(chargePointEntry.Value.Value.Index, co);
                           if (availableCos.Contains(cpAbsCo))
                           {
                              _valueInitializationHandler.AddInitializeCo(cpAbsCo);
                           }
                        }
                     }
                  }
               }
            }
         }
      }

      /// <summary>
      /// true maps to Continued and false to Interrupted. A non-bool value throws
      /// InvalidCastException, and a null value throws NullReferenceException when unboxed.
      /// </summary>
      private static InterruptionState GetInterruptionStateFromKnxValue(object value)
      {
         return (bool)value ? InterruptionState.Continued : InterruptionState.Interrupted;
      }

      /// <summary>
      /// Runs on the queue side for every item OnValueReceived queued. Unlike OnValueReceived, it
      /// logs every exception and rethrows none, so one bad item does not stop the processing of
      /// later ones.
      /// </summary>
      public void HandleRequest(ReqData reqData)
      {
         try
         {

            // Gateway handling comes first, then DLM handling. Anything not claimed by either is
            // treated as a charge point CO.
            if (TryHandleAsGatewayRequest(reqData)) return;

            if (TryHandleAsDlmRequest(reqData)) return;

            HandleAsChargePointRequest(reqData);
         }
         catch (NullReferenceException ex)
         {
            // A NullReferenceException is logged with its message only; any other exception is
            // logged together with the exception object.
            Logger.Error($"Processing request failed for co {reqData.CO} with value {reqData.Value}: {ex.Message}");
         }
         catch (Exception ex)
         {
            Logger.Error($"Processing request failed for co {reqData.CO} with value {reqData.Value}", ex);
         }
      }

      private bool TryHandleAsGatewayRequest(ReqData reqData)
      {
         switch ((CoGateway) reqData.CO)
         {
         case CoGateway.CoControlDistributionSystemOperatorInterruption:
         {
            Logger.Info($"OnValueReceived for gateway co {reqData.CO} with value {reqData.Value}.");
            // One grid interruption state is applied to every charge point present, then to the
            // DLM, and the received value is passed back to the value sender.
            var interruptionState = GetInterruptionStateFromKnxValue(reqData.Value);
            // The factory is checked here because Exit sets it to null.
            if (_chargePointFactory != null)
            {
               foreach (
                  var cpeintry in
                     _chargePointFactory.ChargePointEntryCollection.Where(
                        cpeintry => cpeintry.Value.HasValue))
               {
                  var chargePointEntry = cpeintry.Value.Value;
                  Logger.Debug($"Switching GridInterruption on ChargePoint {chargePointEntry.Index + 1} to {interruptionState}.");
                  chargePointEntry.ChargePoint.SwitchGridInterruptionState(interruptionState);
               }
            }

            _dlm?.GridInterruptionChanged(interruptionState);
            _knxValueSender?.SetValue(2u, reqData.Value);
            return true;
         }
         // Read-only gateway COs are claimed but ignored, so they never reach the charge point
         // lookup.
         case CoGateway.CoStatusDistributionSystemOperatorInterruption:
         case CoGateway.CoStatusGatewayErrorActive:
         case CoGateway.CoStatusGatewayLastErrorMessage:
            // do nothing as this is a read-only object
            return true;
         }

         return false;
      }

      /// <summary>
      /// Meter readings and the heartbeat all arrive here as a SmartMeterReading reference, because
      /// OnValueReceived queues the buffer object itself.
      /// </summary>
      private bool TryHandleAsDlmRequest(ReqData reqData)
      {
         switch ((CoDynamicLoadManagement)reqData.CO)
         {
         case CoDynamicLoadManagement.CoControlCurrentPowerL1:
         case CoDynamicLoadManagement.CoControlCurrentPowerL2:
         case CoDynamicLoadManagement.CoControlCurrentPowerL3:
         case CoDynamicLoadManagement.CoControlSmartMeterMonitoring:
            // this can trigger lots of objects at the same time. To ensure the 
            // smart meter manager gets a clean update, the buffer is cleared
            // every time at this point. If the right reading comes in then
            // the objects is updated. If we receive the heartbeat then it will
            // be initially empty but already updated timestamp. The next current
            // value then updated the object.
            lock (_smartMeterReadingBuffer)
            {
               // A fresh buffer replaces the shared one under the lock. The reference in reqData
               // still points to the old buffer, which no longer receives updates.
               _smartMeterReadingBuffer = new SmartMeterReading();
            }
            // A non-SmartMeterReading value makes the cast throw InvalidCastException, which
            // HandleRequest logs.
            _dlm?.SmartMeterCurrentValueChanged((SmartMeterReading)reqData.Value);
            return true;

         // Called without a null check on _dlm; with no DLM, the resulting NullReferenceException
         // is logged by HandleRequest.
         case CoDynamicLoadManagement.CoControlActivePeakConsumptionDevice:
            // We are supposed to only get a true callback ("the 1 bit")
            _dlm.SignalPeakConsumerActivity();
            return true;
         }
         return false;
      }

      private void HandleAsChargePointRequest(ReqData reqData)
      {
         // An unknown id yields no tuple, and the Item3 access then throws NullReferenceException,
         // which HandleRequest logs.
         var chargePointEntry = _chargePointFactory.GetChargePointForCo(reqData.CO);
         Logger.Info($"OnValueReceived for co {reqData.CO} ({chargePointEntry.Item3:G}) with value {reqData.Value}.");
         // The processor returns the action for this charge point and relative CO, which may be
         // null, and that action receives the raw KNX value.
         _chargePointValueProcessor?.ChargePointOperationAction(
            chargePointEntry.Item1, chargePointEntry.Item3)?.Invoke(reqData.Value);
         if (chargePointEntry.Item3 == CoChargePoint.CoControlChargingInterruption)
         {
            // Interruption commands for a charge point are also passed to the DLM, with Item2
            // converted from a 0-based index to a 1-based slot.
            _dlm?.InterruptionChanged(chargePointEntry.Item2 + 1, GetInterruptionStateFromKnxValue(reqData.Value));
         }
      }

      /// <summary>
      /// Returns a closure bound to one 1-based slot. It sets or clears that slot's internal error
      /// on ChargePoints[slot - 1], and any other state throws ArgumentOutOfRangeException.
      /// </summary>
      private Action<InternalChargePointErrorState> CreateInternalErrorStateForwarder(uint slot)
      {
         return s =>
         {
            switch (s)
            {
            case InternalChargePointErrorState.NoError:
               _errorHandlers.ChargePoints[slot - 1].UnsetInternalChargePointError();
               break;
            case InternalChargePointErrorState.Error:
               _errorHandlers.ChargePoints[slot - 1].SetInternalChargePointError();
               break;
            default:
               throw new ArgumentOutOfRangeException(nameof(s), s, null);
            }
         };
      }
   }
}

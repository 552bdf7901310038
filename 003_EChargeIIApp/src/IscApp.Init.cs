using System;
using DLM.Interfaces;
using IIscAppLoaderInterfaces;

namespace EChargeIIApp
{
   public partial class IscApp
   {
      /// <summary>
      /// Reads the ETS parameters and sets up error eventing, the KNX converters, the charge
      /// points, the DLM when enabled, the status eventing and the start-up reads, in this order.
      /// Any failure is recorded as a gateway initialisation error (a ChargePointConfigException
      /// also as a configuration error of each slot it lists) and not rethrown, so Run starts with
      /// communication disabled.
      /// </summary>
      public void Init(IIscAppConnector iscAppConn,
                       IChargePointFactory chargePointFactory,
                       IChargePointValueProcessor chargePointValueProcessor,
                       EChargeIIErrorHandlers errorHandlers,
                       IKnxValueSender knxValueSender,
                       IDynamicLoadManagementFactory dlmFactory,
                       IKnxValueSenderCoDependent knxValueSenderCoDependent)
      {
         _appConnector = iscAppConn;
         _chargePointFactory = chargePointFactory;
         _chargePointValueProcessor = chargePointValueProcessor;
         _errorHandlers = errorHandlers;
         _knxValueSender = knxValueSender;
         _knxValueSenderCoDependent = knxValueSenderCoDependent;

         try
         {
            SetupEarlyErrorEventing();

            _etsConfiguration = new ETSConfiguration.EtsConfiguration();
            _etsConfiguration.ReadConfig(iscAppConn.ReadNumberParameter, iscAppConn.ReadIpParameter);
            _timers.Configure(_etsConfiguration.EtsCommon.SendingBehaviors);

            SetupErrorEventing();
            SetupKnxConverters();

            // The error callback of slot n is the setter of the slot's error handler.
            _chargePointFactory.CreateChargePoints(_etsConfiguration,
                                                   slot => _errorHandlers.ChargePoints[slot - 1].SetChargePointError,
                                                   CreateInternalErrorStateForwarder);

            if (_etsConfiguration.EtsDlm.IsEnabled)
            {
               SetupDlm(ref dlmFactory);
            }

            SetupStatusEventing();

            _valueInitializationHandler = new ValueInitializationHandler(iscAppConn.RequestValueRead);
            SetupCosForInitialization();
         }
         catch (ChargePointConfigException ex)
         {
            foreach (var slot in ex.SlotsWithConfigError)
            {
               _errorHandlers.ChargePoints[slot - 1].SetConfigurationError();
            }
            _errorHandlers.Gateway.SetInitializationError();
            Logger.Fatal("Initialization failed.", ex);
         }
         catch (Exception ex)
         {
            _errorHandlers.Gateway.SetInitializationError();
            Logger.Fatal("Initialization failed.", ex);
         }
      }
   }
}

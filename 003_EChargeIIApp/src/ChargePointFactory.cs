/*
 * Turns an ETS configuration into charge point objects, one dictionary entry per slot, and later
 * resolves an incoming CO number to the charge point that owns it. CreateChargePoints checks each
 * slot's transport settings and builds a device object through CreateChargePoint. It wraps that
 * object for the configured grid interruption mode, opens its Modbus connection through the shared
 * communication manager and records which COs are active in the slot's 50-number block.
 * GetChargePointForCo reads the same dictionary under the same lock, so lookups never run while
 * the slots are being rebuilt. Dispose releases the stored charge points and then the
 * communication manager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ChargePoint;
using ChargePoint.Implementations;
using ChargePoint.Interfaces;
using ErrorHandler;
using log4net;
using ModbusCommunicationManager;
using UnitValues;

namespace EChargeIIApp
{
	/// <summary>
	/// Owns the communication manager passed in and disposes it together with every stored charge
	/// point.
	/// </summary>
	public sealed class ChargePointFactory : IChargePointFactory, IDisposable
	{
		private static readonly ILog Logger = LogManager.GetLogger(typeof(ChargePointFactory).FullName);
		/// <summary>
		/// Devices of one multi-point type share one object per IP config; this store keeps them
		/// across calls to CreateChargePoints and is never cleared.
		/// </summary>
		private readonly List<IMultiChargePoint> _multiChargePointStore = new List<IMultiChargePoint>();

		/// <summary>
		/// CO numbers defined by ChargePoint web page.
		/// </summary>
		public static readonly List<CoChargePoint> WebPageCOs = new List<CoChargePoint>
		{
				CoChargePoint.CoStatusChargePointSerialNumber,
				CoChargePoint.CoStatusErrorActive,
				CoChargePoint.CoStatusLastErrorMessage,
				CoChargePoint.CoStatusErrorMessage1,
				CoChargePoint.CoStatusErrorMessage2,
				CoChargePoint.CoStatusErrorMessage3,
				CoChargePoint.CoStatusErrorMessage4,
				CoChargePoint.CoStatusChargePointState,
				CoChargePoint.CoStatusChargePointFirmwareVersion
		};

		/// <summary>
		/// Called with an absolute CO number (member value plus slot offset); WebPageCOs bypass it.
		/// </summary>
		private readonly Func<uint, bool> _isCoActivePredicate;
		private readonly IModbusCommunicationManager _commManager;

		public ChargePointFactory(Func<uint, bool> isCoActivePredicate, IModbusCommunicationManager commManager)
		{
			_isCoActivePredicate = isCoActivePredicate;
			_commManager = commManager;

			// Presets keys 0 to 4 as empty, so a CO lookup before CreateChargePoints finds an
			// empty slot instead of an out-of-range index. CreateChargePoints clears these keys
			// and re-adds one key per configured slot.
			for (uint i = 0; i < 5; ++i)
			{
				ChargePointEntryCollection[i] = null;
			}
		}

		~ChargePointFactory()
		{
			// Runs the same release path as an explicit Dispose.
			Dispose();
		}

		/// <summary>
		/// Key is the zero-based slot index and the slot number is key + 1. A null value means the
		/// slot is unused, disabled or failed. GetChargePointForCo compares indexes against Count,
		/// so the keys must stay contiguous from 0.
		/// </summary>
		public Dictionary<uint, ChargePointEntry?> ChargePointEntryCollection { get; } = new Dictionary<uint, ChargePointEntry?>();

		public void Dispose()
		{
			foreach (var item in ChargePointEntryCollection)
			{
				if(item.Value == null)
				{
					continue;
				}

				item.Value.Value.ChargePoint.Dispose();
			}

			// Disposed after the charge points.
			_commManager.Dispose();
			// Clearing makes a second Dispose skip the charge points.
			ChargePointEntryCollection.Clear();
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Builds every slot even when some fail, then reports the failed slot numbers together.
		/// The serial port defect exception is the one error that stops the loop early.
		/// </summary>
		public void CreateChargePoints(ETSConfiguration.EtsConfiguration etsConfiguration, Func<uint, Action<ChargePointErrors, ushort>> errorCallbackGetterFunc, Func<uint, Action<InternalChargePointErrorState>> internalErrorCallbackGetterFunc)
		{
			Logger.Info("Create charge points");
			var failedChargePointCreations = new List<uint>();
			// Serial client ids and IP configs claimed by earlier slots in this run; a later slot
			// that repeats one is failed, while the first slot keeps it.
			var modbusClientIdsInUse = new List<byte>();
			var usedIpConfigs = new List<IPConfig>();

			lock (ChargePointEntryCollection)
			{
				ChargePointEntryCollection.Clear();

				for (uint i = 0; i < etsConfiguration.EtsChargePoints.Length; ++i)
				{
					IGridInterruptableChargePoint cp = null;
					try
					{
						var etsCp = etsConfiguration.EtsChargePoints[i];

						//Default behavior: Set selected charge point as empty slot in case no type is selected
						if ((etsCp.ChargePointType & (ChargePointType)(0xffff)) == 0)
						{
							etsCp.ChargePointType = ChargePointType.Unknown;
						}

						Logger.Info($"   Slot {i + 1}: {etsCp.ChargePointType:G}");

						// A disabled slot leaves cp null and is stored as unused, not as failed.
						if (GetTransportType(etsCp) == TransportType.Serial && etsCp.ModbusClientId == 0)
						{
							Logger.Info("   ModbusClientId '0' disables ChargePoint");
						}
						else if (GetTransportType(etsCp) == TransportType.IP && etsCp.ChargePointIpConfig.Address.Equals(System.Net.IPAddress.Parse("0.0.0.0")))
						{
							Logger.Info("   IP-Address '0.0.0.0' disables ChargePoint");
						}
						else
						{
							// A port of 0 counts as a configuration error, so the generic catch
							// below records the slot as failed.
							if (GetTransportType(etsCp) == TransportType.IP && etsCp.ChargePointIpConfig.Port.Equals(0))
							{
								throw new Exception("Missing TCP Port configuration.");
							}

							bool skip;
							if (GetTransportType(etsCp) == TransportType.IP)
							{
								if (usedIpConfigs.Contains(etsCp.ChargePointIpConfig))
								{
									Logger.Error($"   IP-Config {etsCp.ChargePointIpConfig} already in use and disables ChargePoint");
									failedChargePointCreations.Add(i + 1);
									skip = true;
								}
								else
								{
									// The config is claimed before the device is built, so it
									// stays claimed even if that build later fails.
									usedIpConfigs.Add(etsCp.ChargePointIpConfig);
									skip = false;
								}

							}
							else if (GetTransportType(etsCp) == TransportType.Serial && modbusClientIdsInUse.Contains(etsCp.ModbusClientId))
							{
								Logger.Error($"   ModbusClientId {etsCp.ModbusClientId} already in use and disables ChargePoint");
								failedChargePointCreations.Add(i + 1);
								skip = true;
							}
							else
							{
								// Only serial slots take a Modbus client id on the shared line.
								if (GetTransportType(etsCp) == TransportType.Serial)
								{
									modbusClientIdsInUse.Add(etsCp.ModbusClientId);
								}
								skip = false;
							}

							if (!skip)
							{
								var errorCallbacks = new ErrorCallbacks
								{
									SetChargePointError = errorCallbackGetterFunc(i + 1),
									SetInternalChargePointError = internalErrorCallbackGetterFunc(i + 1)
								};

								var chargePoint = CreateChargePoint(i + 1, etsCp, errorCallbacks);
								if (chargePoint != null)
								{
									// With any grid interruption mode other than these two, cp
									// stays null and the slot is stored as unused.
									switch (etsConfiguration.EtsCommon.GridInterruption)
									{
										case ETSConfiguration.GridInterruptionType.Interrupt0A:
											cp = new GridInterruptableChargePoint0A(chargePoint);
											break;
										case ETSConfiguration.GridInterruptionType.Interrupt6A:
											cp = new GridInterruptableChargePoint6A(chargePoint, etsConfiguration.EtsDlm.IsEnabled);
											break;
									}
								}
							}
						}

						if (cp != null)
						{
							// Each slot owns a block of 50 CO numbers, for example index 2 gets
							// offset 100.
							var coNumberOffset = i * 50;
							var chargePointEntry = new ChargePointEntry
							{
								Index = i,
								EtsChargePoint = etsConfiguration.EtsChargePoints[i],
								ChargePoint = cp,
								ActiveCommunicationObjectList = GetActiveChargePointCo(coNumberOffset)
							};

							// Runs before the entry is stored. If it throws, the slot is stored as
							// empty and reported as failed.
							cp.InitModbusConnection(_commManager);
							Logger.Info("   Modbus initialized successfully");

							ChargePointEntryCollection.Add(i, chargePointEntry);
						}
						else
						{
							Logger.Info("   Slot unused");
							ChargePointEntryCollection.Add(i, null);
						}
					}
					catch (EChargeSerialPortDefectException ex)
					{
						Logger.Fatal($"Create charge point {i + 1} failed: {ex.Message}");
						cp?.Dispose();
						throw;
					}
					catch (NullReferenceException ex)
					{
						Logger.Fatal($"Create charge point {i + 1} failed: {ex.Message}");
						// Failed slots are stored as empty, like unused slots, so every slot
						// keeps its key.
						cp?.Dispose();
						// The indexer adds or overwrites the key. Add runs last in the try block,
						// so a failure is never already stored as an entry.
						ChargePointEntryCollection[i] = null;
						failedChargePointCreations.Add(i + 1);
						continue;
					}
					catch (Exception ex)
					{
						Logger.Fatal($"Create charge point {i + 1} failed.", ex);
						cp?.Dispose();
						ChargePointEntryCollection[i] = null;
						failedChargePointCreations.Add(i + 1);
						continue;
					}
				}
			}

			// Every slot has been stored by now, so the working slots stay usable even though the
			// caller gets an exception.
			if (failedChargePointCreations.Count > 0)
			{
				// Carries the one-based slot numbers of all failed slots.
				throw new ChargePointConfigException(failedChargePointCreations);
			}
		}


		/// <summary>
		/// Returns (charge point, zero-based slot index, CO member value) or (null, 0, 0) when the
		/// CO has no active owner. For example co 110 gives index 110 / 50 - 1 = 1 and member value
		/// 110 - 50 = 60, and it resolves only if 110 is in the active list built for index 1 with
		/// offset 50.
		/// </summary>
		public Tuple<IGridInterruptableChargePoint, uint, CoChargePoint> GetChargePointForCo(uint co)
		{
			// COs 0 to 49 belong to no slot, because the index formula subtracts one block.
			if (co < 50)
			{
				Logger.Debug($"Communication object number {co} is out of assigned range.");
				return new Tuple<IGridInterruptableChargePoint, uint, CoChargePoint>(null, 0, (CoChargePoint)0);
			}

			try
			{
				lock (ChargePointEntryCollection)
				{
					//Get charge point index for communication object
					var index = (co / 50) - 1;

					// Works only because the keys run from 0 without gaps.
					if (index < ChargePointEntryCollection.Count)
					{
						//Get right enum value for charge point communication object
						var enumName = Enum.GetName(typeof(CoChargePoint), co - (index * 50));
						var chargePointEntry = ChargePointEntryCollection[index];

						// Covers unused, disabled and failed slots, and the five preset keys
						// before CreateChargePoints runs.
						if (chargePointEntry == null)
						{
							Logger.Debug($"Missing entry for Communication object number {co} ({enumName}).");
						}
						else if (chargePointEntry?.ActiveCommunicationObjectList?.Contains(co) ?? false)
						{
							var coChargePoint = (CoChargePoint)(co - (chargePointEntry?.Index * 50));

							Logger.Debug($"Get charge point for co = {co} ({coChargePoint:G}) has index = {chargePointEntry?.Index}");

							return new Tuple<IGridInterruptableChargePoint, uint, CoChargePoint>(chargePointEntry?.ChargePoint, index, coChargePoint);
						}
						else
						{
							Logger.Error($"Get charge point for co {co} ({enumName}) failed.");
						}
					}
					else
					{
						Logger.Debug($"Index is out of scope for Communication object number {co}.");
					}
				}
			}
			catch (Exception ex)
			{
				Logger.Error($"Get charge point for co {co} failed: {ex.Message}");
				// Logged and rethrown; the method returns a null tuple only for the cases above.
				throw;
			}


			return new Tuple<IGridInterruptableChargePoint, uint, CoChargePoint>(null, 0, (CoChargePoint)0);
		}

		/// <summary>
		/// Returns null only for Unknown. Any other type not listed here throws
		/// ArgumentOutOfRangeException, which CreateChargePoints records as a failed slot.
		/// </summary>
		private IChargePoint CreateChargePoint(uint slot, ETSConfiguration.EtsChargePoint etsCp, ErrorCallbacks errorCallbackFuncs)
		{
			// Completion monitoring exists only when a positive time is configured, for example 30
			// minutes with the configured current threshold in milliamperes. The Stoehr types
			// never receive it.
			var chargingCompletedMonitoring = (etsCp.ChargingCompletedTimeMinutes > 0)
				? new ChargingCompletedMonitoring(
					new CurrentValue(etsCp.ChargingCompletedThresholdMilliAmpere, CurrentUnit.MilliAmpere),
					TimeSpan.FromMinutes(etsCp.ChargingCompletedTimeMinutes),
					slot)
				: null;

			switch (etsCp.ChargePointType)
			{
				case ChargePointType.Unknown:
					return null;

				case ChargePointType.abbEvLunicProS_V3_10_16:
					return new ChargePointABB(slot,
						etsCp.ChargePointIpConfig,
						etsCp.ModbusClientId,
						new CurrentLimits(new CurrentValue(Convert.ToDouble(etsCp.LoadCurrentMinAmpere), CurrentUnit.Ampere), new CurrentValue(Convert.ToDouble(etsCp.LoadCurrentMaxAmpere), CurrentUnit.Ampere)),
						errorCallbackFuncs,
						chargingCompletedMonitoring);

				case ChargePointType.abbEvLunicProM_V1_11:
					return new ChargePointABB(slot,
						etsCp.ChargePointIpConfig,
						etsCp.ModbusClientId,
						new CurrentLimits(new CurrentValue(Convert.ToDouble(etsCp.LoadCurrentMinAmpere), CurrentUnit.Ampere), new CurrentValue(Convert.ToDouble(etsCp.LoadCurrentMaxAmpere), CurrentUnit.Ampere)),
						errorCallbackFuncs,
						chargingCompletedMonitoring);

				case ChargePointType.ablEMH1_1W2201:
				case ChargePointType.ablEMH1_1W1121:
				case ChargePointType.ablEMH1_1W2221:
				case ChargePointType.ablEMH1_basic_1W2208:
					return new ChargePointABL(slot,
						etsCp.ModbusClientId,
						new CurrentLimits(new CurrentValue(Convert.ToDouble(etsCp.LoadCurrentMinAmpere), CurrentUnit.Ampere), new CurrentValue(Convert.ToDouble(etsCp.LoadCurrentMaxAmpere), CurrentUnit.Ampere)),
						errorCallbackFuncs,
						chargingCompletedMonitoring);

				case ChargePointType.ebeeAll_V5_12:
					return new ChargePointEbee(slot,
						etsCp.ChargePointIpConfig,
						etsCp.ModbusClientId,
						new CurrentLimits(new CurrentValue(Convert.ToDouble(etsCp.LoadCurrentMinAmpere), CurrentUnit.Ampere), new CurrentValue(Convert.ToDouble(etsCp.LoadCurrentMaxAmpere), CurrentUnit.Ampere)),
						errorCallbackFuncs,
						chargingCompletedMonitoring);

				case ChargePointType.kebaKeContactP30CSeries_V3_10_16:
					return new ChargePointKeba(slot,
						etsCp.ChargePointIpConfig,
						etsCp.ModbusClientId,
						new CurrentLimits(new CurrentValue(Convert.ToDouble(etsCp.LoadCurrentMinAmpere), CurrentUnit.Ampere), new CurrentValue(Convert.ToDouble(etsCp.LoadCurrentMaxAmpere), CurrentUnit.Ampere)),
						errorCallbackFuncs,
						chargingCompletedMonitoring);

				case ChargePointType.kebaKeContactP30XSeries_V1_11:
					return new ChargePointKeba(slot,
						etsCp.ChargePointIpConfig,
						etsCp.ModbusClientId,
						new CurrentLimits(new CurrentValue(Convert.ToDouble(etsCp.LoadCurrentMinAmpere), CurrentUnit.Ampere), new CurrentValue(Convert.ToDouble(etsCp.LoadCurrentMaxAmpere), CurrentUnit.Ampere)),
						errorCallbackFuncs,
						chargingCompletedMonitoring);

				case ChargePointType.mennekesAmtronXtra:
					// The warning limits span from the configured temperature minus 1 up to the
					// configured value, for example 60 gives 59 to 60.
					var warningXtra = new TemperatureValue(Convert.ToDouble(etsCp.TemperatureWarning), TemperatureUnit.DegCelsius);
					return new ChargePointMennekes_XtraPremium(slot, etsCp.ChargePointIpConfig, etsCp.ModbusClientId,
						new CurrentLimits(new CurrentValue(Convert.ToDouble(etsCp.LoadCurrentMinAmpere), CurrentUnit.Ampere), new CurrentValue(Convert.ToDouble(etsCp.LoadCurrentMaxAmpere), CurrentUnit.Ampere)),
						new TemperatureWarningLimits(warningXtra - 1, warningXtra), errorCallbackFuncs, chargingCompletedMonitoring);

				case ChargePointType.mennekesAmtronPremium:
					var warningPremium = new TemperatureValue(Convert.ToDouble(etsCp.TemperatureWarning), TemperatureUnit.DegCelsius);
					return new ChargePointMennekes_XtraPremium(slot, etsCp.ChargePointIpConfig, etsCp.ModbusClientId,
						new CurrentLimits(new CurrentValue(Convert.ToDouble(etsCp.LoadCurrentMinAmpere), CurrentUnit.Ampere), new CurrentValue(Convert.ToDouble(etsCp.LoadCurrentMaxAmpere), CurrentUnit.Ampere)),
						new TemperatureWarningLimits(warningPremium - 1, warningPremium), errorCallbackFuncs, chargingCompletedMonitoring);

				case ChargePointType.mennekesAmtronProfessional_V_5_12:
				case ChargePointType.mennekesAmtronChargeControl11:
				case ChargePointType.mennekesAmtronChargeControl11C2:
					return new ChargePointMennekes_Professional(slot, etsCp.ChargePointIpConfig, etsCp.ModbusClientId,
						new CurrentLimits(new CurrentValue(Convert.ToDouble(etsCp.LoadCurrentMinAmpere), CurrentUnit.Ampere), new CurrentValue(Convert.ToDouble(etsCp.LoadCurrentMaxAmpere), CurrentUnit.Ampere)),
						errorCallbackFuncs, chargingCompletedMonitoring);

				case ChargePointType.mennekesAmedioProfessional_V_5_12:
					return new ChargePointMennekes_Professional(slot, etsCp.ChargePointIpConfig, etsCp.ModbusClientId,
						new CurrentLimits(new CurrentValue(Convert.ToDouble(etsCp.LoadCurrentMinAmpere), CurrentUnit.Ampere), new CurrentValue(Convert.ToDouble(etsCp.LoadCurrentMaxAmpere), CurrentUnit.Ampere)),
						errorCallbackFuncs, chargingCompletedMonitoring);

				case ChargePointType.stoehrBaseLineRTU:
					return new ChargePointStoehr(slot, etsCp.ModbusClientId,
						new CurrentLimits(new CurrentValue(Convert.ToDouble(etsCp.LoadCurrentMinAmpere), CurrentUnit.Ampere), new CurrentValue(Convert.ToDouble(etsCp.LoadCurrentMaxAmpere), CurrentUnit.Ampere)),
						errorCallbackFuncs);

				case ChargePointType.stoehrDesignLineRTU:
					return new ChargePointStoehr(slot, etsCp.ModbusClientId,
						new CurrentLimits(new CurrentValue(Convert.ToDouble(etsCp.LoadCurrentMinAmpere), CurrentUnit.Ampere), new CurrentValue(Convert.ToDouble(etsCp.LoadCurrentMaxAmpere), CurrentUnit.Ampere)),
						errorCallbackFuncs);

				case ChargePointType.stoehrDesignTowerRTU:
					return new ChargePointStoehr(slot, etsCp.ModbusClientId,
						new CurrentLimits(new CurrentValue(Convert.ToDouble(etsCp.LoadCurrentMinAmpere), CurrentUnit.Ampere), new CurrentValue(Convert.ToDouble(etsCp.LoadCurrentMaxAmpere), CurrentUnit.Ampere)),
						errorCallbackFuncs);

				case ChargePointType.vallanexEnergyControl:
					var temperatureWarning = new TemperatureValue(Convert.ToDouble(etsCp.TemperatureWarning), TemperatureUnit.DegCelsius);
					return new ChargePointVallanexEnergyControl(slot, etsCp.ModbusClientId,
						new CurrentLimits(new CurrentValue(Convert.ToDouble(etsCp.LoadCurrentMinAmpere), CurrentUnit.Ampere), new CurrentValue(Convert.ToDouble(etsCp.LoadCurrentMaxAmpere), CurrentUnit.Ampere)),
						new TemperatureWarningLimits(temperatureWarning - 1, temperatureWarning), errorCallbackFuncs, chargingCompletedMonitoring);

				case ChargePointType.alfenEveSingleSLine:
				case ChargePointType.alfenEveSingleProLline:
					var tempEveWarning = new TemperatureValue(Convert.ToDouble(etsCp.TemperatureWarning), TemperatureUnit.DegCelsius);
					// Slots with the same IP config share one Alfen object, and each slot gets its
					// own instance from it at a fixed Modbus address.
					return GetMultiPointInstance(etsCp.ChargePointIpConfig, ip => new MultiChargePointAlfen(ip))
						.CreateInstance(slot, ModbusIndividualAddress.AlfenEve,
							new CurrentLimits(new CurrentValue(Convert.ToDouble(etsCp.LoadCurrentMinAmpere), CurrentUnit.Ampere), new CurrentValue(Convert.ToDouble(etsCp.LoadCurrentMaxAmpere), CurrentUnit.Ampere)),
							new TemperatureWarningLimits(tempEveWarning - 1, tempEveWarning), errorCallbackFuncs, chargingCompletedMonitoring);

				case ChargePointType.eweGoWallboxSmartLight:
				case ChargePointType.eweGoWallboxSmart:
					return new ChargePointEweGoSmart(slot, etsCp.ChargePointIpConfig, etsCp.ModbusClientId, new CurrentLimits(new CurrentValue(Convert.ToDouble(etsCp.LoadCurrentMinAmpere), CurrentUnit.Ampere), new CurrentValue(Convert.ToDouble(etsCp.LoadCurrentMaxAmpere), CurrentUnit.Ampere)),
						errorCallbackFuncs, chargingCompletedMonitoring);

				default:
					throw new ArgumentOutOfRangeException();
			}
		}


		/// <summary>
		/// Matches by IPConfig.Equals. The factory delegate runs only when no stored object has an
		/// equal config, and its result is stored for later slots.
		/// </summary>
		private IMultiChargePoint GetMultiPointInstance(IPConfig ipConfig, Func<IPConfig, IMultiChargePoint> createNewMultiChargePoint)
		{
			var multiChargePoint = _multiChargePointStore.FirstOrDefault(entry => ipConfig.Equals(entry.IpConfig));
			if (multiChargePoint == null)
			{
				multiChargePoint = createNewMultiChargePoint(ipConfig);
				_multiChargePointStore.Add(multiChargePoint);
			}

			return multiChargePoint;
		}


		/// <summary>
		/// CreateChargePoints relies on this to choose between client id checks and IP config
		/// checks. A type outside these lists throws inside its try block, so that slot is recorded
		/// as failed.
		/// </summary>
		private static TransportType GetTransportType(ETSConfiguration.EtsChargePoint etsCp)
		{
			switch (etsCp.ChargePointType)
			{
				case ChargePointType.ablEMH1_1W2201:
				case ChargePointType.ablEMH1_1W1121:
				case ChargePointType.ablEMH1_1W2221:
				case ChargePointType.ablEMH1_basic_1W2208:
				case ChargePointType.stoehrBaseLineRTU:
				case ChargePointType.stoehrDesignLineRTU:
				case ChargePointType.stoehrDesignTowerRTU:
				case ChargePointType.vallanexEnergyControl:
					return TransportType.Serial;

				case ChargePointType.abbEvLunicProS_V3_10_16:
				case ChargePointType.abbEvLunicProM_V1_11:
				case ChargePointType.ebeeAll_V5_12:
				case ChargePointType.kebaKeContactP30CSeries_V3_10_16:
				case ChargePointType.kebaKeContactP30XSeries_V1_11:
				case ChargePointType.mennekesAmtronXtra:
				case ChargePointType.mennekesAmtronPremium:
				case ChargePointType.mennekesAmtronProfessional_V_5_12:
				case ChargePointType.mennekesAmedioProfessional_V_5_12:
				case ChargePointType.mennekesAmtronChargeControl11:
				case ChargePointType.mennekesAmtronChargeControl11C2:
				case ChargePointType.alfenEveSingleSLine:
				case ChargePointType.alfenEveSingleProLline:
				case ChargePointType.eweGoWallboxSmartLight:
				case ChargePointType.eweGoWallboxSmart:
					return TransportType.IP;

				case ChargePointType.Unknown:
					return TransportType.Unknown;

				default:
					throw new ArgumentOutOfRangeException("Unknown ChargePointType");
			}
		}
		
		/// <summary>
		/// Goes through every CoChargePoint member and adds the slot offset to its value. Web page
		/// COs are always included, and the others are included only if the predicate accepts the
		/// offset number.
		/// </summary>
		private List<uint> GetActiveChargePointCo(uint coNumberOffset)
		{
			var activeList = new List<uint>();

			foreach (CoChargePoint coItem in Enum.GetValues(typeof(CoChargePoint)))
			{
				if (WebPageCOs.Contains(coItem) || _isCoActivePredicate((uint)(coItem) + coNumberOffset))
				{
					activeList.Add((uint)(coItem) + coNumberOffset);
					Logger.Debug($"     active CO found: {(uint)(coItem) + coNumberOffset} ({coItem:G})");
				}
			}

			return activeList;
		}
	}
}

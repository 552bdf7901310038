/*
 * Maps a pair of device-reported states, an AmtronState and a ChargepointState, to one
 * ChargePointStatus. The outer switch on the AmtronState decides first. For Pause, Charging, Idle
 * and StandbyConnect, an inner switch on the ChargepointState refines the result. Error,
 * StandbyAuthorize and Terminated are settled by the AmtronState alone. In every inner switch Il
 * yields Error, and any pair that no case matches is logged at debug level and reported as
 * Illegal. The class holds no state, so calls need no particular order.
 */
using log4net;

namespace ChargePoint.Implementations
{
	public class ChargePointMennekes_XtraPremium_ChargePointStateEvaluator
	{
		/// <summary>
		/// Static and shared by every call, and used only for the debug lines about unmatched state
		/// pairs.
		/// </summary>
		private static readonly ILog Logger = LogManager.GetLogger(typeof(ChargePointMennekes_XtraPremium_ChargePointStateEvaluator).FullName);

		/// <summary>
		/// Example: Charging with C2 returns Charging, while Pause with C2 falls to the inner
		/// default and returns Illegal, because Pause accepts only the suffix-1 states.
		/// </summary>
		public static ChargePointStatus ParseChargePointStatus(ChargePointMennekes_XtraPremium.ChargepointState chargepointState, ChargePointMennekes_XtraPremium.AmtronState amtronState)
		{
			switch (amtronState)
			{
				// Only B1, C1 and D1 count as Interrupted here, and the A states and the suffix-2
				// states fall through to Illegal.
				case ChargePointMennekes_XtraPremium.AmtronState.Pause:
					switch (chargepointState)
					{
						case ChargePointMennekes_XtraPremium.ChargepointState.B1:
						case ChargePointMennekes_XtraPremium.ChargepointState.C1:
						case ChargePointMennekes_XtraPremium.ChargepointState.D1:
							return ChargePointStatus.Interrupted;
						case ChargePointMennekes_XtraPremium.ChargepointState.Il:
							return ChargePointStatus.Error;
						default:
							Logger.Debug($"Unknown or illegal Chargepoint / Amtron-State: {chargepointState:g} / {amtronState:g}");
							return ChargePointStatus.Illegal;
					}
				// Suffix 1 and suffix 2 of each letter map alike, so B1 and B2 both give
				// PluggedIn. A1 and A2 are not listed and end in Illegal.
				case ChargePointMennekes_XtraPremium.AmtronState.Charging:
					switch (chargepointState)
					{
						case ChargePointMennekes_XtraPremium.ChargepointState.B1:
						case ChargePointMennekes_XtraPremium.ChargepointState.B2:
							return ChargePointStatus.PluggedIn;
						case ChargePointMennekes_XtraPremium.ChargepointState.C1:
						case ChargePointMennekes_XtraPremium.ChargepointState.C2:
							return ChargePointStatus.Charging;
						case ChargePointMennekes_XtraPremium.ChargepointState.D1:
						case ChargePointMennekes_XtraPremium.ChargepointState.D2:
							return ChargePointStatus.ChargingAndVentilation;
						case ChargePointMennekes_XtraPremium.ChargepointState.Il:
							return ChargePointStatus.Error;
						default:
							Logger.Debug($"Unknown or illegal Chargepoint / Amtron-State: {chargepointState:g} / {amtronState:g}");
							return ChargePointStatus.Illegal;
					}
				// Returned without looking at the ChargepointState and without logging.
				case ChargePointMennekes_XtraPremium.AmtronState.Error:
					return ChargePointStatus.Error;
				case ChargePointMennekes_XtraPremium.AmtronState.Idle:
					// Idle accepts only A1 and A2, so a B, C or D state together with Idle is
					// treated as Illegal.
					switch (chargepointState)
					{
						case ChargePointMennekes_XtraPremium.ChargepointState.A1:
						case ChargePointMennekes_XtraPremium.ChargepointState.A2:
							return ChargePointStatus.Available;
						case ChargePointMennekes_XtraPremium.ChargepointState.Il:
							return ChargePointStatus.Error;
						default:
							Logger.Debug($"Unknown or illegal Chargepoint / Amtron-State: {chargepointState:g} / {amtronState:g}");
							return ChargePointStatus.Illegal;
					}
				case ChargePointMennekes_XtraPremium.AmtronState.StandbyAuthorize:
					return ChargePointStatus.ManualStartupRequired;
				case ChargePointMennekes_XtraPremium.AmtronState.StandbyConnect:
					// Works like Idle, except that B1 and B2 also pass and give PluggedIn.
					switch (chargepointState)
					{
						case ChargePointMennekes_XtraPremium.ChargepointState.A1:
						case ChargePointMennekes_XtraPremium.ChargepointState.A2:
							return ChargePointStatus.Available;
						case ChargePointMennekes_XtraPremium.ChargepointState.B1:
						case ChargePointMennekes_XtraPremium.ChargepointState.B2:
							return ChargePointStatus.PluggedIn;
						case ChargePointMennekes_XtraPremium.ChargepointState.Il:
							return ChargePointStatus.Error;
						default:
							Logger.Debug($"Unknown or illegal Chargepoint / Amtron-State: {chargepointState:g} / {amtronState:g}");
							return ChargePointStatus.Illegal;
					}
				case ChargePointMennekes_XtraPremium.AmtronState.Terminated:
					return ChargePointStatus.Terminated;
				// Catches AmtronState values outside the named cases, such as an undefined number
				// cast to the enum.
				default:
					Logger.Debug($"Unknown or illegal Chargepoint / Amtron-State: {chargepointState:g} / {amtronState:g}");
					return ChargePointStatus.Illegal;
			}
		}
	}
}

/*
 * Defines the communication object (CO) numbers for charge point, dynamic load management and
 * gateway functions, and a struct that groups the gateway error handler with one error handler per
 * charge point. Each enum sets its numbers explicitly, so reordering members does not renumber the
 * COs.
 */
using ChargePoint;
using ChargePoint.Interfaces;
using ErrorHandler;

namespace EChargeIIApp
{
    /// <summary>
    /// Charge point CO numbers run from 50 to 99, with gaps at 57–58 and 85–93. The first value
    /// equals EtsConfiguration.ChargePointCommunicationObjectOffset, and
    /// IChargePointFactory.GetChargePointForCo returns a member of this enum for a CO.
    /// </summary>
    public enum CoChargePoint
    {
        CoStatusChargePointState = 50,
        CoStatusElectricVehicleConnected = 51,
        CoStatusElectricVehicleCharging = 52,
        CoStatusChargingCompleted = 53,
        CoControlStartStopLoading = 54,
        CoControlChargingInterruption = 55,
        CoStatusChargingInterruption = 56,
        CoControlUnlockPlug = 59,
        CoControlChargeCurrentSetpoint = 60,
        CoStatusChargeCurrentSetpoint = 61,
        CoStatusChargeCurrentSum = 62,
        CoStatusChargeCurrentL1 = 63,
        CoStatusChargeCurrentL2 = 64,
        CoStatusChargeCurrentL3 = 65,
        CoStatusChargePowerSum = 66,
        CoStatusChargePowerL1 = 67,
        CoStatusChargePowerL2 = 68,
        CoStatusChargePowerL3 = 69,
        CoStatusChargeEnergySum = 70,
        CoStatusChargeEnergyL1 = 71,
        CoStatusChargeEnergyL2 = 72,
        CoStatusChargeEnergyL3 = 73,
        CoStatusChargeEnergyLastCharge = 74,
        CoStatusChargeEnergyTotal = 75,
        CoStatusChargeStartTime = 76,
        CoStatusChargeEndTime = 77,
        CoStatusChargeDuration = 78,
        CoStatusElectricVehicleId = 79,
        CoStatusChargePointSerialNumber = 80,
        CoStatusChargePointFirmwareVersion = 81,
        CoStatusInternalTemperature = 82,
        CoStatusTemperatureAlert = 83,
        CoStatusRFIDTag = 84,
        CoStatusErrorActive = 94,
        CoStatusLastErrorMessage = 95,
        CoStatusErrorMessage1 = 96,
        CoStatusErrorMessage2 = 97,
        CoStatusErrorMessage3 = 98,
        CoStatusErrorMessage4 = 99,
    }

    /// <summary>
    /// Load management COs 10–13 and 20 lie below the charge point range, so the two ranges don't
    /// overlap.
    /// </summary>
    public enum CoDynamicLoadManagement
    {
        CoControlCurrentPowerL1 = 10,
        CoControlCurrentPowerL2 = 11,
        CoControlCurrentPowerL3 = 12,
        CoControlActivePeakConsumptionDevice = 13,
        CoControlSmartMeterMonitoring = 20
    }

    /// <summary>
    /// Gateway COs 1, 2, 8 and 9 lie below the load management range.
    /// </summary>
    public enum CoGateway
    {
        CoControlDistributionSystemOperatorInterruption = 1,
        CoStatusDistributionSystemOperatorInterruption = 2,
        CoStatusGatewayErrorActive = 8,
        CoStatusGatewayLastErrorMessage = 9
    }

    /// <summary>
    /// As a struct, a default instance has both fields null, so ChargePoints must be assigned
    /// before it is indexed.
    /// </summary>
    public struct EChargeIIErrorHandlers
    {
        public IErrorHandlerGateway Gateway;
        public IErrorHandlerChargePoint[] ChargePoints;
    }
}

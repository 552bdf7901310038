// ReSharper disable UnusedMember.Global

namespace EChargeIIApp
{
    /// <summary>
    /// Each value packs a manufacturer code into the upper 16 bits and a model code into the lower
    /// 16 bits. For example, (5 &lt;&lt; 16) + 4 = 327684 for mennekesAmedioProfessional_V_5_12.
    /// EtsConfiguration.ReadChargePointParameter builds the value the same way from two parameters,
    /// so manufacturer/model pairs not listed here become undefined enum values. Unknown is 0.
    /// </summary>
    public enum ChargePointType
    {
        Unknown = 0,

        abbEvLunicProS_V3_10_16 = (1 << 16) + 1,
        abbEvLunicProM_V1_11 = (1 << 16) + 2,
        
        ablEMH1_1W2201 = (2 << 16) + 1,
        ablEMH1_1W1121 = (2 << 16) + 2,
        ablEMH1_1W2221 = (2 << 16) + 3,
        ablEMH1_basic_1W2208 = (2 << 16) + 4,
        
        ebeeAll_V5_12 = (3 << 16) + 1,
        
        kebaKeContactP30CSeries_V3_10_16 = (4 << 16) + 1,
        kebaKeContactP30XSeries_V1_11 = (4 << 16) + 2,

        mennekesAmtronXtra = (5 << 16) + 1,
        mennekesAmtronPremium = (5 << 16) + 2,
        mennekesAmtronProfessional_V_5_12 = (5 << 16) + 3,
        mennekesAmedioProfessional_V_5_12 = (5 << 16) + 4,
        mennekesAmtronChargeControl11 = (5 << 16) + 5,
        mennekesAmtronChargeControl11C2 = (5 << 16) + 6,

        stoehrBaseLineRTU = (6 << 16) + 1,
        stoehrDesignLineRTU = (6 << 16) + 2,
        stoehrDesignTowerRTU = (6 << 16) + 3,

        vallanexEnergyControl = (7 << 16) + 1,

        alfenEveSingleSLine = (8 << 16) + 1,
        alfenEveSingleProLline = (8 << 16) + 2,

        eweGoWallboxSmartLight = (9 << 16) + 1,
        eweGoWallboxSmart = (9 << 16) + 2
    }
}

/*
 * Keys of SendingBehaviors.Type, each given its own interval and sending type.
 */
namespace EChargeIIApp.ETSConfiguration
{
    public enum SendingBehaviorType
    {
        CurrentPowerEnergy = 0,
        Temperature        = 1,
        Error              = 2
    }
}

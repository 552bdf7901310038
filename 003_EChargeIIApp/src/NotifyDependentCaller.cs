/*
 * Option passed to IKnxValueSender.SetupValue; Disabled is 0, the default value.
 */
namespace EChargeIIApp
{
    public enum NotifyDependentCaller
    {
        Disabled = 0,
        Enabled = 1
    }
}

/*
 * Three logging modes; None is 0, the default of an unset field.
 */
namespace EChargeIIApp.Tools
{
    public enum ValueLogType
    {
        None = 0,
        ChangedOnly = 1,
        Always = 2,
    }
}

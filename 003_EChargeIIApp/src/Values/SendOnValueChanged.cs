/*
 * Two-state switch; Disabled is 0, the default of an unset field.
 */
namespace EChargeIIApp.Values
{
    public enum SendOnValueChanged
    {
        Disabled = 0,
        Enabled = 1,
    }
}

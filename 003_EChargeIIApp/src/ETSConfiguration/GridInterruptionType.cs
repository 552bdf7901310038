/*
 * Raw parameter values 0 and 6 map to these enum values 0 and 1.
 */
namespace EChargeIIApp.ETSConfiguration
{
    public enum GridInterruptionType
    {
        Interrupt0A = 0,
        Interrupt6A = 1
    }
}

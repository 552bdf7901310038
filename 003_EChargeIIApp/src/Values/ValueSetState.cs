/*
 * Undefined is implicitly 0 and the default; the later members follow as 1 to 3.
 */
namespace EChargeIIApp.Values
{
    public enum ValueSetState
    {
        Undefined,
        ChangedInternal,
        ChangedKnx,
        Unchanged
    }
}

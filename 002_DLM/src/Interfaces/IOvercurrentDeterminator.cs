/*
 * Contract that decides an overcurrent state from a protection mode, a base current and a charge
 * point reading sum.
 */
using DLM.Events;
using UnitValues;

namespace DLM.Interfaces
{
    public interface IOvercurrentDeterminator
    {
        OvercurrentState Evaluate(
            OvercurrentProtectionMode mode,
            CurrentValue baseCurrent,
            CurrentValue chargePointReadingSum);
    }
}

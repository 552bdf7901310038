using System.Collections.Generic;
using EChargeIIApp.Values;

namespace EChargeIIApp
{
    /// <summary>
    /// A dependent CO is sent only while the last set state of CoNumber is one of AllowedStates.
    /// </summary>
    public class KnxValueSetCoFilter
    {
        public KnxValueSetCoFilter(uint coNumber, List<ValueSetState> allowedStates)
        {
            CoNumber = coNumber;
            AllowedStates = allowedStates;
        }

        public uint CoNumber { get; }

        public List<ValueSetState> AllowedStates { get; }
    }
}

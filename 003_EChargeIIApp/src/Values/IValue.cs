using System;

namespace EChargeIIApp.Values
{
    /// <summary>
    /// Holds a value with registered object callbacks; SetValue returns a ValueSetState.
    /// </summary>
    public interface IValue
    {
        void AddCallback(Action<object> cb);
        ValueSetState SetValue(object newVal);
    }
}

/*
 * Contract for registering an initial value per CO number, optionally with log settings and
 * dependent notification, and then setting it. SetValue returns a ValueSetState, and the event
 * carries KnxValueSentEventArgs.
 */
using System;

namespace EChargeIIApp
{
    public interface IKnxValueSender
    {
        void SetupValue(uint coNumber, Values.IValue initialValue);
        void SetupValue(uint coNumber, Values.IValue initialValue, Tools.ValueLogSettings valueLogSettings);
        void SetupValue(uint coNumber, Values.IValue initialValue, Tools.ValueLogSettings valueLogSettings, NotifyDependentCaller notifyDependentCaller);
        Values.ValueSetState SetValue(uint coNumber, object value);
        event EventHandler<KnxValueSentEventArgs> RaiseKnxValueSentEvent;
    }
}

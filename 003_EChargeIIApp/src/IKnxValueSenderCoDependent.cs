/*
 * Contract for attaching a KnxValueSetCoFilter to a CO number, setting its value and handling
 * sent-value events.
 */
namespace EChargeIIApp
{
    public interface IKnxValueSenderCoDependent
    {
        void SetupDependencies(uint coNumber, KnxValueSetCoFilter knxValueSetCoFilter);

        Values.ValueSetState SetValue(uint coNumber, object value);

        void OnRaiseKnxValueSentEvent(KnxValueSentEventArgs e);
    }
}

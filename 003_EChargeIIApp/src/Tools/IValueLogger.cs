/*
 * Stores log settings per CO number, then logs a value together with its ValueSetState.
 */
namespace EChargeIIApp.Tools
{
    public interface IValueLogger
    {
        void SetupLogSettings(uint coNumber, ValueLogSettings logSettings);
        void ExecuteLog(uint coNumber, object value, EChargeIIApp.Values.ValueSetState valueSetState);
    }
}

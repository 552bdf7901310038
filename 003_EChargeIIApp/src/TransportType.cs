/*
 * Internal to this assembly. Unknown is 2, so an unset field reads as Serial.
 */
namespace EChargeIIApp
{
    internal enum TransportType
    {
        Serial  = 0,
        IP      = 1,
        Unknown = 2
    }
}

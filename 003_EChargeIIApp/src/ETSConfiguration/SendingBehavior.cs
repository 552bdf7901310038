namespace EChargeIIApp.ETSConfiguration
{
    /// <summary>
    /// How a group of values is sent; the interval is in s.
    /// </summary>
    public class SendingBehavior
    {
        public uint Interval;
        public EtsConfiguration.CoSendingType SendingType;
    }
}

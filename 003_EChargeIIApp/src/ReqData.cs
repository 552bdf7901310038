namespace EChargeIIApp
{
    /// <summary>
    /// One value received from the bus, queued for the request handler.
    /// </summary>
    public class ReqData
    {
        public ReqData(uint reqId, uint co, object value)
        {
            ReqId = reqId;
            CO = co;
            Value = value;
        }

        public uint ReqId { get; }

        public uint CO { get; }

        public object Value { get; }
    }
}

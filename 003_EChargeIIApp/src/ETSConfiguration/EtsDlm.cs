namespace EChargeIIApp.ETSConfiguration
{
    /// <summary>
    /// The load management parameters; value type held in a field like EtsCommon.
    /// </summary>
    public struct EtsDlm
    {
        /// <summary>
        /// 1-based slot; 0 = none.
        /// </summary>
        public byte PrioritizedChargePoint;
        public EtsConfiguration.DlmConnectionPhase ConnectionPhase;
        public bool IsEnabled;
        /// <summary>
        /// Fuse in A.
        /// </summary>
        public byte Nh1Fuse;
        /// <summary>
        /// Reserve in percent of the fuse.
        /// </summary>
        public byte LoadReserve;
        public EtsConfiguration.DlmMeterType MeterType;
        public byte MeterTypeDptCode;
        /// <summary>
        /// Meter monitoring timeout in s.
        /// </summary>
        public int MeterHeartbeatInterval;
        /// <summary>
        /// True when the meter heartbeat CO is required.
        /// </summary>
        public bool MeterMonitorObject;
    }
}

// Small replacement for the host's app loader API (IIscAppConnector), which can't be had here.
using System.Net;

namespace IIscAppLoaderInterfaces
{
    /// <summary>
    /// The host side an app talks to; called from many threads.
    /// </summary>
    public interface IIscAppConnector
    {
        /// <summary>
        /// Sends the value on the CO to the bus.
        /// </summary>
        void WriteValue(uint coId, object value);

        /// <summary>
        /// True if the CO is linked on the bus.
        /// </summary>
        bool IsCoActive(uint coId);

        void SetRunLedCode(int code);

        /// <summary>
        /// The ETS number parameter; 0 if not set.
        /// </summary>
        int ReadNumberParameter(uint number);

        /// <summary>
        /// The ETS IP parameter; 0.0.0.0 if not set.
        /// </summary>
        IPAddress ReadIpParameter(uint number);

        /// <summary>
        /// Asks the bus for the CO's value; the answer comes back through IIscAppV2.OnValueReceived.
        /// </summary>
        void RequestValueRead(uint coId);
    }
}

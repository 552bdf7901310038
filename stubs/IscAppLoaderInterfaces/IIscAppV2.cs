// Small replacement for the host's app loader API (IIscAppV2), which can't be had here.
namespace IIscAppLoaderInterfaces
{
    /// <summary>
    /// An app the host loads: the host calls Init, then Run, hands bus values in through
    /// OnValueReceived and calls Exit at the end.
    /// </summary>
    public interface IIscAppV2
    {
        void Init(IIscAppConnector connector);

        void Run();

        void Exit();

        /// <summary>
        /// A value received from the bus for the CO, or the answer to RequestValueRead.
        /// </summary>
        void OnValueReceived(uint coId, object value, uint reqCounter);

        object GetValue(uint coId, uint reqCounter);
    }
}

/*
 * Callback through which an IReceivingQueue hands over one ReqData.
 */
namespace EChargeIIApp
{
    public interface IReceivingQueueHandler
    {
        void HandleRequest(ReqData reqData);
    }
}

/*
 * Dispatch-side inspector that leaves requests and replies untouched. AfterReceiveRequest returns
 * null, so BeforeSendReply always receives a null correlation state.
 */
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;

namespace VALNEVIK.Huxley.ServiceModel.Common
{
    public class DebugDispatchMessageInspector : IDispatchMessageInspector
    {
        public object AfterReceiveRequest(ref Message request, IClientChannel channel,
                                          InstanceContext instanceContext)
        {
            return null;
        }

        public void BeforeSendReply(ref Message reply, object correlationState) { }
    }
}

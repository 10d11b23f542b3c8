/*
 * Stamps every outgoing client request with the ARL client user-agent header through the
 * SetArlClientUserAgentHeader extension, keeping no correlation state and leaving replies
 * untouched.
 */
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;
using VALNEVIK.Huxley.Utilities;

namespace VALNEVIK.Huxley.ServiceModel
{
    public class ArlClientUserAgentMessageInspector : IClientMessageInspector
    {
        public object BeforeSendRequest(ref Message request, IClientChannel channel)
        {
            request.SetArlClientUserAgentHeader();
            return null;
        }

        public void AfterReceiveReply(ref Message reply, object correlationState)
        {
        }
    }
}

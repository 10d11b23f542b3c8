using System;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;
using System.Xml;
using VALNEVIK.Huxley.ServiceModel.Serialization;
using VALNEVIK.Huxley.Utilities;

namespace VALNEVIK.Huxley.ServiceModel.ErrorHandling
{
    /// <summary>
    /// Handles messages that come back off the wire.
    /// 
    /// Looks at serverside generated exceptions and rebuilds them as if they were thrown locally so that clients can 
    /// still catch those exceptions and deal with them sensibly.
    /// </summary>
    public class ExceptionHandingClientMessageInspector : IClientMessageInspector
    {
        /// <summary>
        /// Exception.Data key for the call trace id.
        /// TypedWireExceptionHandlingClientMessageInspector writes the same key.
        /// </summary>
        public const string ArlCallTraceIdExceptionDataKey = "arl_call_trace_id";
        /// <summary>
        /// Inspect an inbound message.  Looking to see if the client raised a fault (exception).  If an exception has 
        /// been raised on the server it will be present in the fault details.  We look for that and extract it.
        /// </summary>
        /// <param name="reply">The reply message.</param>
        /// <param name="correlationState">Correlation Id</param>
        void IClientMessageInspector.AfterReceiveReply(ref System.ServiceModel.Channels.Message reply, object correlationState)
        {
            if (reply.IsFault)
            {
                // A Message can be read only once. The buffer gives one copy to read here and a
                // fresh one to hand back as the reply. int.MaxValue puts no cap on the buffered
                // size.
                MessageBuffer buffer = reply.CreateBufferedCopy(int.MaxValue);
                var message = buffer.CreateMessage();
                reply = buffer.CreateMessage();

                // If the detail is missing, unreadable or not an exception, the fault reply passes
                // on unchanged.
                object deserialisedObject = ReadFaultDetail(message);
	            if (deserialisedObject is Exception exception)
	            {
					// When the server returns somethign unexpected, such as a File.NotFoundException from trying to
					//   load a library, it would write an empty "detail" node and throw an error here.
					// Being able to return the wrapped TargetInvocationException is far better for debugging.
					Exception ex = deserialisedObject as TargetInvocationException;
					// Throw never returns, so the wrapper below is only thrown when there is no
					// inner exception. ExceptionDispatchInfo keeps the server-side stack trace.
					if (ex != null && ex.InnerException != null)
					{
						AttachCallTraceId(ex.InnerException, correlationState);
						ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
					}

					AttachCallTraceId(exception, correlationState);
					ExceptionDispatchInfo.Capture(exception).Throw();
				}
            }
        }

        /// <summary>
        /// Inspect an outbound request and pick up its call trace id as the correlation state.
        /// </summary>
        /// <param name="request">The request that we're sending.</param>
        /// <param name="channel">The channel that we're using to send it.</param>
        /// <returns>The call trace id, or null.</returns>
        object IClientMessageInspector.BeforeSendRequest(ref System.ServiceModel.Channels.Message request, IClientChannel channel)
        {
            // The return value becomes correlationState in AfterReceiveReply. The Guid round trip
            // normalizes the text, so "6F9619FF-8B86-D011-B42D-00C04FC964FF" becomes
            // "6f9619ff-8b86-d011-b42d-00c04fc964ff".
            if (request.TryGetHttpHeader("x-myobarl-calltraceid", out string rawCallTraceId) &&
                Guid.TryParse(rawCallTraceId, out Guid callTraceId))
            {
                return callTraceId.ToString();
            }

            return null;
        }

        private static void AttachCallTraceId(Exception exception, object correlationState)
        {
            string callTraceId = correlationState as string;
            // A missing or unparsable id leaves the exception unchanged.
            if (exception == null || string.IsNullOrWhiteSpace(callTraceId))
            {
                return;
            }

            if (Guid.TryParse(callTraceId, out Guid parsedCallTraceId))
            {
                exception.Data[ArlCallTraceIdExceptionDataKey] = parsedCallTraceId.ToString();
            }
        }

        private static object ReadFaultDetail(Message reply)
        {
            using (XmlDictionaryReader reader = reply.GetReaderAtBodyContents())
            {
                // step reader down past message fault stuff until it is positioned on <detail>
                bool foundDetailNode = false;
                while (reader.Read())
                {
                    // The match ignores case because SOAP 1.1 names the element "detail" and SOAP
                    // 1.2 names it "Detail".
                    if (reader.NodeType == XmlNodeType.Element && reader.LocalName.Equals("detail", StringComparison.InvariantCultureIgnoreCase))
                    {
                        foundDetailNode = true;
                        break;
                    }
                }

                if (!foundDetailNode)
                {
                    return null;
                }

                // now move to first child element of <detail> - this is the object we want to read in
                if (!reader.Read())
                {
                    return null;
                }

                // if an exception has been returned hydrate it
                HuxleyNetDataContractSerializer serializer = new HuxleyNetDataContractSerializer();
                try
                {
                    return serializer.ReadObject(reader);
				}
				catch (FileNotFoundException)
				{
					return null;
				}
            }
        }
    }
}

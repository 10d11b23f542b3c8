/*
 * Gives each WCF operation a session identifier, stored on its OperationContext as an extension so
 * that all code within one operation sees the same value. Current and
 * GetOrCreateFromOperatonContext look the extension up and, when it is absent, build one; the
 * constructor registers that instance. The identifier comes from the call-trace HTTP header of the
 * incoming request, which ArlClientCallTraceMessageInspector sets on outgoing calls, or otherwise
 * from a new GUID.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using VALNEVIK.Huxley.Utilities;

namespace VALNEVIK.Huxley.ServiceModel.Common
{
    public class CallSessionOperationContext : IExtension<OperationContext>
    {
        public string SessionId { get; private set; }

        public static CallSessionOperationContext Current
        {
            // Returns null outside an operation, because OperationContext.Current is then null.
            get { return GetOrCreateFromOperatonContext(OperationContext.Current); }
        }

        public static CallSessionOperationContext GetOrCreateFromOperatonContext(OperationContext operationContext)
        {
            if (operationContext == null)
            {
                return null;
            }
            return operationContext.Extensions.Find<CallSessionOperationContext>() ??
                   new CallSessionOperationContext(operationContext);
        }

        /// <summary>
        /// The constructor registers the instance, so any instance built for a context that has no
        /// extension becomes that context's extension. When one is already present, this instance
        /// stays unregistered and its SessionId stays null.
        /// </summary>
        protected CallSessionOperationContext(OperationContext operationContext)
        {
            if (operationContext == null)
            {
                throw new ArgumentNullException("operationContext");
            }
            if (operationContext.Extensions.Find<CallSessionOperationContext>() != null)
            {
                return;
            }
            operationContext.Extensions.Add(this);
            SessionId = GetCallTraceId(operationContext);            
        }

        private static string GetCallTraceId(OperationContext operationContext)
        {
            RequestContext requestContext = operationContext.RequestContext;
            if (requestContext == null)
            {
                // With no request context there is no header to read, so a fresh GUID is used.
                return Guid.NewGuid().ToString();
            }

            string callTraceId;
            // An empty header value is treated like a missing one and replaced by a GUID.
            if (requestContext.RequestMessage.TryGetHttpHeader("x-myobarl-calltraceid", out callTraceId) &&
                !string.IsNullOrEmpty(callTraceId))
            {
                return callTraceId;
            }
            return Guid.NewGuid().ToString();
        }

        public void Attach(OperationContext owner)
        {
            //nothing to do
        }

        public void Detach(OperationContext owner)
        {
            //nothing to do
        }
    }
}

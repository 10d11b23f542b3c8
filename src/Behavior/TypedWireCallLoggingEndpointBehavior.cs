/*
 * Adds one TypedWireCallLoggingMessageInspector to each client runtime the endpoint builds and
 * passes the configuration helper on, so the inspector checks the setting itself. The binding
 * parameters and the service side are left untouched.
 */
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using VALNEVIK.Huxley.ServiceModel.MessageInspectors;
using VALNEVIK.Huxley.Utilities.Context;

namespace VALNEVIK.Huxley.ServiceModel.Behavior
{
    /// <summary>
    /// Client-only behavior that logs each typed-wire call while ActivateTypedWireCallLogging is on.
    /// </summary>
    public class TypedWireCallLoggingEndpointBehavior : IEndpointBehavior
    {
        private readonly IConfigurationHelper _configurationHelper;

        public TypedWireCallLoggingEndpointBehavior(IConfigurationHelper configurationHelper)
        {
            _configurationHelper = configurationHelper;
        }

        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
        {
            // A new inspector is made for each client runtime. The behavior keeps no state beyond
            // the helper.
            clientRuntime.MessageInspectors.Add(new TypedWireCallLoggingMessageInspector(_configurationHelper));
        }

        /// <summary>
        /// Nothing is added on the dispatch side, so this behavior on a service endpoint has no
        /// effect.
        /// </summary>
        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
        }

        public void Validate(ServiceEndpoint endpoint)
        {
        }
    }
}

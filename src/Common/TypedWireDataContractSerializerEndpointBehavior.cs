/*
 * Endpoint behavior that switches an endpoint to typed-wire handling. It restores the plain
 * DataContractSerializer behavior on each operation and replaces the exception-handling client
 * inspector with the typed-wire one. On the channel dispatcher it replaces ErrorHandler instances
 * with a TypedWireDataContractErrorHandler. Only items already in the collections when it runs are
 * removed, and error handlers of other types stay.
 */
using System.Linq;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

using VALNEVIK.Huxley.ServiceModel.ErrorHandling;

namespace VALNEVIK.Huxley.ServiceModel.Common
{
    public sealed class TypedWireDataContractSerializerEndpointBehavior : IEndpointBehavior
    {
        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
        {
            DataContractSerializerRestore.Restore(endpoint);
        }

        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
        {
            if (clientRuntime == null) return;

            // ToArray takes a snapshot of the matches, because removing items while enumerating
            // the same collection would throw.
            var handlers = clientRuntime.MessageInspectors.OfType<ExceptionHandingClientMessageInspector>().ToArray();
            foreach (var handler in handlers)
            {
                clientRuntime.MessageInspectors.Remove(handler);
            }
            // The type check stops a second application from adding a duplicate inspector.
            if (!clientRuntime.MessageInspectors.OfType<TypedWireExceptionHandlingClientMessageInspector>().Any())
            {
                clientRuntime.MessageInspectors.Add(new TypedWireExceptionHandlingClientMessageInspector());
            }
        }

        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
            // Without a channel dispatcher there is nowhere to attach handlers, so the method does
            // nothing.
            if (endpointDispatcher == null || endpointDispatcher.ChannelDispatcher == null) return;

            var dispatcher = endpointDispatcher.ChannelDispatcher;

            //Remove the error handlers registered by ServiceModelSelfHostNode/ServiceModelServiceNode
            var handlers = dispatcher.ErrorHandlers.OfType<ErrorHandler>().ToArray();
            foreach (var handler in handlers)
            {
                dispatcher.ErrorHandlers.Remove(handler);
            }
            if (!dispatcher.ErrorHandlers.OfType<TypedWireDataContractErrorHandler>().Any())
            {
                dispatcher.ErrorHandlers.Add(new TypedWireDataContractErrorHandler());
            }
        }

        public void Validate(ServiceEndpoint endpoint)
        {}
    }
}

/*
 * Service behavior that gives each endpoint of the service a
 * TypedWireDataContractSerializerEndpointBehavior while binding parameters are gathered. At
 * dispatch time it calls DataContractSerializerRestore.Restore on each endpoint in the service
 * description.
 */
using System.Collections.ObjectModel;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;

namespace VALNEVIK.Huxley.ServiceModel.Common
{
    public sealed class TypedWireDataContractSerializerServiceBehavior : IServiceBehavior
    {
        public void AddBindingParameters(
            ServiceDescription serviceDescription,
            ServiceHostBase serviceHostBase,
            Collection<ServiceEndpoint> endpoints,
            BindingParameterCollection bindingParameters)
        {
            // A null endpoint collection is ignored rather than iterated.
            if (endpoints == null)
                return;
            foreach (var endpoint in endpoints)
            {
                // The Find check stops repeated calls from adding a second copy to an endpoint
                // that already has one.
                if (endpoint.Behaviors.Find<TypedWireDataContractSerializerEndpointBehavior>() == null)
                    endpoint.Behaviors.Add(new TypedWireDataContractSerializerEndpointBehavior());
            }
        }

        public void ApplyDispatchBehavior(
            ServiceDescription serviceDescription,
            ServiceHostBase serviceHostBase)
        {
            // This loop walks serviceDescription.Endpoints, not the collection that was passed to
            // AddBindingParameters.
            foreach (var endpoint in serviceDescription.Endpoints)
            {
                DataContractSerializerRestore.Restore(endpoint);
            }
        }

        public void Validate(
            ServiceDescription serviceDescription,
            ServiceHostBase serviceHostBase)
        {
        }
    }
}

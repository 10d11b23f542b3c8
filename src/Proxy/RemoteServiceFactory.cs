/*
 * Creates client proxies for Huxley services after checking that the contract or its implementor
 * carries [ServiceContract]. GetServiceProxy builds the channel through HuxleyChannelFactory with
 * the endpoint URL, implementor type, service context and shared configuration.
 * GetCollabServiceProxy uses CollaborationChannelFactory with only the contract type, so that type
 * must carry the attribute itself.
 */
using VALNEVIK.Huxley.ServiceModel;
using VALNEVIK.Huxley.Utilities.ServiceContext;

using System;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using VALNEVIK.Huxley.Utilities.Context;

namespace VALNEVIK.Huxley.ServiceModel.Proxy
{
    public class RemoteServiceFactory
	{
		public TService GetServiceProxy<TService>(IServiceContext serviceContext, Type serviceImplementorType, string endPointUrl)
		{
			if (serviceContext == null)
			{
				throw new ArgumentNullException("serviceContext");
			}
            // An empty URL is rejected here, before new Uri would fail on it.
            if (string.IsNullOrEmpty(endPointUrl))
            {
                throw new ArgumentNullException("endPointUrl");
            }

			ValidateServiceInterface(typeof(TService), serviceImplementorType);

            HuxleyChannelFactory cf = new HuxleyChannelFactory(new Uri(endPointUrl), typeof(TService), serviceImplementorType, serviceContext, ConfigurationHelper.Instance);
            return (TService)cf.CreateChannel();
		}

        public TService GetCollabServiceProxy<TService>(IServiceContext serviceContext, string baseAddress)
        {
            ValidateServiceInterface(typeof(TService));
            var cf = new CollaborationChannelFactory<TService>(new Uri(baseAddress), serviceContext);
            return (TService)cf.CreateChannel();
        }
		
		private void ValidateServiceInterface(Type serviceInterfaceType, Type serviceImplementorType = null)
		{
			if (serviceInterfaceType == null)
			{
				throw new ArgumentNullException("serviceInterfaceType");
			}
			
            // The attribute must be declared directly on the type, because inherited attributes
            // are not searched. The check passes when either type has it.
            if (!serviceInterfaceType.GetCustomAttributes(typeof(ServiceContractAttribute), false).Any() && (serviceImplementorType == null || !serviceImplementorType.GetCustomAttributes(typeof(ServiceContractAttribute), false).Any()))
            {
                throw new InvalidOperationException("Neither service contract interface or its implementor is marked with a [ServiceContract] attribute.");
            }
		}
	}
}

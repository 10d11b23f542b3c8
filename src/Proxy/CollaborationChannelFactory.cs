/*
 * Provides a channel factory for a contract known at compile time as TChannel, passing no
 * implementor type, so the service name comes from TChannel's name. It builds a
 * ChannelFactory<TChannel> with a collaboration binding for the identity provider URL read from
 * the cloudClient configuration section. It adds a CollabEndpointBehavior before the base
 * configuration runs, and it picks an "OAuth" endpoint address when the injected OAuth switch is
 * on.
 */
namespace VALNEVIK.Huxley.ServiceModel.Proxy
{
    using System;
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using VALNEVIK.Huxley.IdentityModel;
    using VALNEVIK.Huxley.ServiceModel.Behavior;
    using VALNEVIK.Huxley.ServiceModel.Compression;
    using VALNEVIK.Huxley.Utilities.Context;
    using VALNEVIK.Huxley.Utilities.ServiceContext;

    public class CollaborationChannelFactory<TChannel> : ChannelFactoryBase
    {
        public const string ServiceExtensionFormat = "{0}OAuth.svc";

        private readonly IConfigurationHelper _configurationHelper;
        private readonly IBindingHelper _bindingHelper;

        public CollaborationChannelFactory(Uri webServiceBaseAddress, IServiceContext serviceContext, IConfigurationHelper configurationHelper = null, IBindingHelper bindingHelper = null)
            : base(webServiceBaseAddress, typeof(TChannel), null, serviceContext)
        {
            // Missing helpers default to the shared singletons, so tests can pass their own.
            _configurationHelper = configurationHelper ?? ConfigurationHelper.Instance;
            _bindingHelper = bindingHelper ?? BindingHelper.Instance;
        }

        protected override ChannelFactory GetChannelFactory()
        {
            // Throws a plain Exception when the section is absent or its identity provider URL is
            // empty.
            var configuration = AR.Common.Configuration.CloudClientConfigurationSection.Configuration;

            if (configuration == null)
            {
                throw new Exception("The config file must have a 'cloudClient' section.");
            }

            var valnevikIdentityProviderUrl = configuration.ValnevikIdentityProviderUrl;

            if (string.IsNullOrEmpty(valnevikIdentityProviderUrl))
            {
                throw new Exception("The 'valnevikIdentityProviderUrl' setting must be specified.");
            }

            var binding = _bindingHelper.CreateCollabClientBinding(valnevikIdentityProviderUrl);
            return new ChannelFactory<TChannel>(binding, GetEndpointAddress());
        }

        protected override void ConfigureChannelFactory(ChannelFactory cf)
        {
            // The collab behavior is added first, so it sits ahead of any CachedClientCredentials
            // the base adds in the endpoint's behavior list.
            cf.Endpoint.Behaviors.Add(new CollabEndpointBehavior(ServiceContext, _configurationHelper));
            base.ConfigureChannelFactory(cf);
        }

        protected override IChannel CreateServiceProxyCore()
        {
            // The cast to IChannel works because WCF client channels also implement
            // IClientChannel.
            return (IChannel)((ChannelFactory<TChannel>)ChannelFactory).CreateChannel();
        }

        protected override EndpointAddress GetEndpointAddress()
        {
            // For contract ICustomer, this gives "CustomerOAuth.svc" with the switch on and
            // "Customer.svc" with it off. The switch here comes from the injected helper, while
            // the base ConfigureChannelFactory reads ConfigurationHelper.Instance.
            if (_configurationHelper.GetOAuthFeatureSwitch())
            {
                return new EndpointAddress(new Uri(webServiceBaseAddress + string.Format(ServiceExtensionFormat, GetWebServiceName())));
            }
            else
            {
                return base.GetEndpointAddress();
            }
        }
    }
}

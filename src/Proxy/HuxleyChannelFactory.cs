/*
 * Builds a ChannelFactory<T> for a contract type known only at run time, using reflection, and
 * points every contract at a single GatewayService endpoint. The binding comes from
 * BindingHelper.Instance: the base address is used as the identity provider URL for basic HTTP,
 * network mode or network-mode integration tests, and the configured identity provider URL is used
 * otherwise. Configuration adds a HuxleyEndpointBehavior ahead of the base credential setup, and
 * channels are created by invoking CreateChannel through reflection.
 */
namespace VALNEVIK.Huxley.ServiceModel.Proxy
{
    using System;
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using VALNEVIK.Huxley.ServiceModel.Behavior;
    using VALNEVIK.Huxley.ServiceModel.Compression;
    using VALNEVIK.Huxley.Utilities.Context;
    using VALNEVIK.Huxley.Utilities.ServiceContext;

    public class HuxleyChannelFactory : ChannelFactoryBase
    {
        /// <summary>
        /// Read only in GetEndpointAddress, and only after the Cloud mode check;
        /// ConfigureChannelFactory uses ConfigurationHelper.Instance instead.
        /// </summary>
        private readonly IConfigurationHelper _configurationHelper;

        public HuxleyChannelFactory(Uri webServicesBaseAddress, Type serviceContractType, Type serviceImplementorType, IServiceContext serviceContext, IConfigurationHelper configurationHelper)
            : base(webServicesBaseAddress, serviceContractType, serviceImplementorType, serviceContext)
        {
            _configurationHelper = configurationHelper;
        }

        protected override ChannelFactory GetChannelFactory()
        {
            // Closes ChannelFactory<> over the run-time contract type, for example
            // ChannelFactory<ICustomer>.
            var genericType = typeof(ChannelFactory<>).MakeGenericType(serviceContractType);

            string valnevikIdentityProviderUrl;
            string valnevikIdentityProviderCertificateString = null;

            //If the SOAP binding flag is on, then don't bother with the realm because we'll always be going over basic http (vanilla binding)
            //Same as network mode
            if (BindingHelper.Instance.UseBasicHttpBinding || ServiceContext.Mode == TierMode.Network || BindingHelper.Instance.IntegrationTestsInNetworkMode)
            {
                // In these modes no certificate string is passed, and the service base address
                // stands in as the identity provider URL argument.
                valnevikIdentityProviderUrl = webServiceBaseAddress.OriginalString;
            }
            else
            {
                valnevikIdentityProviderUrl = AR.Common.Configuration.CloudClientConfigurationSection.Configuration.ValnevikIdentityProviderUrl;
                // This cast throws InvalidCastException if a non-network context is not an
                // ICloudContext; the context's IdentityProviderUrl is passed as the certificate
                // string argument.
                valnevikIdentityProviderCertificateString = ((ICloudContext) ServiceContext).IdentityProviderUrl;

                if (string.IsNullOrEmpty(valnevikIdentityProviderUrl))
                {
                    throw new Exception(string.Format("The '{0}' setting must have a value unless '{1}' is true", "valnevikIdentityProviderUrl", "UseBasicHttpBinding"));
                }
            }

            // Activator chooses the ChannelFactory<T>(Binding, EndpointAddress) constructor that
            // matches these two arguments.
            var channelFactory = Activator.CreateInstance(genericType, BindingHelper.Instance.CreateHuxleyClientBinding(valnevikIdentityProviderUrl, valnevikIdentityProviderCertificateString, ServiceContext), GetEndpointAddress());

            return (ChannelFactory)channelFactory;
        }

        protected override void ConfigureChannelFactory(ChannelFactory cf)
        {
            cf.Endpoint.Behaviors.Add( new HuxleyEndpointBehavior(ServiceContext, ConfigurationHelper.Instance));
            base.ConfigureChannelFactory(cf);
        }

        protected override IChannel CreateServiceProxyCore()
        {
            // Type.EmptyTypes selects the parameterless CreateChannel overload out of its several
            // overloads; the first read of ChannelFactory may build the factory.
            return (IChannel)ChannelFactory.GetType().GetMethod("CreateChannel", Type.EmptyTypes).Invoke(ChannelFactory, null);
        }

        protected override EndpointAddress GetEndpointAddress()
        {
            // Cloud mode with the OAuth switch on gives "GatewayServiceOAuth.svc"; every other
            // case gives "GatewayService.svc".
            var endpointName = "GatewayService";
            if (ServiceContext.Mode == TierMode.Cloud && _configurationHelper.GetOAuthFeatureSwitch())
            {
                endpointName += "OAuth";
            }
            return new EndpointAddress(new Uri(webServiceBaseAddress + string.Format(WebServiceExtensionFormat, endpointName)));
        }
    }
}

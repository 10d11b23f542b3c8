/*
 * Extends the gateway channel factory for typed wire services, which are addressed by their own
 * service name rather than GatewayService. Only network mode and cloud mode are supported: network
 * mode reuses the shared Huxley client binding, and cloud mode builds an OAuth binding from the
 * configured identity provider URL. After the inherited configuration, it adds a typed wire
 * serializer behavior and a call logging behavior.
 */
namespace VALNEVIK.Huxley.ServiceModel.Proxy
{
    using System;
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using VALNEVIK.Huxley.ServiceModel.Behavior;
    using VALNEVIK.Huxley.ServiceModel.Common;
    using VALNEVIK.Huxley.ServiceModel.Compression;
    using VALNEVIK.Huxley.Utilities.Context;
    using VALNEVIK.Huxley.Utilities.ServiceContext;
    using VALNEVIK.Huxley.Utilities.ServiceModel.Common;

    public abstract class TypedWireChannelFactory : HuxleyChannelFactory
    {
        /// <summary>
        /// The base constructor has already checked the base address, contract type and context
        /// before these checks run. No implementor type is passed.
        /// </summary>
        protected TypedWireChannelFactory(Uri webServicesBaseAddress, Type serviceContractType, string serviceName, IServiceContext serviceContext, IConfigurationHelper configurationHelper)
            : base(webServicesBaseAddress, serviceContractType, null, serviceContext, configurationHelper)
        {
            if (string.IsNullOrWhiteSpace(serviceName))
            {
                throw new ArgumentException("Typed wire service name is required.", "serviceName");
            }

            if (configurationHelper == null)
            {
                throw new ArgumentNullException("configurationHelper");
            }

            TypedWireServiceName = serviceName;
        }

        /// <summary>
        /// Set once in the constructor and used only to build the endpoint name.
        /// </summary>
        protected string TypedWireServiceName { get; }

        protected override ChannelFactory GetChannelFactory()
        {
            if (ServiceContext == null)
            {
                throw new InvalidOperationException("TypedWire channels require a service context.");
            }

            var genericType = typeof(ChannelFactory<>).MakeGenericType(serviceContractType);

            // Network mode takes the same route as HuxleyChannelFactory: the base address is
            // passed as the identity provider URL argument, with no certificate string.
            if (IsNetworkMode())
            {
                var networkBinding = BindingHelper.Instance.CreateHuxleyClientBinding(webServiceBaseAddress.OriginalString, null, ServiceContext);
                var networkChannelFactory = Activator.CreateInstance(genericType, networkBinding, GetEndpointAddress());
                return (ChannelFactory)networkChannelFactory;
            }

            // Any mode other than Network or Cloud throws here.
            if (ServiceContext.Mode != TierMode.Cloud)
            {
                throw new InvalidOperationException("TypedWire channels support cloud OAuth and network mode only.");
            }

            var cloudContext = ServiceContext as ICloudContext;
            if (cloudContext == null)
            {
                throw new InvalidOperationException("TypedWire channels require an ICloudContext.");
            }

            var valnevikIdentityProviderUrl = AR.Common.Configuration.CloudClientConfigurationSection.Configuration.ValnevikIdentityProviderUrl;

            if (string.IsNullOrEmpty(valnevikIdentityProviderUrl))
            {
                throw new InvalidOperationException("ValnevikIdentityProviderUrl is required for TypedWire OAuth channels.");
            }

            // A new OAuthBindingHelper is built on each call, with the compression setting copied
            // from BindingHelper.Instance.
            var oAuthBindingHelper = new OAuthBindingHelper(BindingHelper.Instance.EnableCompression);
            var binding = oAuthBindingHelper.CreateHuxleyClientBinding(valnevikIdentityProviderUrl, cloudContext.IdentityProviderUrl);

            var channelFactory = Activator.CreateInstance(genericType, binding, GetEndpointAddress());
            return (ChannelFactory)channelFactory;
        }

        /// <summary>
        /// Base configuration runs first, so the endpoint behaviors end up in this order:
        /// HuxleyEndpointBehavior, then any credentials behavior, then the serializer behavior,
        /// then the logging behavior.
        /// </summary>
        protected override void ConfigureChannelFactory(ChannelFactory cf)
        {
            base.ConfigureChannelFactory(cf);
            cf.Endpoint.Behaviors.Add(new TypedWireDataContractSerializerEndpointBehavior());
            cf.Endpoint.Behaviors.Add(new TypedWireCallLoggingEndpointBehavior(ConfigurationHelper.Instance));
        }

        protected override EndpointAddress GetEndpointAddress()
        {
            string endpointName;

            if (IsNetworkMode())
            {
                // In network mode "Payroll" becomes "PayrollService.svc" and "PayrollService"
                // stays as it is. The comparison is ordinal, so "Payrollservice" still gets
                // "Service" appended.
                endpointName = TypedWireServiceName.EndsWith("Service", StringComparison.Ordinal)
                    ? TypedWireServiceName
                    : TypedWireServiceName + "Service";
            }
            else
            {
                // Outside network mode the "OAuth" suffix is always added, with no "Service"
                // suffix, so "Payroll" becomes "PayrollOAuth.svc".
                endpointName = TypedWireServiceName + "OAuth";
            }

            return new EndpointAddress(new Uri(webServiceBaseAddress + string.Format(WebServiceExtensionFormat, endpointName)));
        }

        /// <summary>
        /// Returns false when there is no context instead of throwing.
        /// </summary>
        private bool IsNetworkMode()
        {
            return ServiceContext != null && ServiceContext.Mode == TierMode.Network;
        }
    }
}

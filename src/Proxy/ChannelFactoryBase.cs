/*
 * Builds one WCF ChannelFactory per instance, only on first use, by calling the subclass's
 * GetChannelFactory and then ConfigureChannelFactory, and caches it in a field guarded by a lock.
 * Callers get channels in two ways: CreateChannel wraps this object in a RecoverableRealProxy and
 * returns its transparent proxy, and the explicit IServiceProxyFactory.CreateServiceProxy asks the
 * subclass for a raw channel from the cached factory. When such a raw channel closes, the cached
 * factory is cleared, so the next access builds and configures a new one. The factory's Faulted
 * event is re-raised as this object's Faulted event.
 */
namespace VALNEVIK.Huxley.ServiceModel.Proxy
{
    using System;
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using System.ServiceModel.Description;
    using VALNEVIK.Huxley.IdentityModel;
    using VALNEVIK.Huxley.ServiceModel.Compression;
    using VALNEVIK.Huxley.ServiceModel.TokenCache;
    using VALNEVIK.Huxley.Utilities.Context;
    using VALNEVIK.Huxley.Utilities.ServiceContext;

    public abstract class ChannelFactoryBase : IChannelFactory, IServiceProxyFactory
    {
        /// <summary>
        /// Appended to the base address to form endpoint addresses; for example, the service name
        /// "Customer" becomes "Customer.svc".
        /// </summary>
        public const string WebServiceExtensionFormat = "{0}.svc";
        protected readonly Type serviceContractType;
        protected readonly Type serviceImplementorType;
        /// <summary>
        /// Guards only the one-time creation of channelFactory.
        /// </summary>
        private readonly object ChannelFactoryLocker = new object();
        /// <summary>
        /// Null until the ChannelFactory property is first read, and set back to null whenever a
        /// channel from CreateServiceProxy closes.
        /// </summary>
        private ChannelFactory channelFactory;
        protected readonly Uri webServiceBaseAddress;
        private readonly IServiceContext serviceContext;

        protected abstract ChannelFactory GetChannelFactory();

        protected abstract IChannel CreateServiceProxyCore();

        protected ChannelFactory ChannelFactory
        {
            get
            {
                // Double-checked locking: the outer check skips the lock once a factory exists,
                // and the inner check stops a thread that waited on the lock from building a
                // second factory.
                if (channelFactory == null)
                {
                    lock (ChannelFactoryLocker)
                    {
                        if (channelFactory == null)
                        {
                            // Other threads see the factory only once it is configured.
                            var factory = GetChannelFactory();
                            // Re-raises the factory's fault with this object as the sender, so
                            // subscribers to Faulted never see the WCF factory itself.
                            factory.Faulted += (sender, e) => Faulted?.Invoke(this, e);
                            ConfigureChannelFactory(factory);
                            channelFactory = factory;
                        }
                    }
                }

                return channelFactory;
            }
        }

        /// <summary>
        /// serviceImplementorType may be null, in which case GetWebServiceName falls back to the
        /// contract type's name; the other three arguments throw ArgumentNullException when null.
        /// </summary>
        protected ChannelFactoryBase(Uri webServiceBaseAddress, Type serviceContractType, Type serviceImplementorType, IServiceContext serviceContext)
        {
            if (webServiceBaseAddress == null)
            {
                throw new ArgumentNullException("webServiceBaseAddress");
            }

            if (serviceContractType == null)
            {
                throw new ArgumentNullException("serviceContractType");
            }

            if (serviceContext == null)
            {
                throw new ArgumentNullException("serviceContext");
            }

            this.webServiceBaseAddress = webServiceBaseAddress;
            this.serviceContractType = serviceContractType;
            this.serviceImplementorType = serviceImplementorType;
            this.serviceContext = serviceContext;
        }

        /// <summary>
        /// Subclasses call this after adding their own behaviors. When the OAuth switch from
        /// ConfigurationHelper.Instance is on, nothing is added here. Otherwise client credentials
        /// are set only in Cloud mode.
        /// </summary>
        protected virtual void ConfigureChannelFactory(ChannelFactory cf)
        {
            if (ConfigurationHelper.Instance.GetOAuthFeatureSwitch())
            {
                return;
            }

            if (serviceContext.Mode == TierMode.Cloud)
            {
                SetClientCredentials(cf);
            }
        }

        /// <summary>
        /// Each call builds a new RecoverableRealProxy over the contract type; the generic overload
        /// below only casts its result.
        /// </summary>
        public object CreateChannel()
        {
            return new RecoverableRealProxy(this, serviceContractType, serviceContext).GetTransparentProxy();
        }

        public TService CreateChannel<TService>()
        {
            return (TService)CreateChannel();
        }

        public Type ServiceContractType
        {
            get { return serviceContractType; }
        }

        public IServiceContext ServiceContext
        {
            get { return serviceContext; }
        }

        public event EventHandler Faulted;

        /// <summary>
        /// The subclass creates the channel from the cached ChannelFactory property, so this call
        /// may itself build and configure the factory.
        /// </summary>
        IChannel IServiceProxyFactory.CreateServiceProxy()
        {
            var channel = CreateServiceProxyCore();
            // Mono closes the factory's channel stack with any one of its channels, so the next
            // channel gets a new factory.
            channel.Closed += (sender, e) => channelFactory = null;
            return channel;
        }

        /// <summary>
        /// The implementor type's name takes priority. Otherwise "IIntCustomer" becomes "Customer",
        /// because every "IInt" is removed, and "ICustomer" becomes "Customer", because only its
        /// first character is dropped.
        /// </summary>
        protected string GetWebServiceName()
        {
            //Use the service implementor type if it's provided.
            if (serviceImplementorType != null)
            {
                return serviceImplementorType.Name;
            }

            return serviceContractType.Name.StartsWith("IInt") ? serviceContractType.Name.Replace("IInt", string.Empty) : serviceContractType.Name.Substring(1);
        }

        /// <summary>
        /// Requires an ICloudContext and throws if the context is not one. Any existing
        /// ClientCredentials behavior is removed and wrapped by a CachedClientCredentials whose
        /// token cache key is the context's cache key followed by the endpoint authority, so "k1"
        /// and "host:443" give "k1host:443".
        /// </summary>
        private void SetClientCredentials(ChannelFactory cf)
        {
            // Set the download credentials.
            var cloudContext = ServiceContext as ICloudContext;

            if (cloudContext == null)
            {
                throw new ArgumentNullException("cloudContext", "ServiceContext is not a cloud context.");
            }

            var previousClientCredentialsBehavior = cf.Endpoint.Behaviors.Remove<ClientCredentials>();
            var behavior = new CachedClientCredentials(SecurityTokenCacheFactory.GetSecurityTokenCache(cloudContext.GetCacheKey() + cf.Endpoint.Address.Uri.Authority), previousClientCredentialsBehavior);
            cf.Endpoint.Behaviors.Add(behavior);
            cf.Credentials.UserName.UserName = cloudContext.MyUsername;
            cf.Credentials.UserName.Password = cloudContext.MyPassword;

            // Request parameters are added only when the binding is a CustomBinding over
            // WS2007FederationHttpBinding and a company file is set; a missing login session id is
            // sent as an empty string.
            var binding = cf.Endpoint.Binding as CustomBinding<WS2007FederationHttpBinding>;
            if (binding != null)
            {
                if (cloudContext.CompanyFileId != null)
                {
                    var loginSessionId = cloudContext.LoginSessionId.HasValue ? cloudContext.LoginSessionId.Value.ToString() : string.Empty;
                    ClaimConstants.AddRequestParameters(binding.InnerBinding, cloudContext.CompanyFileId.Value, cloudContext.CompanyFileUsername, cloudContext.CompanyFilePassword, loginSessionId, cloudContext.MyUserId.Value, cloudContext.ApplicationLicenceXml);
                }
            }

            // Stops WCF from prompting the user interactively for credentials.
            cf.Credentials.SupportInteractive = false;
        }

        protected virtual EndpointAddress GetEndpointAddress()
        {
            // The name is appended to the base address with no separator, so the base address must
            // end with "/"; for example, a base ending in "/" plus "Customer" gives
            // ".../Customer.svc".
            return new EndpointAddress(new Uri(webServiceBaseAddress + string.Format(WebServiceExtensionFormat, GetWebServiceName())));
        }
    }
}

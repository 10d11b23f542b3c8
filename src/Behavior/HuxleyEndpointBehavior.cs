/*
 * Configures both ends of a service endpoint. Binding parameters get serializer replacement and
 * fault-reply handling, and the dispatch side gets error handling from HuxleyBehaviorBase. On the
 * client side, cloud-client mode with OAuth switched on puts an OAuth inspector first in the
 * chain. That inspector is backed by an OAuth authenticator, an IDAM authenticator and a
 * company-file authenticator that builds an STS channel through a factory lambda. The call-trace,
 * network-mode and error inspectors are added in every mode.
 */
using System;
using System.Configuration;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using AR.Common.Configuration;
using VALNEVIK.Huxley.ServiceModel.Common;
using VALNEVIK.Huxley.ServiceModel.Compression;
using VALNEVIK.Huxley.ServiceModel.ErrorHandling;
using VALNEVIK.Huxley.ServiceModel.MessageInspectors;
using VALNEVIK.Huxley.Utilities;
using VALNEVIK.Huxley.Utilities.Context;
using VALNEVIK.Huxley.Utilities.OAuth;
using VALNEVIK.Huxley.Utilities.ServiceContext;

namespace VALNEVIK.Huxley.ServiceModel.Behavior
{
    public class HuxleyEndpointBehavior : HuxleyBehaviorBase, IEndpointBehavior
    {
        private readonly IServiceContext _serviceContext;
        private readonly IConfigurationHelper _configurationHelper;

        public HuxleyEndpointBehavior(IServiceContext serviceContext, IConfigurationHelper configurationHelper)
        {
            _serviceContext = serviceContext;
            _configurationHelper = configurationHelper;
        }

        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
        {
            ReplaceSerializer(endpoint);
            FaultReplyBindingElement.Apply(endpoint);
        }

        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
        {
            // These stay null unless the OAuth branch below runs, and the call-trace inspector is
            // given them either way.
            ICloudContext cloudContext = null;
            OAuthAuthenticator oAuthAuthenticator = null;
            OAuthIdamAuthenticator oAuthIdamAuthenticator = null;
            CompanyFileAuthenticator companyFileAuthenticator = null;

            if (_serviceContext.Mode == TierMode.CloudClient)
            {
                cloudContext = _serviceContext as ICloudContext;
                // A service context that is not an ICloudContext leaves cloudContext null and
                // skips OAuth without error, unlike the direct cast in CollabEndpointBehavior.
                if (cloudContext != null && _configurationHelper.GetOAuthFeatureSwitch())
                {
                    // companyFileSts will be created only when needed because creating a proxy will trigger an unnecessary call to < sts endpoint > /AXIThinClient/service.svc?wsdl
                    var companyFileStsUrl =
                        cloudContext.IdentityProviderUrl.Replace(".svc", "OAuth.svc");

                    // The STS URL above replaces every ".svc" in the identity-provider URL, so a
                    // URL ending in /service.svc becomes one ending in /serviceOAuth.svc.
                    oAuthAuthenticator = CreateOAuthAuthenticator();
                    oAuthIdamAuthenticator =
                        new OAuthIdamAuthenticator(AuthenticationCache.Instance, IdamClient.Instance);
                    // The lambda captures the URL, the context and both authenticators. Each time
                    // CompanyFileAuthenticator invokes it, a new channel factory and channel are
                    // built.
                    companyFileAuthenticator = new CompanyFileAuthenticator(
                        () => CreateCompanyFileStsClient(companyFileStsUrl, cloudContext, oAuthAuthenticator,
                            oAuthIdamAuthenticator),
                        AuthenticationCache.Instance);

                    // A second IDAM authenticator, separate from the one captured for the STS
                    // client, goes to the inspector. Both share AuthenticationCache.Instance and
                    // IdamClient.Instance.
                    var inspectorOAuthIdamAuthenticator =
                        new OAuthIdamAuthenticator(AuthenticationCache.Instance, IdamClient.Instance);
                    clientRuntime.MessageInspectors.Add(new HuxleyOAuthMessageInspector(cloudContext,
                        oAuthAuthenticator, companyFileAuthenticator, inspectorOAuthIdamAuthenticator));
                }
            }

            // Outside the OAuth branch, cloudContext, oAuthAuthenticator and
            // companyFileAuthenticator are all null when passed here.
            clientRuntime.MessageInspectors.Add(new ArlClientCallTraceMessageInspector(cloudContext, oAuthAuthenticator,
                companyFileAuthenticator, _configurationHelper));
            clientRuntime.MessageInspectors.Add(new NetworkModeMessageInspector(_serviceContext));

            AddClientErrorMessageInspector(clientRuntime);
            // Receives the same inspector collection filled above, after the error inspector has
            // been added.
            FaultReplyBindingElement.Attach(endpoint, clientRuntime.MessageInspectors);
        }

        private ICompanyFileSts CreateCompanyFileStsClient(string companyFileStsUrl,
            ICloudContext context,
            IOAuthAuthenticator oAuthAuthenticator,
            IOAuthIdamAuthenticator oAuthIdamAuthenticator)
        {
            // "/Auth" is appended to the existing path, so a path ending in /serviceOAuth.svc
            // becomes /serviceOAuth.svc/Auth.
            var uri = new UriBuilder(companyFileStsUrl);
            uri.Path += "/Auth";

            // The STS channel gets its own OAuth binding and a CompanyFileStsBehaviour carrying
            // the same context and authenticators. As a result, calls to the STS pass through an
            // OAuth message inspector too.
            var channelFactory =
                new ChannelFactory<ICompanyFileSts>(BindingHelper.Instance.CreateCompanyFileStsBindingOAuth(),
                    new EndpointAddress(uri.Uri))
                {
                    Endpoint =
                    {
                        Behaviors = {new CompanyFileStsBehaviour(context, oAuthAuthenticator, oAuthIdamAuthenticator, _configurationHelper)}
                    }
                };

            return channelFactory.CreateChannel();
        }

        /// <summary>
        /// Same steps as CollabEndpointBehavior.GetNewOAuthAuthenticator, but it returns the
        /// concrete type. Each call makes a new client and throws when the URL setting is missing.
        /// </summary>
        private OAuthAuthenticator CreateOAuthAuthenticator()
        {
            var valnevikIdentityProviderUrl = CloudClientConfigurationSection.Configuration.ValnevikIdentityProviderUrl;
            if (valnevikIdentityProviderUrl == null)
                throw new ConfigurationErrorsException("ValnevikIdentityProviderUrl");

            var oAuthClient = new ValnevikOAuthClient(valnevikIdentityProviderUrl, OAuthSettings.CompanyFile.ClientId,
                OAuthSettings.CompanyFile.ClientSecret, OAuthSettings.CompanyFile.Scope);
            return new OAuthAuthenticator(AuthenticationCache.Instance, oAuthClient);
        }

        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
            // Error handling is applied to the channel dispatcher that owns this endpoint.
            ApplyErrorHandlingBehavior(endpointDispatcher.ChannelDispatcher);
        }

        public void Validate(ServiceEndpoint endpoint)
        {
        }
    }
}

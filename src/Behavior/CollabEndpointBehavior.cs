/*
 * Attaches outgoing-message inspectors to a client endpoint, but only when the OAuth feature
 * switch is on. The inspectors are an OAuth inspector fed by two authenticators, a user-agent
 * inspector and a call-trace inspector. Nothing is done on the dispatch side, in binding
 * parameters or in validation. The service context is cast to ICloudContext when the client
 * behavior runs, so it must be one by then.
 */
using System.Configuration;
using AR.Common.Configuration;
using VALNEVIK.Huxley.ServiceModel.MessageInspectors;
using VALNEVIK.Huxley.Utilities;
using VALNEVIK.Huxley.Utilities.Context;
using VALNEVIK.Huxley.Utilities.OAuth;
using VALNEVIK.Huxley.Utilities.ServiceContext;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace VALNEVIK.Huxley.ServiceModel.Behavior
{
    public class CollabEndpointBehavior : IEndpointBehavior
    {
        private readonly IServiceContext _serviceContext;

        private readonly IConfigurationHelper _configHelper;

        public CollabEndpointBehavior(IServiceContext serviceContext, IConfigurationHelper configHelper)
        {
            _serviceContext = serviceContext;
            // A null helper falls back to the shared ConfigurationHelper.Instance, so the feature
            // switch can still be read.
            _configHelper = configHelper ?? ConfigurationHelper.Instance;
        }

        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
        {
            // With the switch off, no inspectors at all are added, not even the user-agent or
            // call-trace ones.
            if (!_configHelper.GetOAuthFeatureSwitch())
            {
                return;
            }

            var oAuthIdamAuthenticator = new OAuthIdamAuthenticator(AuthenticationCache.Instance, IdamClient.Instance);
            // This is a direct cast, so a service context that is not an ICloudContext throws
            // InvalidCastException here.
            clientRuntime.MessageInspectors.Add(new OAuthMessageInspector((ICloudContext) _serviceContext,
                GetNewOAuthAuthenticator(), oAuthIdamAuthenticator));
            clientRuntime.MessageInspectors.Add(new ArlClientUserAgentMessageInspector());
            clientRuntime.MessageInspectors.Add(new ArlClientCallTraceMessageInspector(_configHelper));
        }

        /// <summary>
        /// Each call builds a new OAuth client from the identity-provider URL and the company-file
        /// client id, secret and scope, sharing AuthenticationCache.Instance. It throws
        /// ConfigurationErrorsException naming the setting when the URL is not configured.
        /// </summary>
        private IOAuthAuthenticator GetNewOAuthAuthenticator()
        {
            var valnevikIdentityProviderUrl = CloudClientConfigurationSection.Configuration.ValnevikIdentityProviderUrl;
            if (valnevikIdentityProviderUrl == null)
                throw new ConfigurationErrorsException($"{nameof(valnevikIdentityProviderUrl)}");
            var oAuthClient = new ValnevikOAuthClient(valnevikIdentityProviderUrl, OAuthSettings.CompanyFile.ClientId,
                OAuthSettings.CompanyFile.ClientSecret, OAuthSettings.CompanyFile.Scope);
            return new OAuthAuthenticator(AuthenticationCache.Instance, oAuthClient);
        }

        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
        }

        public void Validate(ServiceEndpoint endpoint)
        {
        }
    }
}

/*
 * Picks the WCF binding a client uses to reach the services, from app settings read through
 * IConfigurationHelper each time a binding is made. CreateHuxleyClientBinding returns plain basic
 * HTTP when any of four switches or the network mode apply. Otherwise it returns a WS2007
 * federation binding whose tokens come from the identity provider, wrapped in CustomBinding<T> so
 * the inner binding stays reachable. The collab and company-file STS bindings are basic HTTP in
 * every case.
 */
using System.ServiceModel;
using System.ServiceModel.Channels;
using VALNEVIK.Huxley.Utilities.Context;
using VALNEVIK.Huxley.Utilities.Extensions;
using VALNEVIK.Huxley.Utilities.ServiceContext;

namespace VALNEVIK.Huxley.ServiceModel.Compression
{
    public interface IBindingHelper
    {
        Binding CreateCollabClientBinding(string identityProviderUrl);
    }

    /// <summary>
    /// The client bindings: basic http for basic-HTTP, network mode and OAuth; otherwise a
    /// federation binding that gets its tokens from the identity provider.
    /// </summary>
    public class BindingHelper : IBindingHelper
    {
        /// <summary>
        /// Built once, at type initialization, over ConfigurationHelper.Instance. Other helpers can
        /// be given through the public constructor.
        /// </summary>
        public static BindingHelper Instance { get; } = new BindingHelper(ConfigurationHelper.Instance);

        private readonly IConfigurationHelper _configurationHelper;

        public BindingHelper(IConfigurationHelper configurationHelper)
        {
            _configurationHelper = configurationHelper;
        }

        /// <summary>
        /// Each of these switches is read again on every access, with false passed as the fallback,
        /// so a configuration change affects the next binding made.
        /// </summary>
        public bool UseBasicHttpBinding => _configurationHelper.GetAppSetting("UseBasicHttpBinding", false);

        public bool IntegrationTestsInNetworkMode => _configurationHelper.GetAppSetting("IntegrationTestsInNetworkMode", false);

        public bool EnableCompression => _configurationHelper.GetAppSetting("EnableCompression", false);

        public Binding CreateHuxleyClientBinding(string identityProviderUrl, string identityProviderCertificateString, IServiceContext serviceContext)
        {
            // The checks run left to right and stop at the first true one, so the OAuth switch is
            // read only when the three before it are false. For example, a network-mode context
            // gets basic HTTP even with UseBasicHttpBinding off.
            if (UseBasicHttpBinding || serviceContext.Mode == TierMode.Network || IntegrationTestsInNetworkMode ||
                _configurationHelper.GetOAuthFeatureSwitch())
            {
                return CreateBasicHttpBinding();
            }

            var federationBinding = new WS2007FederationHttpBinding();
            federationBinding.Security.Message.IssuerAddress = new EndpointAddress(identityProviderUrl);
            // The issuer is reached over message security with user-name credentials, so the
            // identity provider receives the client's user name and password.
            federationBinding.Security.Message.IssuerBinding = new WS2007HttpBinding(SecurityMode.Message)
            {
                Security = { Message = { ClientCredentialType = MessageCredentialType.UserName } }
            };
            return new CustomBinding<WS2007FederationHttpBinding>(federationBinding);
        }

        /// <summary>
        /// This returns the same basic HTTP binding whatever URL is given.
        /// </summary>
        public Binding CreateCollabClientBinding(string identityProviderUrl)
        {
            return CreateBasicHttpBinding();
        }

        public Binding CreateCompanyFileStsBindingOAuth()
        {
            return CreateBasicHttpBinding();
        }

        private static Binding CreateBasicHttpBinding()
        {
            // MaxReceivedMessageSize at int.MaxValue lifts WCF's default 65,536-byte limit on
            // received messages.
            return new BasicHttpBinding { MaxReceivedMessageSize = int.MaxValue };
        }
    }
}

/*
 * Client endpoint behavior that adds, in order, an OAuth message inspector, a user-agent inspector
 * and a call-trace inspector. It uses collaborators handed in by the caller rather than building
 * its own. HuxleyEndpointBehavior attaches it to the channel factory for the company-file STS and
 * passes on its own context and authenticators. Its other IEndpointBehavior members are empty.
 */
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using VALNEVIK.Huxley.ServiceModel.MessageInspectors;
using VALNEVIK.Huxley.Utilities.Context;
using VALNEVIK.Huxley.Utilities.ServiceContext;

namespace VALNEVIK.Huxley.ServiceModel.Behavior
{
    public class CompanyFileStsBehaviour : IEndpointBehavior
    {
        private readonly ICloudContext _context;

        private readonly IOAuthAuthenticator _oAuthAuthenticator;

        private readonly IOAuthIdamAuthenticator _oAuthIdamAuthenticator;
        private readonly IConfigurationHelper _configurationHelper;


        public CompanyFileStsBehaviour(ICloudContext context, IOAuthAuthenticator oAuthAuthenticator,
            IOAuthIdamAuthenticator oAuthIdamAuthenticator, IConfigurationHelper configurationHelper)
        {
            _context = context;
            _oAuthAuthenticator = oAuthAuthenticator;
            _oAuthIdamAuthenticator = oAuthIdamAuthenticator;
            _configurationHelper = configurationHelper;
        }
        
        public void Validate(ServiceEndpoint endpoint)
        {
        }

        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
        }

        /// <summary>
        /// There is no feature-switch check here, so the three inspectors are added whenever this
        /// behavior is on an endpoint.
        /// </summary>
        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
        {

            clientRuntime.MessageInspectors.Add(new OAuthMessageInspector(_context, _oAuthAuthenticator,
                _oAuthIdamAuthenticator));
            clientRuntime.MessageInspectors.Add(new ArlClientUserAgentMessageInspector());
            clientRuntime.MessageInspectors.Add(new ArlClientCallTraceMessageInspector(_configurationHelper));
        }
    }
}

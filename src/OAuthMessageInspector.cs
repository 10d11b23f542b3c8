/*
 * Adds only an OAuth bearer Authorization header to each outgoing request, with no company-file
 * headers. The token comes from the credential authenticator when both user name and password are
 * set, and otherwise from the IDAM authenticator; the reply is left untouched.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;
using VALNEVIK.Huxley.Utilities;
using VALNEVIK.Huxley.Utilities.ServiceContext;

namespace VALNEVIK.Huxley.ServiceModel
{
    public class OAuthMessageInspector : IClientMessageInspector
    {
        readonly IOAuthAuthenticator _authenticator;
        readonly IOAuthIdamAuthenticator _idamAuthenticator;
        readonly ICloudContext _cloudContext;

        /// <summary>
        /// All three dependencies are checked, so a missing one fails here rather than on the first
        /// request.
        /// </summary>
        public OAuthMessageInspector(ICloudContext cloudContext, IOAuthAuthenticator authenticator, IOAuthIdamAuthenticator idamAuthenticator)
        {
            if (cloudContext == null)
            {
                throw new ArgumentNullException("cloudContext");
            }
            _cloudContext = cloudContext;

            if (authenticator == null)
            {
                throw new ArgumentNullException("authenticator");
            }
            _authenticator = authenticator;

            if (idamAuthenticator == null)
            {
                throw new ArgumentNullException(nameof(idamAuthenticator));
            }
            _idamAuthenticator = idamAuthenticator;
        }

        public object BeforeSendRequest(ref Message request, IClientChannel channel)
        {
            // Runs on every request, so any reuse of tokens is up to the chosen authenticator.
            var tokenInfo = Authenticate();

            // Insert OAuth header into Http request
            request.SetAuthorizationBearerHeader(tokenInfo.AccessToken.SessionToken);

            // No correlation state is needed, because AfterReceiveReply does nothing.
            return null;
        }
        
        /// <summary>
        /// A null or empty value in either field sends the request through IDAM, even when the
        /// other field is set.
        /// </summary>
        ITokenInfo Authenticate()
        {
            // Authenticate
            if (!string.IsNullOrEmpty(_cloudContext.MyUsername) && !string.IsNullOrEmpty(_cloudContext.MyPassword))
            {
                // User credentials authentication
                return _authenticator.Authenticate(_cloudContext.MyUsername, _cloudContext.MyPassword);
            }
            else
            {
                // IDAM authentication
                return _idamAuthenticator.Authenticate(_cloudContext.MyUsername, _cloudContext.MyPassword);
            }
        }

        public void AfterReceiveReply(ref Message reply, object correlationState)
        {
        }
    }
}

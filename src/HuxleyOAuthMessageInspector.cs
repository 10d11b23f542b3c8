/*
 * Adds OAuth and company-file authentication to each outgoing request. It refuses to send when no
 * company file is selected. Otherwise it gets an OAuth token for the signed-in user, puts the
 * token in a bearer Authorization header, then passes the same token to the company-file
 * authenticator. The file id and the resulting login session id go out as HTTP headers.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;
using VALNEVIK.Huxley.Utilities;
using VALNEVIK.Huxley.Utilities.ServiceContext;
using VALNEVIK.Huxley.API;

namespace VALNEVIK.Huxley.ServiceModel
{
    public class HuxleyOAuthMessageInspector : IClientMessageInspector
    {
        readonly IOAuthAuthenticator _oAuthAuthenticator;
        readonly ICompanyFileAuthenticator _cfAuthenticator;
        readonly ICloudContext _cloudContext;
        readonly IOAuthIdamAuthenticator _idamAuthenticator;

        public HuxleyOAuthMessageInspector(ICloudContext cloudContext, IOAuthAuthenticator oAuthAuthenticator, ICompanyFileAuthenticator cfAuthenticator, IOAuthIdamAuthenticator idamAuthenticator)
        {
            if (cloudContext == null)
            {
                throw new ArgumentNullException("cloudContext");
            }
            _cloudContext = cloudContext;

            if (oAuthAuthenticator == null)
            {
                throw new ArgumentNullException("oAuthAuthenticator");
            }
            _oAuthAuthenticator = oAuthAuthenticator;

            _cfAuthenticator = cfAuthenticator;
            _idamAuthenticator = idamAuthenticator;
        }

        public object BeforeSendRequest(ref Message request, IClientChannel channel)
        {
            // Checked before any sign-in, so no token is requested for a context with no company
            // file.
            if (_cloudContext.CompanyFileId == null)
            {
                throw new HuxleySecurityException(ExceptionCodes.MissingCompanyFileAccessToken, null);
            }

            var tokenInfo = Authenticate();

            // Insert OAuth header into Http request.
            var myUserAccessToken = tokenInfo.AccessToken.SessionToken;
            // The same token is passed on to the company-file authenticator next, which compares
            // it with the token its cached session was stored with.
            request.SetAuthorizationBearerHeader(myUserAccessToken);

            // Authenticate to Company File.
            var companyFileLoginSession = _cfAuthenticator.Authenticate(tokenInfo, _cloudContext);

            request.SetHttpHeader("x-myobarl-cfid", _cloudContext.CompanyFileId.ToString());
            request.SetHttpHeader("x-myobarl-cflsid", companyFileLoginSession.ToString());

            return null;
        }

        /// <summary>
        /// Credential sign-in needs both a user name and a password; if either is null or empty,
        /// the IDAM authenticator is used, and it receives the same values.
        /// </summary>
        ITokenInfo Authenticate()
        {
            // Authenticate
            if (!string.IsNullOrEmpty(_cloudContext.MyUsername) && !string.IsNullOrEmpty(_cloudContext.MyPassword))
            {
                // User credentials authentication
                return _oAuthAuthenticator.Authenticate(_cloudContext.MyUsername, _cloudContext.MyPassword);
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

/*
 * Contract that exchanges a mydot username and password for OAuth token information.
 */
using VALNEVIK.Huxley.Utilities;

namespace VALNEVIK.Huxley.ServiceModel
{
    public interface IOAuthAuthenticator
    {
        ITokenInfo Authenticate(string myDotUsername, string myDotPassword);
    }
}

/*
 * Same signature as IOAuthAuthenticator. HuxleyEndpointBehavior supplies an IDAM-backed
 * implementation alongside it.
 */
using VALNEVIK.Huxley.Utilities;

namespace VALNEVIK.Huxley.ServiceModel
{
    public interface IOAuthIdamAuthenticator
    {
        ITokenInfo Authenticate(string myDotUsername, string myDotPassword);
    }
}

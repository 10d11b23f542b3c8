/*
 * Contract that exchanges OAuth token information and the cloud context for a Guid.
 */
using System;
using VALNEVIK.Huxley.Utilities;
using VALNEVIK.Huxley.Utilities.ServiceContext;

namespace VALNEVIK.Huxley.ServiceModel
{
    public interface ICompanyFileAuthenticator
    {
        Guid Authenticate(ITokenInfo oAuthTokenInfo, ICloudContext cloudContext);
    }
}

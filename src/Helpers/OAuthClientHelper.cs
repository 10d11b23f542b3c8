/*
 * Builds an OAuth client for the given URL using the company-file client id, secret and scope from
 * OAuthSettings.
 */
using VALNEVIK.Huxley.Utilities.OAuth;

namespace VALNEVIK.Huxley.ServiceModel.Helpers
{
    public class OAuthClientHelper
    {
        // ReSharper disable once InconsistentNaming
        public static IValnevikOAuthClient CreateOAuthClientWithCompanyFileScope(string oauthUrl)
        {
            return new ValnevikOAuthClient(oauthUrl,
                OAuthSettings.CompanyFile.ClientId, OAuthSettings.CompanyFile.ClientSecret,
                OAuthSettings.CompanyFile.Scope);
        }
    }
}

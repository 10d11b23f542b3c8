/*
 * Client credentials that carry one SecurityTokenCache. Settings are copied from another
 * ClientCredentials, or from fresh defaults when null is given, and the token manager is built
 * over this object.
 */
using System.IdentityModel.Selectors;
using System.ServiceModel.Description;

namespace VALNEVIK.Huxley.ServiceModel.TokenCache
{
    /// <summary>
    /// Client credentials whose issued tokens come from a shared SecurityTokenCache.
    /// </summary>
    public class CachedClientCredentials : ClientCredentials
    {
        public CachedClientCredentials(SecurityTokenCache tokenCache, ClientCredentials other)
            : base(other ?? new ClientCredentials())
        {
            TokenCache = tokenCache;
        }

        public SecurityTokenCache TokenCache { get; }

        public override SecurityTokenManager CreateSecurityTokenManager()
        {
            return new CachedClientCredentialsSecurityTokenManager(this);
        }

        protected override ClientCredentials CloneCore()
        {
            // Clones keep the same cache object, so every copy WCF makes shares the cached tokens.
            return new CachedClientCredentials(TokenCache, this);
        }
    }
}

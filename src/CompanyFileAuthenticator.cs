/*
 * Returns a company-file login session id for the current cloud context, reusing a cached session
 * when it can. The cache is looked up by company file, user name and password, and it returns the
 * session together with the OAuth token the session was stored with. A cached session whose token
 * matches the caller's token is returned as is. A missing session is created through the STS
 * proxy, and a session stored with a different token is refreshed. In both of those cases the
 * session is stored again with the caller's token.
 */
using System;
using System.Security.Authentication;
using VALNEVIK.Huxley.Utilities;

namespace VALNEVIK.Huxley.ServiceModel
{
    public class CompanyFileAuthenticator : ICompanyFileAuthenticator
    {
        private readonly Func<ICompanyFileSts> _companyFileStsProxyFactory;
        private readonly IAuthenticationCache _authenticationCache;
        /// <summary>
        /// Static, so all instances share it, and lookups and sign-ins for every company file run
        /// one at a time.
        /// </summary>
        static readonly object _lock = new object();

        public CompanyFileAuthenticator(Func<ICompanyFileSts> proxyFactory, IAuthenticationCache authenticationCache)
        {
            _companyFileStsProxyFactory = proxyFactory;
            _authenticationCache = authenticationCache;
        }

        public Guid Authenticate(ITokenInfo oAuthTokenInfo, VALNEVIK.Huxley.Utilities.ServiceContext.ICloudContext cloudContext)
        {
            lock (_lock)
            {
                // The cache key falls back to the signed-in user name when no company-file user
                // name is set, as sign-in does below; the Set call below uses the same key.
                var cacheUsername = string.IsNullOrEmpty(cloudContext.CompanyFileUsername) ? cloudContext.LoggedInMyUsername : cloudContext.CompanyFileUsername;
                // CompanyFileId.Value throws when the context has no company file selected.
                var (companyFileLoginSession, tokenInfo) = _authenticationCache
                    .GetCompanyFileLoginSession(cloudContext.CompanyFileId.Value,
                        cacheUsername,
                        cloudContext.CompanyFilePassword);

                // A cache entry with no stored token counts as changed. Example: a stored session
                // token "A" and an incoming "B" make this true, so the session is refreshed and
                // stored with "B"; the next call with "B" returns straight from the cache.
                bool oAuthTokenHasChanged = tokenInfo == null || tokenInfo.AccessToken.SessionToken != oAuthTokenInfo.AccessToken.SessionToken;
                if (companyFileLoginSession != null && !oAuthTokenHasChanged)
                {
                    return companyFileLoginSession.Value;
                }

                if (companyFileLoginSession == null)
                {
                    using (var client = _companyFileStsProxyFactory())
                    {
                        if (!string.IsNullOrEmpty(cloudContext.CompanyFileUsername))
                        {
                            companyFileLoginSession = client.Authenticate(cloudContext.CompanyFileId.Value, cloudContext.CompanyFileUsername, cloudContext.CompanyFilePassword);
                        }
                        else
                        {
                            companyFileLoginSession = client.AuthenticateUsingMydot(cloudContext.CompanyFileId.Value, cloudContext.LoggedInMyUsername);
                        }
                    }
                }
                else if (oAuthTokenHasChanged)
                {
                    using (var client = _companyFileStsProxyFactory())
                    {
                        client.Refresh(companyFileLoginSession.Value, cloudContext.CompanyFileId.Value);
                    }
                }

                _authenticationCache.Set(cloudContext.CompanyFileId.Value,
                                         cacheUsername,
                                         cloudContext.CompanyFilePassword,
                                         companyFileLoginSession.Value,
                                         oAuthTokenInfo);
                return companyFileLoginSession.Value;
            }
        }
    }
}

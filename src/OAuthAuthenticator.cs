/*
 * Gets an OAuth token for a user name and password, reusing the cached token while it is still
 * valid. A missing token is fetched from the OAuth client, and an expired or nearly expired one is
 * refreshed; either new token is stored in the cache before it is returned. Failures are logged
 * and rethrown unchanged.
 */
using System;
using AR.Common.oAuth;
using VALNEVIK.Huxley.API;
using VALNEVIK.Huxley.Utilities;
using VALNEVIK.Huxley.Utilities.OAuth;
using VALNEVIK.Huxley.VersionIndependent.Utilities.Logging;

namespace VALNEVIK.Huxley.ServiceModel
{
    public class OAuthAuthenticator : IOAuthAuthenticator
    {
        readonly IAuthenticationCache _authenticationCache;
        readonly IValnevikOAuthClient _oAuthClient;
        private static readonly ILogger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Static, so token lookups and refreshes across all instances run one at a time.
        /// </summary>
        private static readonly object Lock = new object();

        public OAuthAuthenticator(IAuthenticationCache authenticationCache, IValnevikOAuthClient oAuthClient)
        {
            _authenticationCache = authenticationCache;
            _oAuthClient = oAuthClient;
        }

        public ITokenInfo Authenticate(string myDotUsername, string myDotPassword)
        {
            try
            {
                lock (Lock)
                {
                    var tokenInfo = _authenticationCache.GetMyDotToken(myDotUsername, myDotPassword);
                    if (tokenInfo == null)
                    {
                        tokenInfo = new OAuthTokenInfo(_oAuthClient.AuthenticateUser(myDotUsername, myDotPassword), false);
                        _authenticationCache.Set(myDotUsername, myDotPassword, tokenInfo);
                    }
                    else if (tokenInfo.AccessToken.HasExpired || tokenInfo.AccessToken.ExpiryUtc <= DateTime.UtcNow.AddSeconds(OAuthSettings.CompanyFile.TokenExpiryThresholdSeconds))
                    {
                        // Refreshes early: with a threshold of 60 seconds, a token expiring at
                        // 12:00:30 is refreshed from 11:59:30 on, because from then the current
                        // time plus 60 seconds reaches the expiry.
                        tokenInfo = new OAuthTokenInfo(_oAuthClient.RefreshToken(tokenInfo.AccessToken), true);
                        _authenticationCache.Set(myDotUsername, myDotPassword, tokenInfo);
                    }
                    return tokenInfo;
                }
            }
            catch (OAuthException ex)
            {
                LogOAuthFailure(ex);
                // A bare throw keeps the original stack trace.
                throw;
            }
            catch (Exception ex)
            {
                _logger.ErrorException($"[{nameof(OAuthAuthenticator)}] Unhandled exception Type='{ex.GetType().FullName}'", ex);
                throw;
            }
        }

        /// <summary>
        /// Logs the error code, the HTTP status, and the inner exception's type and message,
        /// writing &lt;null&gt; for any that are absent.
        /// </summary>
        private static void LogOAuthFailure(OAuthException ex)
        {
            var inner = ex.InnerException;
            _logger.ErrorException(
                $"[{nameof(OAuthAuthenticator)}] OAuthException ErrorCode={ex.ErrorCode} HttpStatus={(ex.HttpStatusCode.HasValue ? ex.HttpStatusCode.Value.ToString() : "<null>")} InnerType='{(inner?.GetType().FullName ?? "<null>")}' InnerMessage='{(inner?.Message ?? "<null>")}'",
                ex);
        }
    }
}

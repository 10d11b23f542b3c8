/*
 * Gets an OAuth token from the IDAM client, logging and rethrowing any failure. The user name and
 * password are ignored, and unlike the credential path there is no cache or lock here.
 */
using System;
using AR.Common.oAuth;
using VALNEVIK.Huxley.API;
using VALNEVIK.Huxley.Utilities;
using VALNEVIK.Huxley.VersionIndependent.Utilities.Logging;

namespace VALNEVIK.Huxley.ServiceModel
{
    public class OAuthIdamAuthenticator : IOAuthIdamAuthenticator
    {
        private readonly IIdamClient _idamClient;
        private readonly IAuthenticationCache _authenticationCache;
        private static readonly ILogger _logger = LogManager.GetCurrentClassLogger();
        private static readonly object Lock = new object();

        public OAuthIdamAuthenticator(IAuthenticationCache authenticationCache, IIdamClient idamClient)
        {
            _authenticationCache = authenticationCache;
            _idamClient = idamClient;
        }

        public ITokenInfo Authenticate(string myDotUsername, string myDotPassword)
        {
            try
            {
                return _idamClient.GetTokenInfo();
            }
            catch (OAuthException ex)
            {
                LogOAuthFailure(ex);
                throw;
            }
            catch (Exception ex)
            {
                // OAuthException is caught first so it gets the detailed log; every other
                // exception gets a generic log with its type name. Both are rethrown with the
                // original stack trace.
                _logger.ErrorException($"[{nameof(OAuthIdamAuthenticator)}] Unhandled exception Type='{ex.GetType().FullName}'", ex);
                throw;
            }
        }

        /// <summary>
        /// Writes the same log text as OAuthAuthenticator, tagged with this class name.
        /// </summary>
        private static void LogOAuthFailure(OAuthException ex)
        {
            var inner = ex.InnerException;
            _logger.ErrorException(
                $"[{nameof(OAuthIdamAuthenticator)}] OAuthException ErrorCode={ex.ErrorCode} HttpStatus={(ex.HttpStatusCode.HasValue ? ex.HttpStatusCode.Value.ToString() : "<null>")} InnerType='{(inner?.GetType().FullName ?? "<null>")}' InnerMessage='{(inner?.Message ?? "<null>")}'",
                ex);
        }
    }
}

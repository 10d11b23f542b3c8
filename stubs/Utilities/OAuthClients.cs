// Plain stand-ins for the sign-in services' clients (the identity provider's OAuth client and the
// IDAM client of the product's utilities assembly). No sign-in service is reached: each issues
// tokens of its own, with an expiry, as the real services would.
using System;
using System.Configuration;
using System.Globalization;
using AR.Common.oAuth;
using VALNEVIK.Huxley.Utilities.OAuth;

namespace VALNEVIK.Huxley.Utilities
{
    public interface IIdamClient
    {
        ITokenInfo GetTokenInfo();
    }

    /// <summary>Hands out a token for the signed-in user of this machine, and a new one once it has
    /// expired.</summary>
    public class IdamClient : IIdamClient
    {
        public static readonly IdamClient Instance = new IdamClient();

        private readonly object _lock = new object();
        private ITokenInfo _tokenInfo;

        public ITokenInfo GetTokenInfo()
        {
            lock (_lock)
            {
                if (_tokenInfo == null || _tokenInfo.AccessToken.HasExpired)
                {
                    _tokenInfo = new OAuthTokenInfo(ValnevikOAuthClient.IssueToken(Environment.UserName), false);
                }

                return _tokenInfo;
            }
        }
    }
}

namespace VALNEVIK.Huxley.Utilities.OAuth
{
    public interface IValnevikOAuthClient
    {
        AccessToken AuthenticateUser(string user, string password);

        AccessToken RefreshToken(AccessToken token);
    }

    public class ValnevikOAuthClient : IValnevikOAuthClient
    {
        private static readonly TimeSpan TokenLifetime = TimeSpan.FromHours(1);

        private readonly string _identityProviderUrl;
        private readonly string _clientId;

        public ValnevikOAuthClient(string identityProviderUrl, string clientId, string clientSecret, string scope)
        {
            _identityProviderUrl = identityProviderUrl;
            _clientId = clientId;
        }

        public AccessToken AuthenticateUser(string user, string password)
        {
            if (string.IsNullOrWhiteSpace(user) || string.IsNullOrEmpty(password))
            {
                throw new OAuthException("invalid_grant", "A user name and password are required by " + _identityProviderUrl,
                    System.Net.HttpStatusCode.BadRequest);
            }

            return IssueToken(_clientId + ":" + user);
        }

        public AccessToken RefreshToken(AccessToken token)
        {
            if (token == null || string.IsNullOrEmpty(token.SessionToken))
            {
                throw new OAuthException("invalid_grant", "A token to refresh is required by " + _identityProviderUrl,
                    System.Net.HttpStatusCode.BadRequest);
            }

            return IssueToken(_clientId);
        }

        internal static AccessToken IssueToken(string subject)
        {
            var token = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(subject + ":" + Guid.NewGuid().ToString("N")));
            return new AccessToken(token, DateTime.UtcNow.Add(TokenLifetime));
        }
    }

    /// <summary>The OAuth client settings, read from appSettings ("OAuth.CompanyFile.ClientId" and so on).</summary>
    public class OAuthSettings
    {
        public static readonly OAuthSettings CompanyFile = new OAuthSettings("OAuth.CompanyFile.");

        private readonly string _prefix;

        private OAuthSettings(string prefix)
        {
            _prefix = prefix;
        }

        public string ClientId => Read("ClientId", "huxley-client");

        public string ClientSecret => Read("ClientSecret", string.Empty);

        public string Scope => Read("Scope", "CompanyFile");

        public int TokenExpiryThresholdSeconds => int.Parse(Read("TokenExpiryThresholdSeconds", "300"), CultureInfo.InvariantCulture);

        private string Read(string name, string defaultValue)
        {
            return ConfigurationManager.AppSettings[_prefix + name] ?? defaultValue;
        }
    }
}

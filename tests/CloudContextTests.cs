/*
 * Checks CloudContext's cache key, cloning and sign-out, and NetworkContext's key and local-server
 * test. The cache key ties a context to shared caches. The tests check that it changes with the
 * credentials, hides the passwords, and collapses to empty parts once sign-out clears the context.
 * Sign-out must also drop the user's OAuth token and reset the security token cache for the
 * context's key.
 */
using System;
using System.Net;
using VALNEVIK.Huxley.ServiceModel.TokenCache;
using VALNEVIK.Huxley.Utilities;
using VALNEVIK.Huxley.Utilities.OAuth;
using Xunit;

namespace VALNEVIK.Huxley.ServiceModel.Tests
{
    /// <summary>
    /// xUnit runs the tests of one collection one after another, not in parallel.
    /// </summary>
    [Collection("Services")]
    public class CloudContextTests
    {
        [Fact]
        public void CacheKeyFollowsCredentialsWithoutPlainPasswordsAndSignOutClearsTheUsersToken()
        {
            var context = new CloudContext { MyUsername = "ann", MyPassword = "secret-one", CompanyFileId = Guid.NewGuid() };
            var key = context.GetCacheKey();

            // Only the password changes, yet the key must change too while containing neither
            // password's text.
            context.MyPassword = "secret-two";

            Assert.NotEqual(key, context.GetCacheKey());
            Assert.DoesNotContain("secret", context.GetCacheKey());
            // The key starts with the user name followed by the ∆ separator.
            Assert.StartsWith("ann∆", context.GetCacheKey());

            // Caches an OAuth token for the new credentials so sign-out has something to remove.
            AuthenticationCache.Instance.Set("ann", "secret-two",
                new OAuthTokenInfo(new AR.Common.oAuth.AccessToken("token", DateTime.UtcNow.AddHours(1)), false));
            context.CloudSignOut();

            Assert.Null(AuthenticationCache.Instance.GetMyDotToken("ann", "secret-two"));
            // After sign-out every part of the key is empty, leaving only four separators, so the
            // key is made of five parts.
            Assert.Equal("∆∆∆∆", context.GetCacheKey());
        }

        [Fact]
        public void CloneCopiesCredentialsAndFileButNotSessionOrFileLists()
        {
            var context = new CloudContext
            {
                MyUsername = "ann", MyPassword = "pw", LoggedInMyUsername = "ann@example.com", MyUserId = Guid.NewGuid(),
                CompanyFileId = Guid.NewGuid(), CompanyFileUsername = "Administrator", CompanyFilePassword = "file",
                ApplicationLicenceXml = "<licence />", ServicesUrl = "http://localhost/", IdentityProviderUrl = "http://localhost/Sts.svc",
                LoginSessionId = Guid.NewGuid(), MissingCompanyFiles = new[] { Guid.NewGuid() }, UnavailableCompanyFiles = new[] { Guid.NewGuid() }
            };

            // Clone returns object, hence the cast.
            var clone = (CloudContext)context.Clone();

            // Equal keys show the credentials and company file were copied; the session id and the
            // two file lists stay null on the clone.
            Assert.Equal(context.GetCacheKey(), clone.GetCacheKey());
            Assert.Equal(new object[] { "ann@example.com", context.MyUserId, "<licence />", "http://localhost/", "http://localhost/Sts.svc" },
                new object[] { clone.LoggedInMyUsername, clone.MyUserId, clone.ApplicationLicenceXml, clone.ServicesUrl, clone.IdentityProviderUrl });
            Assert.Null(clone.LoginSessionId);
            Assert.Null(clone.MissingCompanyFiles);
            Assert.Null(clone.UnavailableCompanyFiles);
        }

        [Fact]
        public void SignOutClearsEveryFieldAndEverySecurityTokenCache()
        {
            var context = new CloudContext
            {
                MyUsername = "bob", MyPassword = "pw", LoggedInMyUsername = "bob@example.com", MyUserId = Guid.NewGuid(),
                CompanyFileId = Guid.NewGuid(), CompanyFileUsername = "Administrator", CompanyFilePassword = "file",
                ServicesUrl = "http://localhost/", IdentityProviderUrl = "http://localhost/Sts.svc",
                MissingCompanyFiles = new Guid[0], UnavailableCompanyFiles = new Guid[0]
            };
            // Fetched before sign-out, because afterwards the context's key is empty and would
            // name a different cache.
            var tokenCache = SecurityTokenCacheFactory.GetSecurityTokenCache(context.GetCacheKey());
            tokenCache.IsInitialised = true;

            context.CloudSignOut();

            // Assert.Null is applied to each value in turn, Guid? values included.
            Assert.All(new object[] { context.MyUsername, context.MyPassword, context.LoggedInMyUsername, context.MyUserId, context.CompanyFileId,
                context.CompanyFileUsername, context.CompanyFilePassword, context.ServicesUrl, context.IdentityProviderUrl,
                context.MissingCompanyFiles, context.UnavailableCompanyFiles }, Assert.Null);
            Assert.False(tokenCache.IsInitialised);
        }

        [Fact]
        public void NetworkContextKeysOnHostAndPortAndKnowsThisMachine()
        {
            // The key is host and port joined by a colon.
            Assert.Equal("server:6961", new NetworkContext("server", 6961).GetCacheKey());
            Assert.True(new NetworkContext("localhost", 1).IsLocalServer);
            // The loopback address and this machine's own host name count as local as well as
            // localhost; a name that is not this machine's does not.
            Assert.True(new NetworkContext("127.0.0.1", 1).IsLocalServer);
            Assert.True(new NetworkContext(Dns.GetHostName(), 1).IsLocalServer);
            Assert.False(new NetworkContext("accounts-server.example", 1).IsLocalServer);
        }
    }
}

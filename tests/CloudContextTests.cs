using System;
using VALNEVIK.Huxley.Utilities;
using VALNEVIK.Huxley.Utilities.OAuth;
using Xunit;

namespace VALNEVIK.Huxley.ServiceModel.Tests
{
    [Collection("Services")]
    public class CloudContextTests
    {
        [Fact]
        public void CacheKeyFollowsCredentialsWithoutPlainPasswordsAndSignOutClearsTheUsersToken()
        {
            var context = new CloudContext { MyUsername = "ann", MyPassword = "secret-one", CompanyFileId = Guid.NewGuid() };
            var key = context.GetCacheKey();

            context.MyPassword = "secret-two";

            Assert.NotEqual(key, context.GetCacheKey());
            Assert.DoesNotContain("secret", context.GetCacheKey());
            Assert.StartsWith("ann∆", context.GetCacheKey());

            AuthenticationCache.Instance.Set("ann", "secret-two",
                new OAuthTokenInfo(new AR.Common.oAuth.AccessToken("token", DateTime.UtcNow.AddHours(1)), false));
            context.CloudSignOut();

            Assert.Null(AuthenticationCache.Instance.GetMyDotToken("ann", "secret-two"));
            Assert.Equal("∆∆∆∆", context.GetCacheKey());
        }
    }
}

/*
 * Exercises cloud calls with OAuth. A gateway service and a company file STS are hosted on a free
 * local port, and the tests check the headers the gateway receives, when sign-in happens and how
 * failures reach the caller. Other tests drive the authenticators and message inspectors directly,
 * each with its own AuthenticationCache so tokens cached elsewhere do not interfere.
 * AuthenticationCache.Instance and GatewayService.Calls are shared, so contexts get fresh user
 * names and tests read only the calls they just made.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using AR.Common.oAuth;
using VALNEVIK.Huxley.API;
using VALNEVIK.Huxley.ServiceModel.Behavior;
using VALNEVIK.Huxley.ServiceModel.Helpers;
using VALNEVIK.Huxley.ServiceModel.MessageInspectors;
using VALNEVIK.Huxley.ServiceModel.Proxy;
using VALNEVIK.Huxley.Stubs.Servers;
using VALNEVIK.Huxley.Utilities;
using VALNEVIK.Huxley.Utilities.Context;
using VALNEVIK.Huxley.Utilities.OAuth;
using Xunit;

namespace VALNEVIK.Huxley.ServiceModel.Tests
{
    [Collection("Services")]
    public class CloudOAuthTests
    {
        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own free port.
        /// </summary>
        private readonly string _baseAddress = "http://localhost:" + TestSupport.FreePort() + "/";

        private CloudContext NewContext(Guid? companyFileId)
        {
            // A fresh user name per context keeps entries in the shared authentication cache apart
            // between tests.
            return new CloudContext
            {
                MyUsername = Guid.NewGuid() + "@example.com",
                MyPassword = "correct horse",
                CompanyFileId = companyFileId,
                CompanyFileUsername = "Administrator",
                CompanyFilePassword = "file password",
                IdentityProviderUrl = _baseAddress + "Sts.svc"
            };
        }

        private static Message NewRequest()
        {
            // A bare SOAP 1.1 request with the gateway's action, for calling inspectors without a
            // channel.
            return Message.CreateMessage(MessageVersion.Soap11, "http://tempuri.org/IGatewayService/Dispatch");
        }

        private void CallCloudGateway(CloudContext context, CompanyFileStsService sts, params string[] names)
        {
            // Both services are hosted only for the calls and closed when the using blocks end; an
            // exception from a call passes straight to the test.
            using (var stsHost = new ServiceHost(sts))
            using (TestSupport.Host<GatewayService, IGatewayService>(_baseAddress + "GatewayServiceOAuth.svc", new HuxleyEndpointBehavior(context, ConfigurationHelper.Instance)))
            {
                // The STS endpoint sits under the same base address as the gateway.
                stsHost.AddServiceEndpoint(typeof(ICompanyFileSts), new BasicHttpBinding(), _baseAddress + "StsOAuth.svc/Auth");
                stsHost.Open();
                var gateway = new RemoteServiceFactory().GetServiceProxy<IGatewayService>(context, null, _baseAddress);
                foreach (var name in names)
                {
                    gateway.Dispatch(name);
                }
            }
        }

        [Fact]
        public void CloudCallsCarryBearerTokenCompanyFileAndOneLoginSession()
        {
            var context = NewContext(Guid.NewGuid());
            var sts = new CompanyFileStsService();

            CallCloudGateway(context, sts, "first", "second");

            // Calls is shared across tests, so only the last two entries, this test's calls, are
            // checked.
            var calls = GatewayService.Calls.Skip(GatewayService.Calls.Count - 2).ToArray();
            // The bearer must be the session token that the password sign-in left in the shared
            // cache.
            var token = AuthenticationCache.Instance.GetMyDotToken(context.MyUsername, context.MyPassword).AccessToken.SessionToken;
            Assert.All(calls, call => Assert.Equal("Bearer " + token, call["Authorization"]));
            Assert.All(calls, call => Assert.Equal(context.CompanyFileId.ToString(), call["x-myobarl-cfid"]));
            // Both calls carry the same login session header and the STS saw one sign-in, so the
            // company file session is reused across calls.
            Assert.Equal(calls[0]["x-myobarl-cflsid"], calls[1]["x-myobarl-cflsid"]);
            Assert.Equal("/GatewayServiceOAuth.svc", calls[0]["Address"]);
            Assert.Equal(1, sts.SignIns);
        }

        [Fact]
        public void CallWithNoCompanyFileFailsBeforeAnySignIn()
        {
            var context = NewContext(null);
            var sts = new CompanyFileStsService();

            // A context without a company file must fail with MissingCompanyFileAccessToken, with
            // neither the STS nor the OAuth cache touched, so the check comes before any sign-in.
            var e = Assert.Throws<HuxleySecurityException>(() => CallCloudGateway(context, sts, "no file"));

            Assert.Equal(ExceptionCodes.MissingCompanyFileAccessToken, e.ExceptionCode);
            Assert.Equal(0, sts.SignIns);
            Assert.Null(AuthenticationCache.Instance.GetMyDotToken(context.MyUsername, context.MyPassword));
        }

        [Fact]
        public void SignInFailureReachesTheCallerAsOAuthException()
        {
            var context = NewContext(Guid.NewGuid());
            // A blank user name makes the password sign-in fail; the OAuth error code and HTTP
            // status reach the caller unchanged.
            context.MyUsername = " ";

            var e = Assert.Throws<OAuthException>(() => CallCloudGateway(context, new CompanyFileStsService(), "no user"));

            Assert.Equal(new object[] { "invalid_grant", System.Net.HttpStatusCode.BadRequest }, new object[] { e.ErrorCode, e.HttpStatusCode });
        }

        [Fact]
        public void TokenIsReusedThenRefreshedOnceNearExpiry()
        {
            var cache = new AuthenticationCache();
            var authenticator = new OAuthAuthenticator(cache, OAuthClientHelper.CreateOAuthClientWithCompanyFileScope("http://localhost/Identity.svc"));

            // Same credentials give the same cached object on the second call.
            var first = authenticator.Authenticate("ann", "pw");
            Assert.Same(first, authenticator.Authenticate("ann", "pw"));

            // Expiry five seconds inside the refresh threshold: with a 60-second threshold the
            // planted token would have 55 seconds left, under the threshold, so the next call must
            // refresh.
            var nearExpiry = DateTime.UtcNow.AddSeconds(OAuthSettings.CompanyFile.TokenExpiryThresholdSeconds - 5);
            cache.Set("ann", "pw", new OAuthTokenInfo(new AccessToken(first.AccessToken.SessionToken, nearExpiry), false));
            var refreshed = (OAuthTokenInfo)authenticator.Authenticate("ann", "pw");

            // The refreshed token is marked as such, carries a new session token and replaces the
            // cached one, while the first object keeps IsRefreshed false.
            Assert.True(refreshed.IsRefreshed);
            Assert.NotEqual(first.AccessToken.SessionToken, refreshed.AccessToken.SessionToken);
            Assert.Same(refreshed, authenticator.Authenticate("ann", "pw"));
            Assert.False(((OAuthTokenInfo)first).IsRefreshed);
        }

        [Fact]
        public void OAuthFailureIsLoggedAndThrownAgain()
        {
            var log = new StringWriter();
            var listener = new TextWriterTraceListener(log);
            // Trace.Listeners is global, so the listener is removed in the finally block whatever
            // happens.
            Trace.Listeners.Add(listener);
            try
            {
                var authenticator = new OAuthAuthenticator(new AuthenticationCache(), new ValnevikOAuthClient("http://localhost/Identity.svc", "id", "secret", "scope"));

                // An empty password gives an OAuthException, which must be both logged and
                // rethrown.
                var e = Assert.Throws<OAuthException>(() => authenticator.Authenticate("ann", ""));

                // Flushed so everything the listener wrote is in the StringWriter before it is
                // read.
                listener.Flush();
                Assert.Contains("OAuthException ErrorCode=" + e.ErrorCode + " HttpStatus=BadRequest", log.ToString());
            }
            finally
            {
                Trace.Listeners.Remove(listener);
            }
        }

        [Fact]
        public void PasswordSignInIsUsedWithCredentialsAndIdamWithout()
        {
            var cache = new AuthenticationCache();
            // Builds a message inspector over the one shared cache, sends a request through it and
            // returns the Authorization header it added.
            string BearerSentFor(CloudContext cloudContext)
            {
                var inspector = new HuxleyOAuthMessageInspector(cloudContext,
                    new OAuthAuthenticator(cache, new ValnevikOAuthClient("http://localhost/Identity.svc", "id", "secret", "scope")),
                    new CompanyFileAuthenticator(() => new CountingCompanyFileSts(), cache), new OAuthIdamAuthenticator(cache, IdamClient.Instance));
                var request = NewRequest();
                inspector.BeforeSendRequest(ref request, null);
                request.TryGetHttpHeader("Authorization", out var sent);
                return sent;
            }
            var context = NewContext(Guid.NewGuid());
            var idamContext = NewContext(Guid.NewGuid());
            // Without a password the inspector must take the IDAM path instead of the password
            // sign-in.
            idamContext.MyPassword = null;

            var bearer = BearerSentFor(context);
            var idamBearer = BearerSentFor(idamContext);

            // The password context's bearer is the token now in the shared cache; the other
            // context's bearer is the IDAM client's token.
            Assert.Equal("Bearer " + cache.GetMyDotToken(context.MyUsername, context.MyPassword).AccessToken.SessionToken, bearer);
            Assert.Equal("Bearer " + IdamClient.Instance.GetTokenInfo().AccessToken.SessionToken, idamBearer);
        }

        [Fact]
        public void CompanyFileSignInIsOncePerFileAndUserAndRefreshedWhenTheTokenChanges()
        {
            var cache = new AuthenticationCache();
            var sts = new CountingCompanyFileSts();
            // The factory returns the same counting STS every time, so sts.Calls records every
            // sign-in and refresh in order.
            var authenticator = new CompanyFileAuthenticator(() => sts, cache);
            var token = new OAuthTokenInfo(new AccessToken("one", DateTime.UtcNow.AddHours(1)), false);
            var context = NewContext(Guid.NewGuid());
            // Same company file, but no company file user name and a logged-in user instead, so it
            // signs in as that user.
            var identityContext = NewContext(context.CompanyFileId);
            identityContext.CompanyFileUsername = null;
            identityContext.LoggedInMyUsername = "ann@example.com";
            var otherIdentityContext = NewContext(context.CompanyFileId);
            otherIdentityContext.CompanyFileUsername = "";
            otherIdentityContext.LoggedInMyUsername = "bob@example.com";

            // The first call signs in as the file user; the repeat is served from the cache.
            var session = authenticator.Authenticate(token, context);
            Assert.Equal(session, authenticator.Authenticate(token, context));
            var identitySession = authenticator.Authenticate(token, identityContext);
            // An empty file user name is treated like null, so the session is still reused.
            identityContext.CompanyFileUsername = "";
            Assert.Equal(identitySession, authenticator.Authenticate(token, identityContext));
            // A different logged-in user on the same file needs a sign-in of its own.
            Assert.NotEqual(identitySession, authenticator.Authenticate(token, otherIdentityContext));
            // A token marked as refreshed makes the authenticator refresh the existing session
            // rather than sign in again, and the same session comes back.
            var refreshedSession = authenticator.Authenticate(new OAuthTokenInfo(new AccessToken("two", DateTime.UtcNow.AddHours(1)), true), context);

            Assert.NotEqual(session, identitySession);
            Assert.Equal(session, refreshedSession);
            // Each STS call is followed by Dispose, so every sign-in or refresh uses the STS once;
            // the two repeated calls add nothing.
            Assert.Equal(new[] { "Authenticate Administrator", "Dispose", "AuthenticateUsingMydot ann@example.com", "Dispose", "AuthenticateUsingMydot bob@example.com", "Dispose", "Refresh " + session, "Dispose" }, sts.Calls);
        }

        [Fact]
        public void CollaborationProxyCarriesTokenUserAgentAndCallTraceOnlyWithTheSwitchOn()
        {
            var context = NewContext(Guid.NewGuid());
            // Two hosts, since with the switch on the call goes to the OAuth path and with it off
            // to the plain one.
            using (TestSupport.Host<GatewayService, IGatewayService>(_baseAddress + "GatewayServiceOAuth.svc"))
            using (TestSupport.Host<GatewayService, IGatewayService>(_baseAddress + "GatewayService.svc"))
            {
                new RemoteServiceFactory().GetCollabServiceProxy<IGatewayService>(context, _baseAddress).Dispatch("on");
                var on = GatewayService.Calls.Last();
                // This factory gets FixedConfiguration(false) instead of
                // ConfigurationHelper.Instance; its call must reach the plain path with neither an
                // Authorization nor a call trace header.
                new CollaborationChannelFactory<IGatewayService>(new Uri(_baseAddress), context, new FixedConfiguration(false))
                    .CreateChannel<IGatewayService>().Dispatch("off");
                var off = GatewayService.Calls.Last();

                Assert.Equal("/GatewayServiceOAuth.svc", on["Address"]);
                Assert.StartsWith("Bearer ", on["Authorization"]);
                Assert.StartsWith("ArlClient/", on["User-Agent"]);
                // The call trace id must parse as a Guid.
                Assert.True(Guid.TryParse(on["x-myobarl-calltraceid"], out _));
                Assert.Equal("/GatewayService.svc", off["Address"]);
                Assert.False(off.ContainsKey("Authorization") || off.ContainsKey("x-myobarl-calltraceid"));
            }
        }

        [Fact]
        public void CallTraceIsLoggedOnlyWhileCommunicationTracingIsOn()
        {
            var logger = new RecordingLogger();
            // The inspector's logger is static, so it is replaced here and replaced again in the
            // finally block.
            ArlClientCallTraceMessageInspector.SetLogger(logger);
            try
            {
                // Runs once with tracing on and once with it off: the call trace header is added
                // both times, but only one line is logged.
                foreach (var tracing in new[] { "true", "false" })
                {
                    var inspector = new ArlClientCallTraceMessageInspector(new FixedConfiguration(true, "ActivateCommunicationTracing", tracing));
                    var request = NewRequest();
                    var state = inspector.BeforeSendRequest(ref request, null);
                    var reply = NewRequest();
                    // The state returned by BeforeSendRequest goes back into AfterReceiveReply, as
                    // WCF does with a real call.
                    inspector.AfterReceiveReply(ref reply, state);

                    Assert.True(request.TryGetHttpHeader("x-myobarl-calltraceid", out _));
                }

                var line = Assert.Single(logger.Lines);
                // The logged line names the request's action.
                Assert.Contains("Action=http://tempuri.org/IGatewayService/Dispatch", line);
            }
            finally
            {
                ArlClientCallTraceMessageInspector.SetLogger(new RecordingLogger());
            }
        }
    }
}

/*
 * Checks the client-side caches around cloud service calls: security token caches kept by string
 * key, the issued-token provider that fills them, company file sessions, service contract lookup,
 * and how a cloud channel factory is put together when the OAuth switch is off. The token caches,
 * the session cache, the contract cache and the windows-service flag are all reached through
 * static members. The tests therefore use fresh Guid keys, their own instances, or finally blocks
 * that restore what they change. The switch-off case runs SwitchOffProbe in a second application
 * domain built from a rewritten copy of the config file, and reads back only strings from it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.IdentityModel.Tokens;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Security.Tokens;
using VALNEVIK.Huxley.API.Core;
using VALNEVIK.Huxley.ServiceModel.Common;
using VALNEVIK.Huxley.ServiceModel.Compression;
using VALNEVIK.Huxley.ServiceModel.Helpers;
using VALNEVIK.Huxley.ServiceModel.Proxy;
using VALNEVIK.Huxley.ServiceModel.TokenCache;
using VALNEVIK.Huxley.Utilities.Context;
using VALNEVIK.Huxley.VersionIndependent.Utilities.Context;
using Xunit;

namespace VALNEVIK.Huxley.ServiceModel.Tests
{
    /// <summary>
    /// Token whose validity depends only on the expiry passed in: ValidFrom is always an hour
    /// before the current time, and it carries no keys.
    /// </summary>
    public class TestToken : SecurityToken
    {
        private readonly DateTime _validTo;

        public TestToken(DateTime validTo)
        {
            _validTo = validTo;
        }

        /// <summary>
        /// A new Guid per instance, so each token has its own Id.
        /// </summary>
        public override string Id { get; } = Guid.NewGuid().ToString();
        public override ReadOnlyCollection<SecurityKey> SecurityKeys => new ReadOnlyCollection<SecurityKey>(new SecurityKey[0]);
        public override DateTime ValidFrom => DateTime.UtcNow.AddHours(-1);
        public override DateTime ValidTo => _validTo;
    }

    /// <summary>
    /// Issuer that counts how often a token is really requested from it; every token it hands out
    /// expires an hour after issue, so a cache may keep it.
    /// </summary>
    public class CountingIssuer : IssuedSecurityTokenProvider
    {
        /// <summary>
        /// Read by the test to tell a cache hit from a fresh issue.
        /// </summary>
        public int Issued;

        protected override SecurityToken GetTokenCore(TimeSpan timeout)
        {
            Issued++;
            return new TestToken(DateTime.UtcNow.AddHours(1));
        }
    }

    /// <summary>
    /// Exposes the protected ChannelFactory of the gateway's cloud channel factory, so a test can
    /// open it and inspect its endpoint.
    /// </summary>
    public class GatewayChannelFactory : HuxleyChannelFactory
    {
        public GatewayChannelFactory(Uri baseAddress, CloudContext context)
            : base(baseAddress, typeof(IGatewayService), null, context, ConfigurationHelper.Instance)
        {
        }

        public ChannelFactory Factory => ChannelFactory;
    }

    /// <summary>Builds a cloud channel factory in a domain whose app.config leaves the OAuth switch off.</summary>
    public class SwitchOffProbe : MarshalByRefObject
    {
        /// <summary>
        /// Runs inside the probe's own domain, so the configuration it reads is the rewritten copy.
        /// The four strings are the endpoint address, whether the credentials use the shared token
        /// cache for the context's key with host and port appended, the cloud user name and
        /// password, and the company file parameters of the token request as name=value pairs.
        /// </summary>
        public string[] Describe(Guid companyFileId, Guid userId)
        {
            var context = new CloudContext
            {
                MyUsername = "ann", MyPassword = "pw", MyUserId = userId, CompanyFileId = companyFileId,
                CompanyFileUsername = "Administrator", CompanyFilePassword = "file", IdentityProviderUrl = "http://localhost/Sts.svc"
            };
            var factory = new GatewayChannelFactory(new Uri("http://localhost:8080/"), context).Factory;
            // Opening applies HuxleyEndpointBehavior and builds the federation binding's channel stack.
            factory.Open();
            var credentials = factory.Endpoint.Behaviors.Find<CachedClientCredentials>();
            // The cast fails unless the endpoint's binding wraps the federation binding, whose
            // inner binding holds the token request parameters.
            var binding = (CustomBinding<WS2007FederationHttpBinding>)factory.Endpoint.Binding;
            // Strings cross the domain boundary by value, which is why the cache comparison is
            // turned into True or False.
            return new[]
            {
                factory.Endpoint.Address.Uri.ToString(),
                (credentials.TokenCache == SecurityTokenCacheFactory.GetSecurityTokenCache(context.GetCacheKey() + "localhost:8080")).ToString(),
                credentials.UserName.UserName + "/" + credentials.UserName.Password,
                string.Join(",", binding.InnerBinding.Security.Message.TokenRequestParameters.Select(e => e.LocalName + "=" + e.InnerText))
            };
        }
    }

    /// <summary>
    /// Company file that only records whether it was disposed, so the test can see the session
    /// cache dispose it on removal.
    /// </summary>
    public class SessionFile : ICompanyFile
    {
        public bool Disposed;
        public ICompanyFileLicence Licence => null;
        public void Dispose() => Disposed = true;
    }

    /// <summary>
    /// Contract lookup fixtures: one attribute, two attributes and none.
    /// </summary>
    [EndpointContract(typeof(IGatewayService))]
    public class OneContract { }

    [EndpointContract(typeof(IGatewayService)), EndpointContract(typeof(IOrdersService))]
    public class TwoContracts { }

    public class NoContract { }

    public class CacheTests
    {
        [Fact]
        public void TokenCachesAreOnePerKeyAndReinitialisedOrRemoved()
        {
            // The Guid in the first key ties that cache to a company file, so
            // RemoveTokenCacheByCompanyFileId can find it, and keeps the key apart from other
            // tests.
            var fileId = Guid.NewGuid();
            var first = SecurityTokenCacheFactory.GetSecurityTokenCache("first" + fileId);
            var second = SecurityTokenCacheFactory.GetSecurityTokenCache("second");
            first.Token = second.Token = new TestToken(DateTime.UtcNow.AddHours(1));
            first.IsInitialised = second.IsInitialised = true;

            Assert.Same(first, SecurityTokenCacheFactory.GetSecurityTokenCache("first" + fileId));
            // Resetting one key clears only that cache: second loses its token and initialised
            // flag while first still holds a valid token.
            SecurityTokenCacheFactory.ReinitialiseTokenCache("second");
            Assert.Equal(new object[] { false, null, true }, new object[] { second.IsInitialised, second.Token, first.IsValidToken() });
            // Resetting all caches reaches first too, after which it no longer reports a valid
            // token.
            SecurityTokenCacheFactory.ReinitialiseTokenCaches();
            Assert.Equal(new object[] { false, false }, new object[] { first.IsInitialised, first.IsValidToken() });
            // Removing by file id drops the cache whose key includes that id, so the next lookup
            // builds a new instance.
            SecurityTokenCacheFactory.RemoveTokenCacheByCompanyFileId(fileId);
            Assert.NotSame(first, SecurityTokenCacheFactory.GetSecurityTokenCache("first" + fileId));
        }

        [Fact]
        public void IssuedTokenIsCachedWhileValidAndAskedForAgainOnceExpired()
        {
            // A private cache rather than one from the factory, so no other test sees its token.
            var cache = new SecurityTokenCache();
            var updates = 0;
            cache.TokenUpdated += (sender, e) => updates++;
            var issuer = new CountingIssuer();
            var provider = new CachedIssuedSecurityTokenProvider(issuer, new CachedClientCredentials(cache, null));

            // The first call asks the issuer; the second returns the same cached token without
            // asking again.
            var token = provider.GetToken(TimeSpan.FromSeconds(5));
            Assert.Same(token, provider.GetToken(TimeSpan.FromSeconds(5)));
            // Replacing the cached token with one that expired a minute ago sends the next call
            // back to the issuer. TokenUpdated fires on every assignment: the first issue, this
            // line and the renewal make three, while the issuer is asked twice.
            cache.Token = new TestToken(DateTime.UtcNow.AddMinutes(-1));
            var renewed = provider.GetToken(TimeSpan.FromSeconds(5));

            Assert.Equal(2, issuer.Issued);
            Assert.Same(renewed, cache.Token);
            Assert.Equal(3, updates);
        }

        [Fact]
        public void CloudFactoryWithTheOAuthSwitchOffUsesCachedCredentialsAndCompanyFileParameters()
        {
            // A copy of the running test configuration with only the OAuth switch value changed;
            // if that exact key and value text is absent, Replace changes nothing and the copy
            // keeps the original setting.
            var config = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".config");
            File.WriteAllText(config, File.ReadAllText(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile)
                .Replace("key=\"OAuthFeatureSwitch\" value=\"true\"", "key=\"OAuthFeatureSwitch\" value=\"false\""));
            // Same application base so the new domain loads the same assemblies, but its own
            // configuration file, since a domain's configuration file is fixed when the domain is
            // created.
            var domain = AppDomain.CreateDomain("OAuth switch off", null, new AppDomainSetup
            {
                ApplicationBase = AppDomain.CurrentDomain.SetupInformation.ApplicationBase,
                ConfigurationFile = config
            });
            try
            {
                // SwitchOffProbe derives from MarshalByRefObject, so this creates it inside the
                // new domain and hands back a proxy; Describe then runs there.
                var probe = (SwitchOffProbe)domain.CreateInstanceAndUnwrap(typeof(SwitchOffProbe).Assembly.FullName, typeof(SwitchOffProbe).FullName);
                Guid fileId = Guid.NewGuid(), userId = Guid.NewGuid();

                // With the switch off, the address is the gateway's plain path rather than the
                // OAuth one, and the session id and licence parameters are empty because the
                // context sets neither.
                Assert.Equal(new[]
                {
                    "http://localhost:8080/GatewayService.svc", "True", "ann/pw",
                    $"CompanyFileId={fileId},CompanyFileUserName=Administrator,CompanyFilePassword=file,CompanyFileSessionId=,UserId={userId},ApplicationLicenceXml="
                }, probe.Describe(fileId, userId));
            }
            finally
            {
                // The domain is unloaded before its configuration file is deleted.
                AppDomain.Unload(domain);
                File.Delete(config);
            }
        }

        [Fact]
        public void CompanyFileSessionsAreKeptOnlyInAWindowsServiceAndDisposedWhenRemoved()
        {
            var notKept = new SessionFile();
            var kept = new SessionFile();
            try
            {
                // Added while the flag is still false, so this session is not kept.
                CompanyFileSessionCache.AddSession("desktop", notKept);
                // The flag is static; the finally block puts it back to false so later tests see
                // the default.
                ApplicationContext.IsWindowsService = true;
                CompanyFileSessionCache.AddSession("service", kept);

                Assert.Null(CompanyFileSessionCache.GetSession("desktop"));
                Assert.Same(kept, CompanyFileSessionCache.GetSession("service"));
                // Removing a kept session disposes it as well as dropping it from the cache.
                CompanyFileSessionCache.RemoveSession("service", kept);
                Assert.True(kept.Disposed);
                Assert.Null(CompanyFileSessionCache.GetSession("service"));
            }
            finally
            {
                ApplicationContext.IsWindowsService = false;
            }
        }

        [Fact]
        public void ContractsComeFromEndpointContractAttributesAndSingleOnesAreCached()
        {
            var cache = new ConcurrentDictionary<Type, Type>();
            // Swaps in an empty dictionary so the test can see what gets cached.
            ServiceContractDescriptionHelper.InjectConcurrentDictionaryForTesting(cache);

            Assert.Equal(typeof(IGatewayService), ServiceContractDescriptionHelper.FindServiceContractType(typeof(OneContract)));
            // Sorted by name so the order in which the contracts come back plays no part in the
            // check.
            Assert.Equal(new[] { typeof(IGatewayService), typeof(IOrdersService) }, ServiceContractDescriptionHelper.FindServiceContractTypes(typeof(TwoContracts)).OrderBy(t => t.Name));
            Assert.Null(ServiceContractDescriptionHelper.FindServiceContractType(typeof(NoContract)));
            // Only the single-contract lookup was cached: neither the two-contract type nor the
            // type with no attribute left an entry.
            Assert.Equal(new[] { typeof(OneContract) }, cache.Keys);

            // A planted entry wins over the missing attribute, showing the cache is consulted
            // first.
            cache[typeof(NoContract)] = typeof(IOrdersService);
            Assert.Equal(typeof(IOrdersService), ServiceContractDescriptionHelper.FindServiceContractType(typeof(NoContract)));
        }
    }
}

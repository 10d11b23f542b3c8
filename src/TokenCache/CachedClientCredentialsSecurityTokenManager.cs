/*
 * Hands out token providers for a CachedClientCredentials. When the base manager would create an
 * issued-token provider, that provider is wrapped in a CachedIssuedSecurityTokenProvider that uses
 * the credentials' token cache; any other requirement gets a new base provider.
 */
using System.IdentityModel.Selectors;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Security.Tokens;

namespace VALNEVIK.Huxley.ServiceModel.TokenCache
{
	public class CachedClientCredentialsSecurityTokenManager : ClientCredentialsSecurityTokenManager
	{
		public CachedClientCredentialsSecurityTokenManager(CachedClientCredentials clientCredentials)
			: base(clientCredentials)
		{
		}

		public override SecurityTokenProvider CreateSecurityTokenProvider(SecurityTokenRequirement tokenRequirement)
		{
			var provider = base.CreateSecurityTokenProvider(tokenRequirement) as IssuedSecurityTokenProvider;
			if (provider == null)
			{
				return base.CreateSecurityTokenProvider(tokenRequirement);
			}

			return new CachedIssuedSecurityTokenProvider(provider, (CachedClientCredentials)ClientCredentials);
		}
	}
}

/*
 * Holds one security token and raises TokenUpdated on every assignment, null included.
 * IsValidToken compares the token's ValidTo, in UTC, with DateUtility.NowForServices, and a token
 * that expires exactly now still counts as valid.
 */
using System;
using System.IdentityModel.Tokens;

using VALNEVIK.Huxley.Utilities;

namespace VALNEVIK.Huxley.ServiceModel.TokenCache
{
	public class SecurityTokenCache
	{
		private SecurityToken cachedToken;

		public event EventHandler TokenUpdated;

		public SecurityToken Token
		{
			get { return cachedToken; }
			set
			{
				cachedToken = value;
				TokenHasBeenUpdated();
			}
		}

		public bool IsInitialised { get; set; }

		public Boolean IsValidToken()
		{
			if (cachedToken == null)
			{
				return false;
			}
			return cachedToken.ValidTo.ToUniversalTime() >= DateUtility.NowForServices();
		}

		private void TokenHasBeenUpdated()
		{
			if (TokenUpdated != null)
			{
				TokenUpdated(this, EventArgs.Empty);
			}
		}
	}
}

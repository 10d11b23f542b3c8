/*
 * Fronts an issued-token provider with a token cache held by the client credentials. The
 * constructor copies the inner provider's settings onto this instance. GetTokenCore returns the
 * cached token while it is unexpired and the cache is initialised, and otherwise fetches a token
 * from the inner provider and stores it. The explicit ICommunicationObject members pass opening,
 * closing, aborting, state and events straight to the inner provider.
 */
using System;
using System.IdentityModel.Selectors;
using System.IdentityModel.Tokens;
using System.ServiceModel;
using System.ServiceModel.Security.Tokens;
using VALNEVIK.Huxley.VersionIndependent.Utilities.Logging;

namespace VALNEVIK.Huxley.ServiceModel.TokenCache
{
	public class CachedIssuedSecurityTokenProvider : IssuedSecurityTokenProvider, ICommunicationObject, IDisposable
	{
		private static readonly ILogger _logger = LogManager.GetCurrentClassLogger();

		private CachedClientCredentials ClientCredentials { get; set; }

		private IssuedSecurityTokenProvider InnerProvider { get; set; }

		/// <summary>
		/// Settings are copied once here, so later changes to the inner provider are not seen. The
		/// behavior and request-parameter collections are get-only, so their items are added one by
		/// one, as the same object references.
		/// </summary>
		public CachedIssuedSecurityTokenProvider(IssuedSecurityTokenProvider provider, CachedClientCredentials clientCredentials)
		{
			this.InnerProvider = provider;
			this.ClientCredentials = clientCredentials;
			this.CacheIssuedTokens = provider.CacheIssuedTokens;
			this.IdentityVerifier = provider.IdentityVerifier;
			this.IssuedTokenRenewalThresholdPercentage = provider.IssuedTokenRenewalThresholdPercentage;
			this.IssuerAddress = provider.IssuerAddress;
			this.IssuerBinding = provider.IssuerBinding;
			foreach (var endpointBehavior in provider.IssuerChannelBehaviors)
			{
				this.IssuerChannelBehaviors.Add(endpointBehavior);
			}
			this.KeyEntropyMode = provider.KeyEntropyMode;
			this.MaxIssuedTokenCachingTime = provider.MaxIssuedTokenCachingTime;
			this.MessageSecurityVersion = provider.MessageSecurityVersion;
			this.SecurityAlgorithmSuite = provider.SecurityAlgorithmSuite;
			this.SecurityTokenSerializer = provider.SecurityTokenSerializer;
			this.TargetAddress = provider.TargetAddress;
			foreach (var tokenRequestParameter in provider.TokenRequestParameters)
			{
				this.TokenRequestParameters.Add(tokenRequestParameter);
			}
		}

		protected override SecurityToken GetTokenCore(TimeSpan timeout)
		{
			// The lock is on the cache object shared through the credentials, so concurrent
			// callers on one cache fetch one at a time, and those that were waiting find the newly
			// stored token and return it.
			lock (ClientCredentials.TokenCache)
			{
				// Both must hold; a token past its ValidTo time, or a cache whose IsInitialised
				// flag has been cleared, leads to a fresh fetch.
				if (ClientCredentials.TokenCache.IsValidToken() && ClientCredentials.TokenCache.IsInitialised)
				{
					_logger.Debug(string.Format("Getting cached token from {0}", InnerProvider.IssuerAddress));
					return ClientCredentials.TokenCache.Token;
				}

				// The fetch runs while the lock is held, so other callers on this cache wait for
				// it; a fetch that throws leaves the cache unchanged.
				var securityToken = InnerProvider.GetToken(timeout);

				// Setting Token raises the cache's TokenUpdated event while the lock is still
				// held.
				ClientCredentials.TokenCache.Token = securityToken;
				ClientCredentials.TokenCache.IsInitialised = true;

				_logger.Information("Caching new security token from {0}", InnerProvider.IssuerAddress);

				return securityToken;
			}
		}

		#region Interface members

		/// <summary>
		/// Dispose closes the inner provider rather than aborting it.
		/// </summary>
		void IDisposable.Dispose()
		{
			InnerProvider.Close();
		}

		void ICommunicationObject.Abort()
		{
			InnerProvider.Abort();
		}

		IAsyncResult ICommunicationObject.BeginClose(TimeSpan timeout, AsyncCallback callback, object state)
		{
			return InnerProvider.BeginClose(timeout, callback, state);
		}

		IAsyncResult ICommunicationObject.BeginClose(AsyncCallback callback, object state)
		{
			return InnerProvider.BeginClose(callback, state);
		}

		IAsyncResult ICommunicationObject.BeginOpen(TimeSpan timeout, AsyncCallback callback, object state)
		{
			return InnerProvider.BeginOpen(timeout, callback, state);
		}

		IAsyncResult ICommunicationObject.BeginOpen(AsyncCallback callback, object state)
		{
			return InnerProvider.BeginOpen(callback, state);
		}

		void ICommunicationObject.Close(TimeSpan timeout)
		{
			InnerProvider.Close(timeout);
		}

		void ICommunicationObject.Close()
		{
			InnerProvider.Close();
		}

		/// <summary>
		/// Handlers are attached to the inner provider's events, so the sender they receive is the
		/// inner provider, not this wrapper.
		/// </summary>
		event EventHandler ICommunicationObject.Closed
		{
			add { InnerProvider.Closed += value; }
			remove { InnerProvider.Closed -= value; }
		}

		event EventHandler ICommunicationObject.Closing
		{
			add { InnerProvider.Closing += value; }
			remove { InnerProvider.Closing -= value; }
		}

		void ICommunicationObject.EndClose(IAsyncResult result)
		{
			InnerProvider.EndClose(result);
		}

		void ICommunicationObject.EndOpen(IAsyncResult result)
		{
			InnerProvider.EndOpen(result);
		}

		event EventHandler ICommunicationObject.Faulted
		{
			add { InnerProvider.Faulted += value; }
			remove { InnerProvider.Faulted -= value; }
		}

		CommunicationState ICommunicationObject.State
		{
			get { return InnerProvider.State; }
		}

		void ICommunicationObject.Open(TimeSpan timeout)
		{
			InnerProvider.Open(timeout);
		}

		void ICommunicationObject.Open()
		{
			InnerProvider.Open();
		}

		event EventHandler ICommunicationObject.Opened
		{
			add { InnerProvider.Opened += value; }
			remove { InnerProvider.Opened -= value; }
		}

		event EventHandler ICommunicationObject.Opening
		{
			add { InnerProvider.Opening += value; }
			remove { InnerProvider.Opening -= value; }
		}
		#endregion
	}
}

/*
 * Keeps one process-wide SecurityTokenCache for each identifier string in a concurrent dictionary.
 * Reinitialising clears a cache's token and flag but keeps the object, so providers holding it
 * fetch a new token on their next request.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;

using VALNEVIK.Huxley.Utilities;
using VALNEVIK.Huxley.VersionIndependent.Utilities.Logging;

namespace VALNEVIK.Huxley.ServiceModel.TokenCache
{
	public class SecurityTokenCacheFactory
	{
		private static readonly ILogger _logger = LogManager.GetCurrentClassLogger();

		private static readonly ConcurrentDictionary<string, SecurityTokenCache> _securityTokenCaches = new ConcurrentDictionary<string, SecurityTokenCache>();

		public static int TokenCacheCount
		{
			get { return _securityTokenCaches.Count; }
		}

		public static SecurityTokenCache GetSecurityTokenCache(string cacheIdentifier)
		{
			_logger.Debug("Getting SecurityTokenCache for {0} cache key.", cacheIdentifier);
			// A new cache is constructed on every call even when the key exists, and GetOrAdd
			// discards it in favour of the stored one.
			return _securityTokenCaches.GetOrAdd(cacheIdentifier, new SecurityTokenCache());
		}

		public static void ReinitialiseTokenCaches()
		{
			_logger.Information("ReInitializing all token caches");
			// Each cache is reset under the lock that a token fetch takes on it.
			_securityTokenCaches.Values.ForEach(v =>
			{
				lock (v)
				{
					v.IsInitialised = false;
					v.Token = null;
				}
			});
		}

		public static void ReinitialiseTokenCache(string cacheIdentifier)
		{
			SecurityTokenCache tokenCache;
			if (_securityTokenCaches.TryGetValue(cacheIdentifier, out tokenCache))
			{
				_logger.Information("Remove token cache for cache key: {0}", cacheIdentifier);
				lock (tokenCache)
				{
					tokenCache.IsInitialised = false;
					tokenCache.Token = null;
				}
			}
		}

		public static void RemoveTokenCacheByCompanyFileId(Guid? companyFileId)
		{
			if (!companyFileId.HasValue)
			{
				return;
			}

			// Picks the first key that contains the Guid in its default hyphenated form, so only
			// one entry is removed even if several keys contain it; a later lookup by that key
			// creates a new empty cache.
			var cachedKey = _securityTokenCaches.Keys.FirstOrDefault(k => k.Contains(companyFileId.ToString()));
			if (!string.IsNullOrEmpty(cachedKey))
			{
				_logger.Information("Removing token cache for company file {0}", companyFileId);
				SecurityTokenCache outCache;
				_securityTokenCaches.TryRemove(cachedKey, out outCache);
			}
		}

		/// <summary>
		/// Drops every cache without resetting it, so a provider still holding one keeps its token.
		/// </summary>
		public static void NullInternalStore()
		{
			_securityTokenCaches.Clear();
		}
	}
}

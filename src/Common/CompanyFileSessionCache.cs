/*
 * Caches ICompanyFile objects by session key in a process-wide MemoryCache, but only when running
 * as a Windows service. Elsewhere AddSession and RemoveSession do nothing, and the caller keeps
 * disposing its own objects. Entries expire after a sliding timeout taken from configuration. The
 * removal callback disposes each cached object, whether it expired or was removed, so a file the
 * cache accepted belongs to the cache from then on. One lock serialises adds, lookups, removals
 * and the callback.
 */
using System;
using System.Configuration;
using System.Globalization;
using System.Runtime.Caching;
using VALNEVIK.Huxley.API.Core;
using VALNEVIK.Huxley.VersionIndependent.Utilities.Context;

namespace VALNEVIK.Huxley.ServiceModel.Common
{
    public static class CompanyFileSessionCache
    {
        private static readonly Lazy<MemoryCache> _cache = new Lazy<MemoryCache>(() => new MemoryCache("CompanyFileCache"));
        public static readonly DateTime StartDateTime = Utilities.DateUtility.NowForServices();
        private static readonly object _lock = new object();
        private static int _userSessionTimeout;

        public static int UserSessionTimeoutInMinutes
        {
            get
            {
                // Zero means the setting has not been read yet. A configured 0 leaves the field at
                // 0, so the setting is read again on every access.
                if (_userSessionTimeout == 0)
                {
                    //Try Get from config. If missing return 60.
                    try
                    {
                        if (!int.TryParse(ConfigurationManager.AppSettings["UserSessionTimeout"], NumberStyles.Integer,
                            CultureInfo.InvariantCulture, out _userSessionTimeout))
                        {
                            // TryParse writes 0 on failure, so the default must be assigned
                            // afterwards. A missing setting arrives as null and also ends here
                            // with 60.
                            _userSessionTimeout = 60;
                        }
                    }
                    catch (Exception)
                    {
                        _userSessionTimeout = 60;
                    }
                }
                return _userSessionTimeout;
            }
        }

        private static MemoryCache Cache => _cache.Value;

        public static void AddSession(string sessionKey, ICompanyFile cf)
        {
            //do not cache ICompanyFile if it's not a windows service, so Dispose is handled and used as is
            if (!ApplicationContext.IsWindowsService)
            {
                return;
            }

            lock (_lock)
            {
                // A key that is already present keeps its existing entry. The new cf is not cached
                // and stays the caller's to dispose.
                if (Cache.Contains(sessionKey))
                {
                    return;
                }

                var policy = new CacheItemPolicy();
                policy.RemovedCallback += CacheItemRemoved;
                // The arguments are days, hours, minutes and seconds, so the default of 60 gives a
                // one-hour window that is renewed each time the entry is read.
                policy.SlidingExpiration = new TimeSpan(0, 0, UserSessionTimeoutInMinutes, 0);
                Cache.Add(sessionKey, cf, policy);
            }
        }

        public static ICompanyFile GetSession(string sessionKey)
        {
            lock (_lock)
            {
                // A null or empty key returns null without querying the cache.
                return !string.IsNullOrEmpty(sessionKey) && Cache.Contains(sessionKey)
                    ? (ICompanyFile)Cache.Get(sessionKey)
                    : null;
            }
        }

        public static void RemoveSession(string sessionKey, ICompanyFile cf)
        {
            //do not remove ICompanyFile if it's not a windows service, ICompanyFile is disposable
            if (!ApplicationContext.IsWindowsService)
            {
                return;
            }

            lock (_lock)
            {
                if (!Cache.Contains(sessionKey))
                {
                    return;
                }

                // Removing the entry fires CacheItemRemoved, which disposes the cached object.
                Cache.Remove(sessionKey);
            }
        }

        private static void CacheItemRemoved(CacheEntryRemovedArguments args)
        {
            lock (_lock)
            {
                if (args.CacheItem == null)
                {
                    return;
                }

                var cf = (ICompanyFile)args.CacheItem.Value;
                cf?.Dispose();
            }
        }
    }
}

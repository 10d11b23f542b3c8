/*
 * Finds the service contract types named by EndpointContractAttribute on a service implementation
 * type. The answer is cached in a static concurrent dictionary when there is exactly one.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel.Description;

namespace VALNEVIK.Huxley.ServiceModel.Helpers
{
    public class ServiceContractDescriptionHelper
    {
        private static ConcurrentDictionary<Type, Type> _cache = new ConcurrentDictionary<Type, Type>();
        
        /// <summary>
        /// Replaces the static cache for every caller in the process.
        /// </summary>
        public static void InjectConcurrentDictionaryForTesting(ConcurrentDictionary<Type, Type> dict)
        {
            _cache = dict;
        }

        public static Type FindServiceContractType(Type serviceImplementorType)
        {
            return FindServiceContractTypes(serviceImplementorType).FirstOrDefault();
        }

        public static Type[] FindServiceContractTypes(Type serviceImplementorType)
        {
            // A cache hit always returns one contract, because only single-contract types are
            // stored.
            if (_cache.ContainsKey(serviceImplementorType))
            {
                return new[] { _cache[serviceImplementorType] };
            }

            if (serviceImplementorType == null)
            {
                throw new ArgumentNullException("serviceImplementorType");
            }
            // Inherited attributes are not read, so attributes on a base class are ignored.
            var attributes = serviceImplementorType.GetCustomAttributes(typeof(EndpointContractAttribute), false);

            if (attributes.Any())
            {
                var serviceTypes =
                    attributes.Cast<EndpointContractAttribute>().Select(attribute => attribute.ServiceContractType).ToArray();
                // Types with several contracts are not cached and are reflected over on every
                // call. FindServiceContractType returns the first of them, or null when there are
                // none.
                if (serviceTypes.Length == 1)
                    _cache.TryAdd(serviceImplementorType, serviceTypes.First());
                return serviceTypes;
            }
            return new Type[] { };
        }
    }
}

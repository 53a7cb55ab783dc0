/*
 * Looks up localization resource strings by language ID and resource name from a repository of
 * LocalizationResource rows. A private helper keeps values in the injected memory cache, going to
 * the repository only on a cache miss. The public lookup by name and language queries the
 * repository's Table directly and does not use the cache.
 */
using EntityModel.Internal;
using LorlaNor.Core;
using Microsoft.Extensions.Caching.Memory;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace LorlaNor.Services.Misc
{
    public class LocalizationService : ILocalizationService
    {
        private readonly IMemoryCache _cache;
        private readonly IRepository<LocalizationResource> _LocalizationResourceDatabase;
        public LocalizationService(IMemoryCache cache, IRepository<LocalizationResource> LocalizationResourceDatabase)
        {
            _cache = cache;
            _LocalizationResourceDatabase = LocalizationResourceDatabase;
        }

        /// <summary>
        /// Read-through cache: the first request for a language and name pair loads the value from
        /// the repository and stores it, and later calls for the same pair are served from memory.
        /// </summary>
        private async Task<string> GetResourceValueFromCacheAsync(string resourceName, int languageId)
        {
            // Language ID comes first, so language 3 with name "Greeting" gives the key
            // "3_Greeting", and the same name in another language gets its own entry.
            var resourceKey = $"{languageId}_{resourceName}";
            string resource;
            if (!_cache.TryGetValue(resourceKey, out resource))
            {
                resource = ( await _LocalizationResourceDatabase.First(x => x.LanguageID == languageId && x.ResourceName == resourceName, true)).ResourceValue;
                // The entry is stored with no expiration options, so it stays until the cache
                // itself removes it.
                _cache.Set(resourceKey, resource);
            }

            return resource;
        }

        public virtual LocalizationResource GetLocalizationResourceByName(string resourceName)
        {
            return null;
        }
        public virtual LocalizationResource GetLocalizationResourceByName(string resourceName, int languageId, bool logIfNotFound = true)
        {
            // Filtering on both language ID and exact resource name narrows the rows to that one
            // pair, and the ordering only decides which row comes first if several match.
            var query = from lsr in _LocalizationResourceDatabase.Table
                        orderby lsr.ResourceName
                        where lsr.LanguageID == languageId &&
                              lsr.ResourceName == resourceName
                        select lsr;
            // FirstOrDefault returns null when no row matches.
            var localeStringResource = query.FirstOrDefault();
            return localeStringResource;
        }
        public virtual Dictionary<string, KeyValuePair<int, string>> GetAllResourceValues(int languageId, bool? loadPublicLocales)
        {
            return null;
        }
        public virtual string GetResource(string resourceKey)
        {
            return null;
        }
        public virtual string GetResource(string resourceKey, int languageId, bool logIfNotFound = true, string defaultValue = "", bool returnEmptyIfNotFound = false)
        {
            return null;
        }

        public virtual LocalizationResource GetLocaleStringResourceById(int localeStringResourceId)
        {
            return null;
        }
        public virtual LocalizationResource GetLocaleStringResourceByName(string resourceName)
        {
            return null;
        }
        public virtual LocalizationResource GetLocaleStringResourceByName(string resourceName, int languageId, bool logIfNotFound = true)
        {
            return null;
        }

    }
}

/*
 * Contract for reading paged entity data, with or without a filter, and a migration validation
 * snapshot from a container given by URL.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using LorlaNor.Core.Infrastructure;

namespace LorlaNor.Services
{
    public interface IContainerService
    {
        /// <summary>
        /// Pages start at 1 and hold up to 1000 entries by default, and the result comes back as
        /// TRoot.
        /// </summary>
        Task<TRoot> GetEntities<T, TRoot>(string containerUrl, int limit = 1000, int page = 1);
        Task<TRoot> GetEntitiesWithFilter<T, TRoot>(string containerUrl, string filter, int limit = 1000, int page = 1);

        Task<string> GetMigrateValidationSnapshotJson(string containerUrl, bool includeTotalCount = false);
    }
}

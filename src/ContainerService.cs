/*
 * Reads entity pages from a container API whose address is passed in with each call, rather than
 * fixed on the HttpClient. Every public method first calls PrepareClient, which copies the
 * caller's bearer token onto the shared client the first time and turns containerUrl into an
 * absolute Uri. The type name of T becomes the route segment. Successful replies are deserialized
 * with Newtonsoft.Json into TRoot. A non-success status gives default(TRoot), or null for the
 * snapshot call, instead of an exception.
 */
using System.Net.Http.Headers;
using EntityModel.Internal;
using Microsoft.AspNetCore.Http;
using LorlaNor.Core;

namespace LorlaNor.Services;

public class ContainerService : IContainerService
{
    private readonly HttpClient _httpClient;
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly IRepository<Source> _sourceRepository;

    /// <summary>
    /// Matched case-sensitively against typeof(T).Name; a type named License gets IsMigrate=true,
    /// one named license would not.
    /// </summary>
    private static readonly HashSet<string> MigrateQueryEntities = new(StringComparer.Ordinal)
    {
        "SystemSetting",
        "ErpConditionFieldTag",
        "ProjectMethodGroup",
        "LicenseCodeCatalog",
        "License"
    };

    public ContainerService(IHttpContextAccessor httpContextAccessor, IRepository<Source> sourceRepository, HttpClient httpClient)
    {
        _sourceRepository = sourceRepository;
        _httpContextAccessor = httpContextAccessor;
        _httpClient = httpClient;
    }

    public async Task<TRoot> GetEntities<T, TRoot>(string containerUrl, int limit = 1000, int page = 1)
    {
        var containerAddress = PrepareClient(containerUrl);
        TRoot responses = default;
        var specialFilter = MigrateQueryEntities.Contains(typeof(T).Name) ? "&IsMigrate=true" : "";
        var response = await _httpClient.GetAsync(new Uri(containerAddress, $"{typeof(T).Name}?Limit={limit}&Page={page}{specialFilter}"));

        if (response.IsSuccessStatusCode)
        {
            var json = await response.Content.ReadAsStringAsync();
            responses = Newtonsoft.Json.JsonConvert.DeserializeObject<TRoot>(json);
        }

        return responses;
    }

    public async Task<TRoot> GetEntitiesWithFilter<T, TRoot>(string containerUrl, string filter, int limit = 1000, int page = 1)
    {
        var containerAddress = PrepareClient(containerUrl);
        TRoot responses = default;
        var specialFilter = MigrateQueryEntities.Contains(typeof(T).Name) ? "&IsMigrate=true" : "";
        // filter is inserted unescaped, so the caller must pass it already URL-encoded.
        var response = await _httpClient.GetAsync(new Uri(containerAddress, $"{typeof(T).Name}?Limit={limit}&Page={page}&Filters={filter}{specialFilter}"));

        if (response.IsSuccessStatusCode)
        {
            var json = await response.Content.ReadAsStringAsync();
            responses = Newtonsoft.Json.JsonConvert.DeserializeObject<TRoot>(json);
        }

        return responses;
    }

    public async Task<string> GetMigrateValidationSnapshotJson(string containerUrl, bool includeTotalCount = false)
    {
        var containerAddress = PrepareClient(containerUrl);
        // Written out by hand because bool.ToString would give "True" rather than the lowercase
        // value sent here.
        var flag = includeTotalCount ? "true" : "false";
        var response = await _httpClient.GetAsync(new Uri(containerAddress, $"SystemMigrate/ValidationSnapshot?include_total_count={flag}"));
        if (!response.IsSuccessStatusCode)
        {
            return null;
        }

        // Returns the raw JSON text without deserializing it.
        return await response.Content.ReadAsStringAsync();
    }

    /// <summary>
    /// Gives the address of the container that containerUrl names, for each call; the token is set
    /// only on first use.
    /// </summary>
    private Uri PrepareClient(string containerUrl)
    {
        if (_httpClient.DefaultRequestHeaders.Authorization == null)
        {
            _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(
                "Bearer", _httpContextAccessor.HttpContext.Request.Headers.Authorization.ToString().Replace("Bearer ", ""));
        }

        // containerUrl must be absolute; a null or relative value makes the Uri constructor throw.
        return new Uri($"{containerUrl}");
    }
}

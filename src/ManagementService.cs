/*
 * Calls a management API for container info, a container flag and integration licenses. Each
 * request is authenticated with an X-Api-Key-X header taken from the caller or from
 * LorlaNorVersion.ApiKey. Replies are deserialized with System.Text.Json default options, which
 * match property names case-sensitively. A non-success status gives null or false instead of an
 * exception.
 */
using System.Text.Json;
using System.Net.Http.Json;
using LorlaNor.Core;
using LorlaNor.Core.Models.Management;

namespace LorlaNor.Services;

public class ManagementService : IManagementService
{
    private readonly HttpClient _httpClient;

    public ManagementService(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    public async Task<ContainerResponse> GetContainerInfo(string apiKey)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, "api/v1/Container/Info");
        request.Headers.TryAddWithoutValidation("X-Api-Key-X", apiKey);

        // ResponseHeadersRead returns once headers arrive, so the body is streamed into the
        // deserializer instead of being buffered first.
        using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);

        if (!response.IsSuccessStatusCode)
            return null;

        using var stream = response.Content.ReadAsStream();
        return JsonSerializer.Deserialize<ContainerResponse>(stream);
    }

    public async Task<Container> UpdateContainerUniqueIdUsedField(bool uniqueIdUsed)
    {
        // The bool is formatted by interpolation, so the query carries "True" or "False" with a
        // capital letter.
        using var request = new HttpRequestMessage(HttpMethod.Put, $"api/v1/Container/UniqueIdUsed?uniqueIdIsUsed={uniqueIdUsed}");
        request.Headers.TryAddWithoutValidation("X-Api-Key-X", LorlaNorVersion.ApiKey);

        using var response = await _httpClient.SendAsync(request);

        if (response.IsSuccessStatusCode)
        {
            var jsonString = await response.Content.ReadAsStringAsync();
            // The reply is unwrapped from Root to its Container property.
            var container = JsonSerializer.Deserialize<Root>(jsonString).Container;
            return container;
        }

        return null;
    }

    public async Task<IntegrationLicenseRootResponse> UpdateContainerIntegrationLicense(string apiKey, List<(string integrationLicenseName, bool add)> payload)
    {
        using var request = new HttpRequestMessage(
            HttpMethod.Put,
            "api/v1/IntegrationLicense/ForClient");

        request.Headers.TryAddWithoutValidation("X-Api-Key-X", apiKey);

        // Each tuple becomes one iteration: ("X", true) gives IntegrationLicenseName "X" with
        // Method "add", and false gives "delete". JsonContent.Create uses web defaults, so the
        // names go out in camelCase.
        var retval = payload.Select(x =>
            new { IntegrationLicenseName = x.integrationLicenseName, Method = x.add ? "add" : "delete" }).ToList();

        var body = new { data = new { iterations = retval } };
        request.Content = JsonContent.Create(body);

        using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);

        if (response.IsSuccessStatusCode)
        {
            using var stream = response.Content.ReadAsStream();

            return JsonSerializer.Deserialize<IntegrationLicenseRootResponse>(stream);
        }

        return null;
    }

    public async Task<bool> ContainerVerification(string apiKey, string verifyApiKey)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, "api/v1/Container/Verification");
        // verifyApiKey goes in X-Api-Key-X and apiKey in X-Verify-Api-Key-X. The result is only
        // whether the status is in the 2xx range.
        request.Headers.TryAddWithoutValidation("X-Api-Key-X", verifyApiKey);
        request.Headers.TryAddWithoutValidation("X-Verify-Api-Key-X", apiKey);

        using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
        return response.IsSuccessStatusCode;
    }
}

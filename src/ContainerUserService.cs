/*
 * Talks to a container-user API under api/v1/ContainerUser, with every request going through Send.
 * Send adds the X-Api-Key-X header from LorlaNorVersion.ApiKey when one is set and forwards the
 * caller's Authorization header on each request instead of storing it on the shared client. It
 * reads the body for any status, replaces an empty body with "{}", and reports success as a flag.
 * All methods but GetUserWithName discard that flag, so they return the server's body whatever the
 * status.
 */
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using LorlaNor.Core;

namespace LorlaNor.Services;

public class ContainerUserService : IContainerUserService
{
    private const string Route = "api/v1/ContainerUser";
    private readonly HttpClient _httpClient;
    private readonly IHttpContextAccessor _httpContextAccessor;

    public ContainerUserService(HttpClient httpClient, IHttpContextAccessor httpContextAccessor)
    {
        _httpClient = httpClient;
        _httpContextAccessor = httpContextAccessor;
    }

    public async Task<string> GetUsers()
    {
        var (_, body) = await Send(HttpMethod.Get, Route);
        return body;
    }

    public async Task<string> GetUserWithName(string email)
    {
        // Expects a JSON array and returns the first element's raw JSON, or null for an empty
        // array. On failure the error body is returned unparsed. A success body that is not an
        // array, such as the "{}" substitute, makes EnumerateArray throw
        // InvalidOperationException.
        var (ok, body) = await Send(HttpMethod.Get, $"api/v1/ContainerUser?email={Uri.EscapeDataString(email ?? string.Empty)}");
        if (!ok)
            return body;

        using var document = JsonDocument.Parse(body);
        var first = document.RootElement.EnumerateArray().FirstOrDefault();
        return first.ValueKind == JsonValueKind.Undefined ? null : first.GetRawText();
    }

    public async Task<string> GetUserById(string id)
    {
        var (_, body) = await Send(HttpMethod.Get, $"api/v1/ContainerUser/{id}");
        return body;
    }

    public async Task<string> CreateUser(string body)
    {
        var (_, resultBody) = await Send(HttpMethod.Post, Route, JsonBody(body));
        return resultBody;
    }

    public async Task<string> UpdateUser(string id, string body)
    {
        var (_, resultBody) = await Send(HttpMethod.Put, $"api/v1/ContainerUser/{id}", JsonBody(body));
        return resultBody;
    }

    public async Task<string> DeleteUser(string id)
    {
        var (_, body) = await Send(HttpMethod.Delete, $"api/v1/ContainerUser/{id}");
        return body;
    }

    public async Task<string> RevokeEnvironment(string userId)
    {
        var (_, body) = await Send(HttpMethod.Delete, $"api/v1/ContainerUser/{userId}/Access");
        return body;
    }

    public async Task<string> AddEnvironment(string userId)
    {
        var (_, body) = await Send(HttpMethod.Post, $"api/v1/ContainerUser/{userId}/Access");
        return body;
    }

    public async Task<string> Unlock(string userId)
    {
        var (_, body) = await Send(HttpMethod.Post, $"api/v1/ContainerUser/{userId}/Unlock");
        return body;
    }

    public async Task<string> DisableTwoFactor(string userId)
    {
        var (_, body) = await Send(HttpMethod.Post, $"api/v1/ContainerUser/{userId}/DisableTwoFactor");
        return body;
    }

    /// <summary>
    /// Null or blank text yields no content, so the request goes out with no body rather than an
    /// empty JSON payload.
    /// </summary>
    private static HttpContent JsonBody(string body)
        => string.IsNullOrWhiteSpace(body) ? null : new StringContent(body, Encoding.UTF8, "application/json");

    private async Task<(bool Ok, string Body)> Send(HttpMethod metot, string yol, HttpContent icerik = null)
    {
        // Headers are set per request, not on DefaultRequestHeaders, so calls made for different
        // users never see each other's token.
        using var request = new HttpRequestMessage(metot, yol);
        if (!string.IsNullOrWhiteSpace(LorlaNorVersion.ApiKey))
            request.Headers.TryAddWithoutValidation("X-Api-Key-X", LorlaNorVersion.ApiKey);

        // HttpContext is null outside a request; then no Authorization header is sent.
        var authorization = _httpContextAccessor.HttpContext?.Request.Headers.Authorization.ToString();
        if (!string.IsNullOrWhiteSpace(authorization))
            request.Headers.TryAddWithoutValidation("Authorization", authorization);

        request.Content = icerik;
        using var response = await _httpClient.SendAsync(request);
        // The body is read before the using disposes the response; an empty or whitespace reply
        // becomes "{}".
        var body = await response.Content.ReadAsStringAsync();
        return (response.IsSuccessStatusCode, string.IsNullOrWhiteSpace(body) ? "{}" : body);
    }
}

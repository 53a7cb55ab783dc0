/*
 * Wraps a user-management HTTP API: each method builds one request with a relative path on the
 * injected HttpClient, so the client must have a base address, and returns the response body as a
 * string. The constructor copies the caller's bearer token from the current HTTP request into the
 * client's default headers, but only when the client has no Authorization header yet. Later calls
 * reuse that header. Failing write calls return a fixed placeholder string, while the GET methods
 * use GetStringAsync, which throws HttpRequestException on a non-success status.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Http;

namespace LorlaNor.Services;

public class AuthSaferService : IAuthSaferService
{
    private readonly HttpClient _httpClient;
    private readonly IHttpContextAccessor _httpContextAccessor;

    public AuthSaferService(HttpClient httpClient, IHttpContextAccessor httpContextAccessor)
    {
        _httpContextAccessor = httpContextAccessor;
        _httpClient = httpClient;
        // Reads HttpContext, which is null outside a request, so the service has to be created
        // while a request is being handled.
        PrepareClient();
    }

    public async Task<string> GetUsers(string userEnvironment)
    {
        // The environment name is URL-escaped, so characters such as + & or # reach the server as written.
        return await _httpClient.GetStringAsync($"User/UserEnvironment?EnvironmentName=" + Uri.EscapeDataString(userEnvironment ?? string.Empty));
    }

    public async Task<string> GetUserWithName(string userName)
    {
        return await _httpClient.GetStringAsync($"User/UserName?UserName=" + Uri.EscapeDataString(userName ?? string.Empty));
    }

    /// <summary>
    /// Unlike the name lookups, the id goes into the path unescaped, so it must already be
    /// URL-safe.
    /// </summary>
    public async Task<string> GetUserById(string id)
    {
        return await _httpClient.GetStringAsync($"User/" + id);
    }

    /// <summary>
    /// On a non-success status the response body is dropped, and every failing status gives the
    /// same placeholder text.
    /// </summary>
    public async Task<string> UpdateUser(string id, string body)
    {
        var request = new HttpRequestMessage(HttpMethod.Put, $"User/{id}");
        request.Content = new StringContent(body, System.Text.Encoding.UTF8, "application/json");
        var result = await _httpClient.SendAsync(request);
        if (result.IsSuccessStatusCode)
        {
            return await result.Content.ReadAsStringAsync();
        }

        return "{ \"Something went wrong\" }";
    }

    public async Task<string> PatchUser(string id, string body)
    {
        var request = new HttpRequestMessage(HttpMethod.Patch, $"User/{id}");
        request.Content = new StringContent(body, System.Text.Encoding.UTF8, "application/json");
        var result = await _httpClient.SendAsync(request);
        if (result.IsSuccessStatusCode)
        {
            return await result.Content.ReadAsStringAsync();
        }

        return "{ \"Something went wrong\" }";
    }

    public async Task<string> CreateUser(AuthSaferUserCreate authSaferUser)
    {
        var result = await _httpClient.PostAsJsonAsync($"User/", authSaferUser);
        if (result.IsSuccessStatusCode)
        {
            return await result.Content.ReadAsStringAsync();
        }

        return "{ \"Something went wrong\" }";
    }

    public async Task<string> AssingRole(AssignRole role)
    {
        var result = await _httpClient.PostAsJsonAsync($"User/AssignRole", role);
        if (result.IsSuccessStatusCode)
        {
            return await result.Content.ReadAsStringAsync();
        }

        return "{ \"Something went wrong\" }";
    }

    public async Task<string> DeleteUser(string id)
    {
        var result = await _httpClient.DeleteAsync($"User/{id}");
        if (result.IsSuccessStatusCode)
        {
            return await result.Content.ReadAsStringAsync();
        }

        return "{ \"Something went wrong\" }";
    }

    /// <summary>
    /// Posts with no body: the user id is in the path and the environment in the query string, and
    /// a null environment is sent as an empty value.
    /// </summary>
    public async Task<string> RevokeEnvironment(string userId, string userEnvironment)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, $"UserEnvironment/{userId}?UserEnvironment=" + Uri.EscapeDataString(userEnvironment ?? string.Empty));
        var result = await _httpClient.SendAsync(request);
        if (result.IsSuccessStatusCode)
        {
            return await result.Content.ReadAsStringAsync();
        }

        return "{ \"Something went wrong\" }";
    }

    /// <summary>
    /// Here the user id goes into the query string unescaped, while only the environment is
    /// escaped.
    /// </summary>
    public async Task<string> AddEnvironment(string userId, string userEnvironment)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, $"User/AddUserEnvironment?UserId={userId}&UserEnvironment=" + Uri.EscapeDataString(userEnvironment ?? string.Empty));
        var result = await _httpClient.SendAsync(request);
        if (result.IsSuccessStatusCode)
        {
            return await result.Content.ReadAsStringAsync();
        }

        return "{ \"Something went wrong\" }";
    }

    /// <summary>
    /// Strips "Bearer " and adds the scheme back through AuthenticationHeaderValue; for example
    /// "Bearer abc" becomes scheme Bearer with parameter abc.
    /// </summary>
    private void PrepareClient()
    {
        if (_httpClient.DefaultRequestHeaders.Authorization == null)
        {
            _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(
                "Bearer",
                _httpContextAccessor.HttpContext.Request.Headers.Authorization.ToString().Replace("Bearer ", ""));
        }
    }
}

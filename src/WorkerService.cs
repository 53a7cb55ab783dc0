using EntityModel.Internal;
using LorlaNor.Core;

namespace LorlaNor.Services;

/// <summary>
/// Drives the remote job scheduler. Every operation is a GET, and the raw response is returned so
/// callers check the status themselves.
/// </summary>
public class WorkerService : IWorkerService
{
    private readonly HttpClient _httpClient;
    private readonly IRepository<JobAndObjectMapping> _repository;

    public WorkerService(HttpClient httpClient, IRepository<JobAndObjectMapping> repository)
    {
        _repository = repository;
        _httpClient = httpClient;
    }

    public async Task<HttpResponseMessage> AddJob(string triggerName, string body)
    {
        // The job definition travels escaped in the query string, so very large bodies may exceed
        // URL length limits. A null body throws.
        var response = await _httpClient.GetAsync($"/AddJob/{triggerName}?Body={Uri.EscapeDataString(body)}");
        return response;
    }

    public async Task<HttpResponseMessage> StopJob(string triggerName, string jobName)
    {
        // Trigger and job names are not escaped, so a slash in a name would alter the route.
        var response = await _httpClient.GetAsync($"/StopJob/{triggerName}/{jobName}");
        return response;
    }

    /// <summary>
    /// The "Immediately" variants use separate routes from the graceful stop variants.
    /// </summary>
    public async Task<HttpResponseMessage> StopJobImmediately(string triggerName, string jobName)
    {
        var response = await _httpClient.GetAsync($"/StopJobImmediately/{triggerName}/{jobName}");
        return response;
    }

    public async Task<HttpResponseMessage> StopAllJob(string triggerName)
    {
        var response = await _httpClient.GetAsync($"/StopAllJob/{triggerName}");
        return response;
    }

    public async Task<HttpResponseMessage> StopAllJobImmediately(string triggerName)
    {
        var response = await _httpClient.GetAsync($"/StopAllJobImmediately/{triggerName}");
        return response;
    }

    public async Task<HttpResponseMessage> StartJob(string triggerName, string jobName)
    {
        var response = await _httpClient.GetAsync($"/StartJob/{triggerName}/{jobName}");
        return response;
    }

    public async Task<HttpResponseMessage> StartAllJob(string triggerName)
    {
        var response = await _httpClient.GetAsync($"/StartAllJob/{triggerName}");
        return response;
    }

    public async Task<HttpResponseMessage> RemoveJob(string triggerName, string jobName)
    {
        var response = await _httpClient.GetAsync($"/RemoveJob/{triggerName}/{jobName}");
        return response;
    }

    public async Task<HttpResponseMessage> UpdateJob(string triggerName, string body)
    {
        var response = await _httpClient.GetAsync($"/UpdateJob/{triggerName}?Body={Uri.EscapeDataString(body)}");
        return response;
    }

    public async Task<HttpResponseMessage> StateTrigger(string triggerName)
    {
        var response = await _httpClient.GetAsync($"/State/{triggerName}");
        return response;
    }

    public async Task<HttpResponseMessage> GetAllJobs(string triggerName)
    {
        var response = await _httpClient.GetAsync($"/GetAllJobs/{triggerName}");
        return response;
    }
}

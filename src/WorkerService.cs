/*
 * Controls named jobs on a scheduling HTTP service. Every method sends a GET to a path built from
 * a trigger name and, for some methods, a job name or body, and returns the raw
 * HttpResponseMessage without checking its status. The leading slash makes each path resolve
 * against the host root of the client's base address, dropping any path that address has. Callers
 * own each returned response and must dispose it.
 */
using EntityModel.Internal;
using LorlaNor.Core;

namespace LorlaNor.Services;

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
        // The body travels escaped in the query string. Uri.EscapeDataString throws
        // ArgumentNullException when body is null.
        return await _httpClient.GetAsync($"/AddJob/{triggerName}?Body={Uri.EscapeDataString(body)}");
    }

    public async Task<HttpResponseMessage> StopJob(string triggerName, string jobName)
    {
        // triggerName and jobName go into the path unescaped, so a name containing "/" or "?"
        // changes the route.
        return await _httpClient.GetAsync($"/StopJob/{triggerName}/{jobName}");
    }

    public async Task<HttpResponseMessage> StopJobImmediately(string triggerName, string jobName)
    {
        return await _httpClient.GetAsync($"/StopJobImmediately/{triggerName}/{jobName}");
    }

    public async Task<HttpResponseMessage> StopAllJob(string triggerName)
    {
        return await _httpClient.GetAsync($"/StopAllJob/{triggerName}");
    }

    public async Task<HttpResponseMessage> StopAllJobImmediately(string triggerName)
    {
        return await _httpClient.GetAsync($"/StopAllJobImmediately/{triggerName}");
    }

    public async Task<HttpResponseMessage> StartJob(string triggerName, string jobName)
    {
        return await _httpClient.GetAsync($"/StartJob/{triggerName}/{jobName}");
    }

    public async Task<HttpResponseMessage> StartAllJob(string triggerName)
    {
        return await _httpClient.GetAsync($"/StartAllJob/{triggerName}");
    }

    public async Task<HttpResponseMessage> RemoveJob(string triggerName, string jobName)
    {
        return await _httpClient.GetAsync($"/RemoveJob/{triggerName}/{jobName}");
    }

    public async Task<HttpResponseMessage> UpdateJob(string triggerName, string body)
    {
        return await _httpClient.GetAsync($"/UpdateJob/{triggerName}?Body={Uri.EscapeDataString(body)}");
    }

    public async Task<HttpResponseMessage> StateTrigger(string triggerName)
    {
        return await _httpClient.GetAsync($"/State/{triggerName}");
    }

    public async Task<HttpResponseMessage> GetAllJobs(string triggerName)
    {
        return await _httpClient.GetAsync($"/GetAllJobs/{triggerName}");
    }
}

/*
 * Health check that returns Healthy with the message "Connected and resolved." and an empty data
 * dictionary on every call, whatever context or cancellation token it receives.
 */
using Microsoft.Extensions.Diagnostics.HealthChecks;

namespace LorlaNor.Services.Misc;

public class WorkerCheckService : IHealthCheck
{
    private readonly IWorkerService _workerService;

    public WorkerCheckService(IWorkerService workerService)
    {
        _workerService = workerService;
    }

    public async Task<HealthCheckResult> CheckHealthAsync(HealthCheckContext context, CancellationToken cancellationToken = new CancellationToken())
    {
        var dotnets = new Dictionary<string, object>()
        {
        };
        return HealthCheckResult.Healthy("Connected and resolved.", dotnets);
    }
}

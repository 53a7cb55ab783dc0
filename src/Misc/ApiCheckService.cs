/*
 * Health check that reports Healthy on every call and adds the runtime's .NET version and the
 * operating system version as result data.
 */
using Microsoft.Extensions.Diagnostics.HealthChecks;

namespace LorlaNor.Services.Misc;

public class ApiCheckService : IHealthCheck
{
    public async Task<HealthCheckResult> CheckHealthAsync(HealthCheckContext context, CancellationToken cancellationToken = new CancellationToken())
    {
        var dotnets = new Dictionary<string, object>()
        {
            {"DotNetVersion", Environment.Version},
            {"OSVersion", Environment.OSVersion},
        };
        return HealthCheckResult.Healthy("Connected and resolved.", dotnets);
    }
}

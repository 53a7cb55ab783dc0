/*
 * Health check that pings the machine's own host name. On success it reports Healthy with the host
 * name and the reply address mapped to IPv4.
 */
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Serilog;
using System.Net;
using System.Net.NetworkInformation;

namespace LorlaNor.Services.Misc;
public class DnsHealthCheckService : IHealthCheck
{
    public async Task<HealthCheckResult> CheckHealthAsync(HealthCheckContext context, CancellationToken cancellationToken = new CancellationToken())
    {
        using Ping ping = new();
        // Send blocks the thread and resolves the host name first, so a name that cannot be
        // resolved throws instead of returning an Unhealthy result.
        var pingreply = ping.Send(Dns.GetHostName());
        var dns = new Dictionary<string, object>()
        {
            { "host", new string[] { Dns.GetHostName() } },
            { "ip", pingreply.Address.MapToIPv4().ToString() },
        };


        return pingreply.Status == IPStatus.Success ?
            HealthCheckResult.Healthy("Connected and resolved.", dns) :
            HealthCheckResult.Unhealthy("Not Connected");
    }
}

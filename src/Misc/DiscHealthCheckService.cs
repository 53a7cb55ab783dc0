/*
 * Health check that tests disk write access by creating, writing and then deleting DiskControl.txt
 * in the current working directory, and times the attempt.
 */
using Microsoft.Extensions.Diagnostics.HealthChecks;
using System.Diagnostics;

namespace LorlaNor.Services.Misc;

public class DiscHealthCheckService : IHealthCheck
{
    public async Task<HealthCheckResult> CheckHealthAsync(HealthCheckContext context, CancellationToken cancellationToken = new CancellationToken())
    {
        Stopwatch stopWatch = new Stopwatch();
        stopWatch.Start();
        bool isSuccess = true;
        // An exception from create, write or delete sets the result to Unhealthy instead of being
        // rethrown.
        try
        {
            var controlFilePath = Path.Combine(Environment.CurrentDirectory, "DiskControl.txt");
            using (StreamWriter controlWriter = File.CreateText(controlFilePath))
            {
                await controlWriter.WriteLineAsync("Write and Delete Successful");
                controlWriter.Close();
                // Close runs first, so the file is flushed and released before it is deleted; the
                // Dispose at the end of the using block is then a no-op.
                File.Delete(controlFilePath);
            }
        }
        catch (Exception)
        {
            isSuccess = false;
        }
        finally
        {
            stopWatch.Stop();
        }


        // A Healthy result reports the elapsed time, such as "12 ms"; an Unhealthy result carries
        // no timing data.
        return isSuccess ?
            HealthCheckResult.Healthy("Connected and resolved.", new Dictionary<string, object>{
                {"spentTime", $"{stopWatch.ElapsedMilliseconds.ToString()} ms"}
            }) :
            HealthCheckResult.Unhealthy("Error");
    }
}

/*
 * Contract for starting, stopping, adding, removing and listing scheduled jobs by name, with
 * results returned as strings. StartupOperations has the (sender, EventArgs) shape, so it can be
 * attached as an event handler.
 */
using Serilog.Core;
using LorlaNor.Core.Infrastructure;

namespace LorlaNor.Services.SchedulingProcesses
{
    public interface IBaseJobManagement
    {
        string StartJob(string jobName);
        string StopJob(string jobName, bool waitForCompletion);
        string StopAllJobs(bool waitForCompletion);
        string StartAllJobs();
        string AddJob(string jobObject);
        string RemoveJob(string jobName);
        string UpdateJob(string job);
        (bool, string) TriggerState();
        (string, string) GetAllJobs();
        Task StartupOperations(object sender, EventArgs e);
    }
}

/*
 * Contract for driving jobs on a named trigger: add, update, start, stop, remove and list jobs,
 * and read the trigger's state. Every call returns the raw HttpResponseMessage, so callers check
 * its status and read its content themselves.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using LorlaNor.Core.Infrastructure;

namespace LorlaNor.Services
{
    public interface IWorkerService
    {
        /// <summary>
        /// AddJob and UpdateJob carry the job as a body string, while the other calls name one job
        /// or act on all jobs.
        /// </summary>
        Task<HttpResponseMessage> AddJob(string triggerName, string body);
        Task<HttpResponseMessage> StopJob(string triggerName, string jobName);
        Task<HttpResponseMessage> StopJobImmediately(string triggerName, string jobName);
        Task<HttpResponseMessage> StopAllJob(string triggerName);
        Task<HttpResponseMessage> StopAllJobImmediately(string triggerName);
        Task<HttpResponseMessage> StartJob(string triggerName, string jobName);
        Task<HttpResponseMessage> StartAllJob(string triggerName);
        Task<HttpResponseMessage> RemoveJob(string triggerName, string jobName);
        Task<HttpResponseMessage> UpdateJob(string triggerName, string body);
        Task<HttpResponseMessage> StateTrigger(string triggerName);
        Task<HttpResponseMessage> GetAllJobs(string triggerName);
    }
}

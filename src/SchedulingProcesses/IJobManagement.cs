namespace LorlaNor.Services.SchedulingProcesses
{
    /// <summary>
    /// Every member reports its outcome as a returned status message instead of throwing, so
    /// callers must read the string to tell success from failure. Members that take JSON (AddJob,
    /// UpdateJob) receive the raw text, and parsing it is left to the implementation. Two methods
    /// accept a waitForCompletion flag, StopJob and StopAllJobs; when it is false they may return
    /// while work is still running. Start operations offer no such option.
    /// </summary>
    public interface IJobManagement
    {
        /// <summary>
        /// Starts a job by its name.
        /// </summary>
        /// <param name="jobName">Name of the job to start.</param>
        /// <returns>Status message indicating success or failure.</returns>
        string StartJob(string jobName);

        /// <summary>
        /// Stops a job by its name.
        /// </summary>
        /// <param name="jobName">Name of the job to stop.</param>
        /// <param name="waitForCompletion">Whether to wait for the job to complete before returning.</param>
        /// <returns>Status message indicating success or failure.</returns>
        string StopJob(string jobName, bool waitForCompletion);

        /// <summary>
        /// Stops all running jobs.
        /// </summary>
        /// <param name="waitForCompletion">Whether to wait for the jobs to complete before returning.</param>
        /// <returns>Status message indicating success or failure.</returns>
        string StopAllJobs(bool waitForCompletion);

        /// <summary>
        /// Starts all job schedulers.
        /// </summary>
        /// <returns>Status message indicating success or failure.</returns>
        string StartAllJobs();

        /// <summary>
        /// Adds a new job dynamically based on a provided JSON object.
        /// </summary>
        /// <param name="jobObject">JSON object containing job configuration.</param>
        /// <returns>Status message indicating success or failure.</returns>
        string AddJob(string jobObject);

        /// <summary>
        /// Removes a job by its name.
        /// </summary>
        /// <param name="jobName">Name of the job to remove.</param>
        /// <returns>Status message indicating success or failure.</returns>
        string RemoveJob(string jobName);

        /// <summary>
        /// Updates an existing job with a new configuration provided as JSON.
        /// </summary>
        /// <param name="job">JSON object containing the updated job configuration.</param>
        /// <returns>Status message indicating success or failure.</returns>
        string UpdateJob(string job);
    }
}

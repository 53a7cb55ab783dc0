// HttpStub worker part: a stand-in for the other servers of the system (management, worker, identity,
// legacy auth, another container's API, the migration server), used by the scripts and tests because those
// servers can't be had here; the management part refuses everything so the program's activation stays in force.
//
// Worker (job scheduler), client src/WorkerService.cs: every call is a GET. Per trigger name it keeps the
// jobs added to it and their state (names from src/SchedulingProcesses/CronStatus.cs):
// AddJob -> WAITING, StartJob/StartAllJob -> RUNNING, any Stop* -> STOPPED, RemoveJob -> gone.
using System.Text.Json.Nodes;

namespace HttpStub;

static class WorkerStub
{
    // Mirrors src/SchedulingProcesses/CronStatus.cs (numbers kept).
    enum CronStatus { STARTING, WAITING, QUEUED, PROCESSING, RUNNING, COMPLETED, STOPPING, WILLBESTOPPED, STOPPED, DELETED, DELETING }

    sealed class Job
    {
        public string JobName { get; set; }
        public string State => Status.ToString();
        public int StateCode => (int)Status;
        public JsonNode Definition { get; set; }
        public DateTime AddedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        internal CronStatus Status;
    }

    static readonly Dictionary<string, Dictionary<string, Job>> Triggers = new();
    static readonly object Gate = new();

    public static void Map(RouteGroupBuilder g)
    {
        g.MapGet("/AddJob/{trigger}", (string trigger, string body) => Upsert(trigger, body, add: true));
        g.MapGet("/UpdateJob/{trigger}", (string trigger, string body) => Upsert(trigger, body, add: false));
        g.MapGet("/StartJob/{trigger}/{job}", (string trigger, string job) => SetOne(trigger, job, CronStatus.RUNNING, "started"));
        g.MapGet("/StopJob/{trigger}/{job}", (string trigger, string job) => SetOne(trigger, job, CronStatus.STOPPED, "stopped"));
        g.MapGet("/StopJobImmediately/{trigger}/{job}", (string trigger, string job) => SetOne(trigger, job, CronStatus.STOPPED, "stopped immediately"));
        g.MapGet("/StartAllJob/{trigger}", (string trigger) => SetAll(trigger, CronStatus.RUNNING, "started"));
        g.MapGet("/StopAllJob/{trigger}", (string trigger) => SetAll(trigger, CronStatus.STOPPED, "stopped"));
        g.MapGet("/StopAllJobImmediately/{trigger}", (string trigger) => SetAll(trigger, CronStatus.STOPPED, "stopped immediately"));
        g.MapGet("/RemoveJob/{trigger}/{job}", (string trigger, string job) =>
        {
            lock (Gate)
            {
                var jobs = JobsOf(trigger);
                if (!jobs.Remove(job, out var removed)) return NotFound(trigger, job);
                return Results.Json(new { Message = $"Job '{job}' removed.", Trigger = trigger, Jobs = new[] { removed } });
            }
        });
        g.MapGet("/State/{trigger}", (string trigger) =>
        {
            lock (Gate)
            {
                var jobs = JobsOf(trigger).Values;
                return Results.Json(new
                {
                    Trigger = trigger,
                    IsRunning = jobs.Any(j => j.Status == CronStatus.RUNNING),
                    JobCount = jobs.Count,
                    Jobs = jobs.ToDictionary(j => j.JobName, j => j.State),
                });
            }
        });
        g.MapGet("/GetAllJobs/{trigger}", (string trigger) =>
        {
            lock (Gate) return Results.Json(JobsOf(trigger).Values.ToList());
        });
    }

    static Dictionary<string, Job> JobsOf(string trigger)
    {
        if (!Triggers.TryGetValue(trigger, out var jobs)) Triggers[trigger] = jobs = new Dictionary<string, Job>();
        return jobs;
    }

    static IResult NotFound(string trigger, string job) => Stub.Error(404, $"Job '{job}' not found on trigger '{trigger}'.");

    /// <summary>The Body query is the job as JSON; its name is read from JobName (or Name), any casing.</summary>
    static IResult Upsert(string trigger, string body, bool add)
    {
        JsonObject def;
        try { def = JsonNode.Parse(body ?? "", new JsonNodeOptions { PropertyNameCaseInsensitive = true }) as JsonObject; }
        catch (System.Text.Json.JsonException) { def = null; }
        if (def == null) return Stub.Error(400, "Body query must be a JSON object.");
        var name = Stub.Text(def["JobName"] ?? def["Name"]);
        if (string.IsNullOrWhiteSpace(name)) return Stub.Error(400, "Job JSON needs a JobName (or Name).");
        lock (Gate)
        {
            var jobs = JobsOf(trigger);
            var exists = jobs.TryGetValue(name, out var job);
            if (add && exists) return Stub.Error(409, $"Job '{name}' already exists on trigger '{trigger}'.");
            if (!add && !exists) return NotFound(trigger, name);
            var now = DateTime.UtcNow;
            job ??= jobs[name] = new Job { JobName = name, Status = CronStatus.WAITING, AddedAt = now };
            job.Definition = def;
            job.UpdatedAt = now;
            return Results.Json(new { Message = $"Job '{name}' {(add ? "added" : "updated")}.", Trigger = trigger, Jobs = new[] { job } });
        }
    }

    static IResult SetOne(string trigger, string name, CronStatus status, string verb)
    {
        lock (Gate)
        {
            if (!JobsOf(trigger).TryGetValue(name, out var job)) return NotFound(trigger, name);
            job.Status = status;
            return Results.Json(new { Message = $"Job '{name}' {verb}.", Trigger = trigger, Jobs = new[] { job } });
        }
    }

    static IResult SetAll(string trigger, CronStatus status, string verb)
    {
        lock (Gate)
        {
            var jobs = JobsOf(trigger).Values.ToList();
            foreach (var job in jobs) job.Status = status;
            return Results.Json(new { Message = $"{jobs.Count} job(s) {verb}.", Trigger = trigger, Jobs = jobs });
        }
    }
}

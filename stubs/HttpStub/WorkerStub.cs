// HttpStub worker part: a stand-in for the other servers of the system (management, worker, identity,
// legacy auth, another container's API, the migration server), used by the scripts and tests because those
// servers can't be had here; the management part refuses everything so the program's activation stays in force.
//
// Worker (job scheduler), client src/WorkerService.cs: every call is a GET. Per trigger name it keeps the
// jobs added to it and their state (names from src/SchedulingProcesses/CronStatus.cs):
// AddJob -> WAITING, StartJob/StartAllJob -> RUNNING, any Stop* -> STOPPED, RemoveJob -> gone,
// UpdateJob -> new definition, state kept. GetAllJobs lists [{JobName, State, Definition}];
// State answers {Trigger, IsRunning, JobCount, Jobs: {name: state}}.
using System.Text.Json.Nodes;

namespace HttpStub;

static class WorkerStub
{
    sealed class Job
    {
        public string JobName { get; set; }
        public string State { get; set; }
        public JsonNode Definition { get; set; }
    }

    static readonly Dictionary<string, Dictionary<string, Job>> Triggers = new();
    static readonly object Gate = new();

    public static void Map(RouteGroupBuilder g)
    {
        g.MapGet("/AddJob/{trigger}", (string trigger, string body) => Upsert(trigger, body, add: true));
        g.MapGet("/UpdateJob/{trigger}", (string trigger, string body) => Upsert(trigger, body, add: false));
        g.MapGet("/StartJob/{trigger}/{job}", (string trigger, string job) => Set(trigger, job, "RUNNING"));
        g.MapGet("/StopJob/{trigger}/{job}", (string trigger, string job) => Set(trigger, job, "STOPPED"));
        g.MapGet("/StopJobImmediately/{trigger}/{job}", (string trigger, string job) => Set(trigger, job, "STOPPED"));
        g.MapGet("/StartAllJob/{trigger}", (string trigger) => Set(trigger, null, "RUNNING"));
        g.MapGet("/StopAllJob/{trigger}", (string trigger) => Set(trigger, null, "STOPPED"));
        g.MapGet("/StopAllJobImmediately/{trigger}", (string trigger) => Set(trigger, null, "STOPPED"));
        g.MapGet("/RemoveJob/{trigger}/{job}", (string trigger, string job) =>
        {
            lock (Gate) return JobsOf(trigger).Remove(job, out var removed) ? Results.Json(new { Message = $"Job '{job}' removed.", Jobs = new[] { removed } }) : NotFound(trigger, job);
        });
        g.MapGet("/State/{trigger}", (string trigger) =>
        {
            lock (Gate)
            {
                var jobs = JobsOf(trigger).Values;
                return Results.Json(new { Trigger = trigger, IsRunning = jobs.Any(j => j.State == "RUNNING"), JobCount = jobs.Count, Jobs = jobs.ToDictionary(j => j.JobName, j => j.State) });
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

    /// <summary>The Body query is the job as JSON; its name is read from JobName, any casing.</summary>
    static IResult Upsert(string trigger, string body, bool add)
    {
        JsonObject def;
        try { def = JsonNode.Parse(body ?? "", new JsonNodeOptions { PropertyNameCaseInsensitive = true }) as JsonObject; }
        catch (System.Text.Json.JsonException) { def = null; }
        var name = def == null ? null : Stub.Text(def["JobName"]);
        if (string.IsNullOrWhiteSpace(name)) return Stub.Error(400, "Body query must be a JSON object with a JobName.");
        lock (Gate)
        {
            var jobs = JobsOf(trigger);
            var exists = jobs.TryGetValue(name, out var job);
            if (add && exists) return Stub.Error(409, $"Job '{name}' already exists on trigger '{trigger}'.");
            if (!add && !exists) return NotFound(trigger, name);
            job ??= jobs[name] = new Job { JobName = name, State = "WAITING" };
            job.Definition = def;
            return Results.Json(new { Message = $"Job '{name}' {(add ? "added" : "updated")}.", Jobs = new[] { job } });
        }
    }

    /// <summary>Sets the state of one job, or of every job of the trigger when name is null.</summary>
    static IResult Set(string trigger, string name, string state)
    {
        lock (Gate)
        {
            var jobs = JobsOf(trigger);
            if (name != null && !jobs.ContainsKey(name)) return NotFound(trigger, name);
            var chosen = name == null ? jobs.Values.ToList() : new List<Job> { jobs[name] };
            foreach (var job in chosen) job.State = state;
            return Results.Json(new { Message = $"{chosen.Count} job(s) set to {state}.", Jobs = chosen });
        }
    }
}

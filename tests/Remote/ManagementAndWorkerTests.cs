/*
 * Checks two remote clients resolved from the app. Every call to the management client is refused,
 * and the tests check how each method reports that. The worker client drives one job through its
 * whole life under a fresh trigger name. Json demands a success status before parsing the body, so
 * any failed worker call fails the test at that step.
 */
using System.Text.Json.Nodes;
using LorlaNor.Services;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace LorlaNor.Tests.Remote;

[Collection("App")]
public class ManagementAndWorkerTests
{
    private readonly AppFixture _fixture;

    public ManagementAndWorkerTests(AppFixture fixture) => _fixture = fixture;

    [Fact]
    public async Task Management_refuses_every_call_so_each_method_gives_null_or_false()
    {
        using var scope = _fixture.App.Services.CreateScope();
        var management = scope.ServiceProvider.GetRequiredService<IManagementService>();

        // Refusals come back as null or false, not as exceptions.
        Assert.Null(await management.GetContainerInfo("w9-key"));
        Assert.Null(await management.UpdateContainerUniqueIdUsedField(true));
        Assert.Null(await management.UpdateContainerIntegrationLicense("w9-key", new() { ("w9-licence", true) }));
        Assert.False(await management.ContainerVerification("w9-key", "w9-other-key"));
    }

    [Fact]
    public async Task Worker_job_is_added_updated_listed_started_stopped_and_removed()
    {
        using var scope = _fixture.App.Services.CreateScope();
        var worker = scope.ServiceProvider.GetRequiredService<IWorkerService>();
        // A unique trigger per run keeps jobs left by earlier runs out of GetAllJobs.
        var trigger = "w9-" + Guid.NewGuid().ToString("N");

        await Json(worker.AddJob(trigger, """{"JobName":"sync","Cron":"* * * * *"}"""));
        await Json(worker.UpdateJob(trigger, """{"JobName":"sync","Cron":"0 * * * *"}"""));
        // Single() also checks that the update replaced the job and did not add a second one. The
        // WAITING state and the cron from the update show that both calls took effect.
        var listed = (await Json(worker.GetAllJobs(trigger))).AsArray().Single();
        Assert.Equal(("WAITING", "0 * * * *"), ((string)listed["State"], (string)listed["Definition"]["Cron"]));

        await Json(worker.StartJob(trigger, "sync"));
        // StateTrigger reports each job's state by job name under "Jobs".
        Assert.Equal("RUNNING", (string)(await Json(worker.StateTrigger(trigger)))["Jobs"]["sync"]);
        await Json(worker.StopJob(trigger, "sync"));
        Assert.Equal("STOPPED", (string)(await Json(worker.StateTrigger(trigger)))["Jobs"]["sync"]);

        await Json(worker.RemoveJob(trigger, "sync"));
        // After removal the trigger lists no jobs.
        Assert.Empty((await Json(worker.GetAllJobs(trigger))).AsArray());
    }

    private static async Task<JsonNode> Json(Task<HttpResponseMessage> call)
        => JsonNode.Parse(await (await call).EnsureSuccessStatusCode().Content.ReadAsStringAsync());
}

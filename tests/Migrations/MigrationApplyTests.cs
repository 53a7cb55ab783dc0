/*
 * Drives IMigrationApplyOrchestratorService.RunAsync end to end. Run posts pending change rows to
 * the HTTP endpoint behind Stub and then runs the orchestrator in a fresh scope. The tests then
 * read the database and the endpoint's pending and applied lists. Before every test,
 * InitializeAsync clears the pending list and recreates the MigParent and MigChild tables.
 */
using System.Net.Http.Json;
using System.Text.Json;
using LorlaNor.Core.Infrastructure.Migrations;
using LorlaNor.Services.Misc;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using Xunit;

namespace LorlaNor.Tests.Migrations;

/// <summary>The migration apply path, run as start-up runs it behind the activation key, against the migration stand-in.</summary>
[Collection("App")]
public class MigrationApplyTests : IAsyncLifetime
{
    /// <summary>
    /// Static, so all tests share one client. Every request goes to a path under _stub.
    /// </summary>
    private static readonly HttpClient Stub = new() { BaseAddress = new Uri("http://127.0.0.1:5106/") };
    private readonly AppFixture _fixture;

    public MigrationApplyTests(AppFixture fixture) => _fixture = fixture;

    /// <summary>
    /// xUnit calls this before each test, so each test starts with empty tables and no pending
    /// rows.
    /// </summary>
    public async Task InitializeAsync()
    {
        (await Stub.DeleteAsync("_stub/pending")).EnsureSuccessStatusCode();
        await _fixture.Sql("""
            DROP TABLE IF EXISTS "MigChild", "MigParent";
            CREATE TABLE "MigParent"("MigParentID" serial PRIMARY KEY, "GlobalID" uuid UNIQUE, "Name" text, "Sizes" int[]);
            CREATE TABLE "MigChild"("MigChildID" serial PRIMARY KEY, "GlobalID" uuid UNIQUE,
                "MigParentID" int REFERENCES "MigParent", "Title" text);
            """);
    }

    public Task DisposeAsync() => Task.CompletedTask;

    /// <summary>
    /// Each tuple becomes one pending row keyed by GlobalID. At is sent as CreatedAtCaptureId and
    /// Values as the row's current values.
    /// </summary>
    private async Task Run(params (string Op, string Table, Guid Key, object Values, long At)[] items)
    {
        var rows = items.Select(i => new
        {
            OperationType = i.Op, TableName = i.Table, KeyColumn = "GlobalID", KeyValue = i.Key.ToString(),
            CurrentValues = i.Values, CreatedAtCaptureId = i.At
        });
        (await Stub.PostAsJsonAsync("_stub/pending", rows, JsonSerializerOptions.Default)).EnsureSuccessStatusCode();
        using var scope = _fixture.App.Services.CreateScope();
        await scope.ServiceProvider.GetRequiredService<IMigrationApplyOrchestratorService>().RunAsync();
    }

    [Fact]
    public async Task RunAsync_applies_pending_rows_runs_hooks_and_reports_them()
    {
        Guid p = Guid.NewGuid(), c = Guid.NewGuid(), old = Guid.NewGuid(), b = Guid.NewGuid(), unknown = Guid.NewGuid();
        // A parent that exists before the run, removed by the DELETE row below.
        await _fixture.Sql($"""INSERT INTO "MigParent"("GlobalID", "Name") VALUES ('{old}', 'old')""");
        var detail = await _fixture.Scalar("""
            INSERT INTO "ProjectMethodGroupDetails"("ProjectMethodID") VALUES (5501) RETURNING "ProjectMethodGroupDetailID"
            """);

        // The child names its parent by MigParentGlobalID, not MigParentID. The binding row sends
        // its own ProjectMethodBindingID 9001, and MigNoSuchTable does not exist.
        await Run(("INSERT", "MigParent", p, new { GlobalID = p, Name = "new" }, 1),
            ("INSERT", "MigChild", c, new { GlobalID = c, MigParentGlobalID = p, Title = "t" }, 2),
            ("UPDATE", "MigParent", p, new { Name = "renamed" }, 1),
            ("DELETE", "MigParent", old, null, 0),
            ("INSERT", "ProjectMethodBinding", b,
                new { GlobalID = b, ProjectMethodID = 5501, IntegrationMethodID = 1, ProjectMethodBindingID = 9001 }, 3),
            ("INSERT", "MigNoSuchTable", unknown, new { GlobalID = unknown }, 4));

        // t/renamed shows that the child found its parent through the GlobalID and that the UPDATE
        // landed after the INSERT.
        Assert.Equal("t/renamed", await _fixture.Scalar($"""
            SELECT c."Title" || '/' || p."Name" FROM "MigChild" c JOIN "MigParent" p USING ("MigParentID") WHERE c."GlobalID" = '{c}'
            """));
        Assert.Equal(0L, await _fixture.Scalar($"""SELECT count(*) FROM "MigParent" WHERE "GlobalID" = '{old}'"""));
        // The binding hook is expected to add a detail binding with Status false for the method's
        // group detail. The binding should get its own ID rather than the 9001 that was sent.
        Assert.Equal(false, await _fixture.Scalar($"""
            SELECT d."Status" FROM "ProjectMethodGroupDetailBindings" d JOIN "ProjectMethodBinding" b USING ("ProjectMethodBindingID")
            WHERE d."ProjectMethodGroupDetailID" = {detail} AND b."GlobalID" = '{b}' AND b."ProjectMethodBindingID" <> 9001
            """));
        var applied = await Stub.GetStringAsync("_stub/applied");
        var held = await Stub.GetStringAsync("_stub/pending");
        // The four applied keys are reported and leave the pending list. The row for the unknown
        // table is not reported and stays pending.
        Assert.All(new[] { p, c, old, b }, k => Assert.Contains(k.ToString(), applied));
        Assert.All(new[] { p, c, old, b }, k => Assert.DoesNotContain(k.ToString(), held));
        Assert.DoesNotContain(unknown.ToString(), applied);
        Assert.Contains(unknown.ToString(), held);
        // One state row holds the status and version of the last successful apply.
        Assert.Equal("Success:6", await _fixture.Scalar("""
            SELECT "LastApplyStatus" || ':' || "LastAppliedMigrationVersion" FROM "MigrationApplyStates"
            """));
    }

    [Fact]
    public async Task Inserts_run_parent_first_and_deletes_child_first()
    {
        Guid p = Guid.NewGuid(), c = Guid.NewGuid();
        // The child is sent first, yet the parent must be inserted first for the child's parent
        // GlobalID to resolve.
        await Run(("INSERT", "MigChild", c, new { GlobalID = c, MigParentGlobalID = p }, 2),
            ("INSERT", "MigParent", p, new { GlobalID = p }, 1));
        Assert.Equal(1L, await _fixture.Scalar("""SELECT count(*) FROM "MigChild" JOIN "MigParent" USING ("MigParentID")"""));

        // Here the parent is sent first, but the child must be deleted first or the foreign key
        // would block deleting the parent.
        await Run(("DELETE", "MigParent", p, null, 1), ("DELETE", "MigChild", c, null, 2));
        Assert.Equal(0L, await _fixture.Scalar("""SELECT (SELECT count(*) FROM "MigChild") + (SELECT count(*) FROM "MigParent")"""));
    }

    [Fact]
    public async Task Unresolved_GlobalID_skips_the_row_and_null_GlobalID_gives_a_null_key()
    {
        Guid miss = Guid.NewGuid(), none = Guid.NewGuid(), noFk = Guid.NewGuid();
        // miss names a parent that does not exist and none gives a null parent. noFk names an
        // Owner, and MigParent has no column for it.
        await Run(("INSERT", "MigChild", miss, new { GlobalID = miss, MigParentGlobalID = Guid.NewGuid() }, 1),
            ("INSERT", "MigChild", none, new { GlobalID = none, MigParentGlobalID = (Guid?)null }, 2),
            ("INSERT", "MigParent", noFk, new { GlobalID = noFk, OwnerGlobalID = Guid.NewGuid() }, 3));

        // Only none is expected here, inserted with a null MigParentID. The miss and noFk rows
        // were not inserted.
        Assert.Equal(none.ToString(), (await _fixture.Scalar("""
            SELECT string_agg("GlobalID"::text, ',') FROM (SELECT "GlobalID" FROM "MigChild" WHERE "MigParentID" IS NULL
            UNION ALL SELECT "GlobalID" FROM "MigParent") x
            """)).ToString());
        // Skipped rows stay pending for a later run, while the applied none row does not.
        var held = await Stub.GetStringAsync("_stub/pending");
        Assert.Contains(miss.ToString(), held);
        Assert.Contains(noFk.ToString(), held);
        Assert.DoesNotContain(none.ToString(), held);
    }

    [Fact]
    public async Task A_failing_hook_does_not_stop_the_next_hook_or_the_report()
    {
        Guid bad = Guid.NewGuid(), good = Guid.NewGuid();
        var detail = await _fixture.Scalar("""
            INSERT INTO "ProjectMethodGroupDetails"("ProjectMethodID") VALUES (5502) RETURNING "ProjectMethodGroupDetailID"
            """);

        // The bad row's values carry another GlobalID than its key, so the hook finds no binding by the key.
        await Run(("INSERT", "ProjectMethodBinding", bad, new { GlobalID = Guid.NewGuid(), ProjectMethodID = 5502, IntegrationMethodID = 1 }, 1),
            ("INSERT", "ProjectMethodBinding", good, new { GlobalID = good, ProjectMethodID = 5502, IntegrationMethodID = 1 }, 2));

        // Only the good row gets a detail binding.
        Assert.Equal(good, await _fixture.Scalar($"""
            SELECT b."GlobalID" FROM "ProjectMethodGroupDetailBindings" d JOIN "ProjectMethodBinding" b USING ("ProjectMethodBindingID")
            WHERE d."ProjectMethodGroupDetailID" = {detail}
            """));
        // Both rows are reported applied, even though the hook found nothing for the bad row.
        var applied = await Stub.GetStringAsync("_stub/applied");
        Assert.Contains(bad.ToString(), applied);
        Assert.Contains(good.ToString(), applied);
    }

    [Fact]
    public async Task A_column_whose_type_takes_no_json_text_is_left_out_and_the_rest_of_the_row_applies()
    {
        Guid p = Guid.NewGuid();
        // Sizes is an int[] column, which is expected to be left out while Name is still written.
        await Run(("INSERT", "MigParent", p, new { GlobalID = p, Name = "n", Sizes = new[] { 1, 2 } }, 1));

        // coalesce turns a null Sizes into an empty string, so "n" alone means the column stayed
        // null.
        Assert.Equal("n", await _fixture.Scalar($"""SELECT "Name" || coalesce("Sizes"::text, '') FROM "MigParent" WHERE "GlobalID" = '{p}'"""));
    }

    [Fact]
    public async Task A_table_schema_is_found_by_its_name_in_any_letter_case()
    {
        await using var connection = new NpgsqlConnection(AppFixture.ConnectionString(AppFixture.Database));
        await connection.OpenAsync();

        // The lower-case name migparent still finds the MigParent table and its primary key
        // column.
        Assert.Equal("MigParentID", (await new TableSchemaCache().GetTableAsync("migparent", connection))?.PrimaryKeyColumn);
    }

    [Fact]
    public async Task A_failing_statement_rolls_back_the_batch_and_reports_nothing()
    {
        Guid p = Guid.NewGuid(), c = Guid.NewGuid();
        // MigParentID 999999 breaks the foreign key, and the PostgresException reaches the caller.
        await Assert.ThrowsAsync<PostgresException>(() => Run(("INSERT", "MigParent", p, new { GlobalID = p }, 1),
            ("INSERT", "MigChild", c, new { GlobalID = c, MigParentID = 999999 }, 2)));

        // The parent insert from the same batch is rolled back, its row stays pending, and nothing
        // is reported applied.
        Assert.Equal(0L, await _fixture.Scalar("""SELECT count(*) FROM "MigParent" """));
        Assert.Contains(p.ToString(), await Stub.GetStringAsync("_stub/pending"));
        Assert.Equal("[]", await Stub.GetStringAsync("_stub/applied"));
    }
}

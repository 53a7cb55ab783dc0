/*
 * Checks the migration state services on their own: paging of pending rows, the apply state record
 * and the table schema cache. Each test clears or recreates what it reads first, so only its
 * seeded rows count.
 */
using LorlaNor.Core.Infrastructure.Migrations;
using LorlaNor.Services.Misc;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using Xunit;

namespace LorlaNor.Tests.Migrations;

[Collection("App")]
public class MigrationStateTests
{
    private readonly AppFixture _fixture;

    public MigrationStateTests(AppFixture fixture) => _fixture = fixture;

    [Fact]
    public async Task Pending_state_pages_up_to_the_committed_version_of_the_app()
    {
        // Version 9 needs app version parts {1,10}, which is above the app's {1,9} when compared
        // part by part. Version 8 is still Pending. So 5 is the highest version the app may take.
        await _fixture.Sql("""
            DELETE FROM "MigrationOperations";
            DELETE FROM "MigrationCurrentStates";
            INSERT INTO "MigrationOperations"("MigrationVersion", "Status", "AppVersionParts")
                VALUES (5, 'Committed', '{1,2}'), (8, 'Pending', '{1,0}'), (9, 'Committed', '{1,10}');
            INSERT INTO "MigrationCurrentStates"("TableName", "KeyColumn", "KeyValue", "OperationType", "CurrentValues", "LastMigrationVersion")
                VALUES ('MigA', 'GlobalID', '1', 'INSERT', '{}', 3), ('MigA', 'GlobalID', '2', 'INSERT', '{}', 4),
                       ('MigA', 'GlobalID', '3', 'UPDATE', '{}', 5), ('MigB', 'GlobalID', '1', 'DELETE', '{}', 5),
                       ('MigB', 'GlobalID', '2', 'INSERT', '{}', 8);
            """);
        using var scope = _fixture.App.Services.CreateScope();
        var service = scope.ServiceProvider.GetRequiredService<IMigrationPendingStateService>();

        // The 3 drops rows at version 3 or lower, so MigA/1 falls out, and the cap of 5 drops
        // MigB/2. That leaves MigA/2, MigA/3 and MigB/1 in table and key order, two to a page.
        var first = await service.GetPendingStateAsync(new[] { 1, 9 }, 3, null, null, null, 2);
        // The second page passes back the first page's cap and its last table and key, so it
        // resumes after MigA/3.
        var second = await service.GetPendingStateAsync(new[] { 1, 9 }, 3, first.MaxAllowedMigrationVersion,
            first.AfterTableName, first.AfterKeyValue, 2);

        Assert.Equal((5L, true, "MigA/2 MigA/3"),
            (first.MaxAllowedMigrationVersion, first.HasMore, string.Join(" ", first.Items.Select(i => i.TableName + "/" + i.KeyValue))));
        Assert.Equal((false, "MigB/1"), (second.HasMore, string.Join(" ", second.Items.Select(i => i.TableName + "/" + i.KeyValue))));
    }

    [Fact]
    public async Task Apply_state_keeps_the_version_and_caps_the_error_on_failure()
    {
        await _fixture.Sql("""DELETE FROM "MigrationApplyStates" """);
        using var scope = _fixture.App.Services.CreateScope();
        var state = scope.ServiceProvider.GetRequiredService<IMigrationApplyStateService>();
        // Reads the status and the error length as one string, with 0 when no error is stored.
        const string row = """SELECT "LastApplyStatus" || ':' || coalesce(length("LastApplyError"), 0) FROM "MigrationApplyStates" """;

        // With no state row yet, the last applied version reads as 0.
        Assert.Equal(0L, await state.GetLastAppliedVersionAsync());
        await state.MarkAppliedAsync(42);
        Assert.Equal("Success:0", await _fixture.Scalar(row));
        // A 2500-character error is stored cut to 2000 characters, and the failure keeps version
        // 42.
        await state.MarkFailedAsync(new string('x', 2500));
        Assert.Equal("Failed:2000", await _fixture.Scalar(row));
        Assert.Equal(42L, await state.GetLastAppliedVersionAsync());
    }

    [Fact]
    public async Task Schema_cache_remembers_a_missing_table()
    {
        // Starts with the table absent, so the first lookup records a miss in the cache.
        await _fixture.Sql("""DROP TABLE IF EXISTS "MigLate" """);
        await using var connection = new NpgsqlConnection(AppFixture.ConnectionString(AppFixture.Database));
        await connection.OpenAsync();
        var cache = new TableSchemaCache();

        Assert.Null(await cache.GetTableAsync("MigLate", connection));
        await _fixture.Sql("""CREATE TABLE "MigLate"("MigLateID" serial PRIMARY KEY, "GlobalID" uuid UNIQUE)""");
        // The same cache still returns null after the table exists. Only a new cache instance sees
        // the table.
        Assert.Null(await cache.GetTableAsync("MigLate", connection));
        Assert.Equal("MigLateID", (await new TableSchemaCache().GetTableAsync("MigLate", connection)).PrimaryKeyColumn);
    }
}

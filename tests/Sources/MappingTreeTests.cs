/*
 * Runs the registered IMappingTreeOrchestrator for project 61 three times: in test mode, as a real
 * run, and as a real run with allowDelete. The test checks which ProjectMappings rows are created,
 * updated, left unchanged, deleted or skipped, and that an updated mapping's cached script is
 * dropped.
 */
using LorlaNor.Core.Enums;
using LorlaNor.Core.Mapping.Orchestration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace LorlaNor.Tests.Sources;

[Collection("App")]
public class MappingTreeTests
{
    private readonly AppFixture _fixture;

    public MappingTreeTests(AppFixture fixture) => _fixture = fixture;

    /// <summary>
    /// Adds a ProjectMethods row and returns its generated id, cast from the object that Scalar
    /// returns.
    /// </summary>
    private async Task<int> Method(int projectId, SyncType syncType) => (int)await _fixture.Scalar(
        $"""INSERT INTO "ProjectMethods" ("ProjectID", "Name", "SyncType") VALUES ({projectId}, 'w6', {(int)syncType}) RETURNING "ProjectMethodID" """);

    [Fact]
    public async Task Sample_definitions_insert_update_keep_and_delete_the_project_mappings()
    {
        var product = await Method(61, SyncType.Product);
        var customer = await Method(61, SyncType.Customer);
        // Gone sits under the product method but matches no definition. Old sits under the
        // customer method, which the runs report as skipped.
        await _fixture.Sql($"""
            INSERT INTO "ProjectMappings" ("ProjectMethodID", "ProjectID", "MappingKey") VALUES ({product}, 61, 'Gone'), ({customer}, 61, 'Old')
            """);
        using var scope = _fixture.App.Services.CreateScope();
        var orchestrator = scope.ServiceProvider.GetRequiredService<IMappingTreeOrchestrator>();
        const string rows = """SELECT string_agg("MappingKey", ',' ORDER BY "MappingKey") FROM "ProjectMappings" WHERE "ProjectID" = 61""";

        // Test mode reports the plan but writes nothing, so the table still holds only Gone and
        // Old.
        var dry = await orchestrator.RunAsync(testMode: true, projectId: 61);
        Assert.Equal(new[] { "SampleProduct", "SampleProductVariants" }, dry.Created.Select(c => c.MappingKey));
        Assert.Equal("Gone", Assert.Single(dry.Deleted).MappingKey);
        Assert.Equal(customer, Assert.Single(dry.Skipped).ProjectMethodID);
        Assert.Equal("Gone,Old", await _fixture.Scalar(rows));

        // Without allowDelete the real run deletes Gone yet keeps Old. The child mapping is linked
        // to SampleProduct through ParentMappingID.
        var run = await orchestrator.RunAsync(projectId: 61);
        Assert.Empty(run.Errors);
        Assert.Equal((2, 1), (run.CreatedCount, run.DeletedCount));
        Assert.Equal("Old,SampleProduct,SampleProductVariants", await _fixture.Scalar(rows));
        Assert.Equal("SampleProduct Sample SampleTarget Variants List", await _fixture.Scalar("""
            SELECT p."MappingKey" || ' ' || c."SourceType" || ' ' || c."TargetType" || ' ' || c."ParentFieldName" || ' ' || c."MappingMode"
            FROM "ProjectMappings" c JOIN "ProjectMappings" p ON p."ProjectMappingID" = c."ParentMappingID" WHERE c."ProjectID" = 61
            """));

        await _fixture.Sql("""UPDATE "ProjectMappings" SET "Description" = 'edited' WHERE "ProjectID" = 61 AND "MappingKey" = 'SampleProduct'""");
        // MappingEngine's private static _scriptCache is read by reflection. A null entry under
        // the ProjectMappingID plus _cached key must be gone after the run that updates that
        // mapping.
        var scripts = (System.Collections.IDictionary)typeof(LorlaNor.Services.Misc.MappingEngine)
            .GetField("_scriptCache", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.GetValue(null);
        var cachedKey = $"{await _fixture.Scalar("""SELECT "ProjectMappingID" FROM "ProjectMappings" WHERE "ProjectID" = 61 AND "MappingKey" = 'SampleProduct'""")}_cached";
        scripts[cachedKey] = null;
        // The edited Description makes SampleProduct differ from its definition, so it is updated
        // back to Sample product while the variants stay unchanged. allowDelete lets Old go.
        var second = await orchestrator.RunAsync(allowDelete: true, projectId: 61);
        Assert.False(scripts.Contains(cachedKey));
        Assert.Equal("SampleProduct", Assert.Single(second.Updated).MappingKey);
        Assert.Equal(1, second.UnchangedCount);
        Assert.Equal("Old", Assert.Single(second.Deleted).MappingKey);
        Assert.Equal("SampleProduct,SampleProductVariants", await _fixture.Scalar(rows));
        Assert.Equal("Sample product", await _fixture.Scalar("""SELECT "Description" FROM "ProjectMappings" WHERE "ProjectID" = 61 AND "MappingKey" = 'SampleProduct'"""));
        await _fixture.Sql("""DELETE FROM "ProjectMappings" WHERE "ProjectID" = 61; DELETE FROM "ProjectMethods" WHERE "ProjectID" = 61""");
    }
}

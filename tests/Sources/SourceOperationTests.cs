/*
 * Exercises ISourceOperation against the sample source plug-in and the database. It covers finding
 * sources by name, listing their mapping models and methods, invoking methods, testing the
 * connection, and removing and reinstalling the source row. It also covers routing published
 * events to the matching consumer, and the SetToConditions extension filling item fields from
 * ErpConditions rows. Tests that insert rows delete them at the end.
 */
using System.Reflection;
using LorlaNor.Core.Configuration;
using LorlaNor.Core.Events;
using LorlaNor.Core.TypeFinder;
using LorlaNor.Services;
using LorlaNor.Services.SourceOperations;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace LorlaNor.Tests.Sources;

/// <summary>
/// Item type for SetToConditions: the ErpConditions rows below name ErpCode and Note as the fields
/// to fill, and carry charge and installment values tied to each.
/// </summary>
public class ConditionedOrder
{
    public string ServiceChargeWithVat { get; set; }
    public string Installment { get; set; }
    public string ErpCode { get; set; }
    public string Note { get; set; }
}

[Collection("App")]
public class SourceOperationTests
{
    private readonly AppFixture _fixture;

    public SourceOperationTests(AppFixture fixture) => _fixture = fixture;

    private ISourceOperation Operation(IServiceScope scope) => scope.ServiceProvider.GetRequiredService<ISourceOperation>();

    [Fact]
    public void Sources_are_found_by_any_spelling_of_their_name_with_their_mapping_models()
    {
        using var scope = _fixture.App.Services.CreateScope();
        var operation = Operation(scope);

        // A kebab-case spelling still finds the single source, keyed by its type name and holding
        // its Type. With no filter the same single key comes back.
        var names = operation.GetSourceNames("sample-source");
        Assert.Equal("SampleSource", Assert.Single(names).Key);
        Assert.Equal("LorlaNor.Source.Sample.SampleSource", ((Type)names["SampleSource"]).FullName);
        Assert.Equal(names.Keys, operation.GetSourceNames().Keys);
        // An unknown name gives an empty dictionary, while GetSourceNamesOnly matches the
        // upper-case query and returns the display name as written.
        Assert.Empty(operation.GetSourceNames("Other Source"));
        Assert.Equal(new[] { "Sample Source" }, operation.GetSourceNamesOnly("SAMPLE SOURCE"));

        var models = new[] { "SampleBrandModel", "SampleProductModel", "SampleVariantModel", "TargetBrandModel", "TargetProductModel", "TargetVariantModel" };
        // Both the display name and LorlaNor yield the same six model types, sorted here so the
        // order of the result does not matter. An unknown source gives null rather than an empty
        // list.
        Assert.Equal(models, operation.GetSourceTargetTypes("Sample Source").Select(t => t.Name).Order());
        Assert.Equal(models, operation.GetSourceTargetTypes("LorlaNor").Select(t => t.Name).Order());
        Assert.Null(operation.GetSourceTargetTypes("Other Source"));
    }

    [Fact]
    public void Methods_are_listed_by_display_name_and_filtered_by_request_type_or_operation_kind()
    {
        using var scope = _fixture.App.Services.CreateScope();
        var operation = Operation(scope);

        // Keys are display names. The request type filter accepts Post but rejects lower-case post
        // with ArgumentException.
        Assert.Equal(new[] { "Sample Convert Product", "Sample Sources", "Sample Stock Line" },
            operation.GetMethodInfos("Sample Source").Keys.Order());
        Assert.Equal("ConvertProduct", ((MethodInfo)Assert.Single(operation.GetMethodInfos(requestType: "Post")).Value).Name);
        Assert.Empty(operation.GetMethodInfos("Sample Source", "No Such Method"));
        Assert.Throws<ArgumentException>(() => operation.GetMethodInfos("Sample Source", requestType: "post"));
        // Two source types that offer a method under one display name list it once.
        var twins = Directory.CreateTempSubdirectory("lorlanor-twins-").FullName;
        // Compiles two source types into Twins.dll in a temporary folder, referencing every
        // trusted platform assembly of the test process so the attribute and interface types
        // resolve. A SourceOperation built on that folder then lists the shared name once.
        var emitted = CSharpCompilation.Create("Twins", new[] { CSharpSyntaxTree.ParseText("""
                using LorlaNor.Abstract.Shared; using LorlaNor.Core.Attributes;
                [SourceType("TwinA", "Twin A")] public class TwinA : IAbstract { [DisplayName("Twin Read"), Show] public void Read() { } }
                [SourceType("TwinB", "Twin B")] public class TwinB : IAbstract { [DisplayName("Twin Read"), Show] public void Read() { } }
                """) }, ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES")).Split(Path.PathSeparator).Select(p => MetadataReference.CreateFromFile(p)),
            new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary)).Emit(Path.Combine(twins, "Twins.dll"));
        Assert.True(emitted.Success);
        var twinOperation = new SourceOperation(scope.ServiceProvider.GetRequiredService<ISourceTypeFinder>(), scope.ServiceProvider, new ApiConfig { SourcePath = twins });
        Assert.Equal("Twin Read", Assert.Single(twinOperation.GetMethodInfos()).Key);

        // GetMethodsOnly returns anonymous objects, compared here through their ToString text. The
        // read entry comes before the lookup entry.
        const string read = "{ displayName = Sample Read Products, operationKind = 0, entityType = 1, subEntityType = 0, priority = 0 }";
        const string lookup = "{ displayName = Sample Source Lookup, operationKind = 2, entityType = 0, subEntityType = 0, priority = 1 }";
        Assert.Equal(new[] { read, lookup }, operation.GetMethodsOnly("Sample Source").Select(m => m.ToString()));
        Assert.Equal(new[] { lookup }, operation.GetMethodsOnly(requestType: "Lookup").Select(m => m.ToString()));
        Assert.Equal(new[] { read }, operation.GetMethodsOnly(methodName: "Sample Products Callback").Select(m => m.ToString()));
        Assert.Empty(operation.GetMethodsOnly(requestType: "Write"));
        Assert.Throws<ArgumentException>(() => operation.GetMethodsOnly(requestType: "Get"));
    }

    [Fact]
    public async Task Source_methods_are_invoked_by_display_name_and_directly_and_the_connection_is_tested()
    {
        // Three W6 rows. The lookup below with W6 LOOKUP returns the first two whatever their case
        // and leaves W6 Other out.
        await _fixture.Sql("""INSERT INTO "Sources" ("SourceName", "SourceType") VALUES ('W6 Lookup A', 'W6'), ('w6 lookup B', 'W6'), ('W6 Other', 'W6')""");
        using var scope = _fixture.App.Services.CreateScope();
        var operation = Operation(scope);

        Assert.Equal("LorlaNor.Source.Sample.SampleSource", (await operation.GetInstanceOfType("Sample Source")).GetType().FullName);
        // With false the method is named by its display name. The next call passes true with the
        // method's own name, FormatStockLine, and 5 and ABC-1 as arguments.
        var found = (Dictionary<string, string>)await operation.InvokeMethod("sample source", "Sample Source Lookup", false, null, "W6 LOOKUP");
        Assert.Equal(new[] { "W6 Lookup A", "w6 lookup B" }, found.Values);
        Assert.Equal("ABC-1: 5", await operation.InvokeMethod("Sample Source", "FormatStockLine", true, null, 5, "ABC-1"));
        var test = await operation.TestSource("Sample Source");
        Assert.True(test.Success, test.Message);

        await Assert.ThrowsAsync<NullReferenceException>(() => operation.InvokeMethod("Sample Source", "No Such Method"));
        await Assert.ThrowsAsync<NullReferenceException>(() => operation.GetInstanceOfType("Other Source"));
        await _fixture.Sql("""DELETE FROM "Sources" WHERE "SourceType" = 'W6'""");
    }

    [Fact]
    public async Task Uninstall_removes_and_start_up_install_restores_the_sample_source_row()
    {
        const string count = """SELECT count(*) FROM "Sources" WHERE "SourceType" = 'SampleSource'""";
        using var scope = _fixture.App.Services.CreateScope();

        // Uninstalling returns true and leaves no SampleSource row, and InstallSources puts
        // exactly one back.
        Assert.True(Operation(scope).SourcesUninstallOperations());
        Assert.Equal(0L, await _fixture.Scalar(count));

        _fixture.App.InstallSources();
        Assert.Equal(1L, await _fixture.Scalar(count));
    }

    [Fact]
    public async Task Events_reach_the_consumer_of_the_source_named_by_id_or_name()
    {
        var otherId = await _fixture.Scalar("""INSERT INTO "Sources" ("SourceName", "SourceType") VALUES ('W6 Event', 'OtherSource') RETURNING "SourceID" """);
        var sampleId = await _fixture.Scalar("""SELECT min("SourceID") FROM "Sources" WHERE "SourceType" = 'SampleSource'""");
        // The event type lives in the plug-in's assembly, so it is loaded by name and filled by
        // reflection, and PublishAsync is closed over it with MakeGenericMethod.
        var eventType = Type.GetType("LorlaNor.Abstract.Entities.Sample.SampleStockChangedEvent, LorlaNor.Abstract.Entities", true);
        var @event = Activator.CreateInstance(eventType);
        eventType.GetProperty("Sku").SetValue(@event, "ABC-1");
        eventType.GetProperty("Quantity").SetValue(@event, 5);
        using var scope = _fixture.App.Services.CreateScope();
        var publisher = scope.ServiceProvider.GetRequiredService<IEventPublisher>();
        var publish = typeof(IEventPublisher).GetMethod(nameof(IEventPublisher.PublishAsync)).MakeGenericMethod(eventType);
        // Passes the event, a source id, a source name and no extra arguments, and returns the
        // consumer's result as object.
        Task<object> Publish(int id, string name) => (Task<object>)publish.Invoke(publisher, new[] { @event, id, name, Array.Empty<object>() });

        // Traced cases: the sample id alone reaches the consumer with that id, and id 0 with
        // Sample Source or samplesource reaches it with 0. Null comes back for sample source with
        // a space, for the other source's id, for an unknown id even with a valid name, and for no
        // id and no name.
        Assert.Equal($"Sample handled ABC-1 x5 for source {sampleId}", await Publish((int)sampleId, ""));
        Assert.Equal("Sample handled ABC-1 x5 for source 0", await Publish(0, "Sample Source"));
        Assert.Equal("Sample handled ABC-1 x5 for source 0", await Publish(0, "samplesource"));
        Assert.Null(await Publish(0, "sample source"));
        Assert.Null(await Publish((int)otherId, ""));
        Assert.Null(await Publish(int.MaxValue, "Sample Source"));
        Assert.Null(await Publish(0, ""));
        await _fixture.Sql("""DELETE FROM "Sources" WHERE "SourceType" = 'OtherSource'""");
    }

    [Fact]
    public async Task Erp_conditions_fill_the_items_whose_charges_and_installments_they_match()
    {
        // Method 9606 has two conditions: ErpCode A with charge VAR and installment 6, and Note B
        // with installment 3 only. The 9607 row belongs to another method and never shows up.
        await _fixture.Sql("""
            INSERT INTO "ErpConditions" ("ProjectMethodID", "FieldKey", "FieldValue", "ServiceChargeWithVat", "Installment")
            VALUES (9606, 'ErpCode', 'A', 'VAR', '6'), (9606, 'Note', 'B', NULL, '3'), (9607, 'Note', 'C', NULL, NULL)
            """);
        var items = new List<ConditionedOrder>
        {
            new() { ServiceChargeWithVat = "12.5" },
            new() { ServiceChargeWithVat = "0", Installment = "3" },
            new() { ServiceChargeWithVat = "abc", Installment = "6" }
        };

        items.SetToConditions(9606);

        // The expected values trace the matching: charge 12.5 with no installment takes both A and
        // B, charge 0 with installment 3 takes only B, and charge abc with installment 6 takes
        // only A.
        Assert.Equal(new[] { "A B", " B", "A " }, items.Select(i => $"{i.ErpCode} {i.Note}"));
        // SetToConditions returns the list. Installment 0 matches nothing, so that item keeps its
        // own Note.
        var mixed = new List<ConditionedOrder> { new() { Installment = "3" }, new() { Installment = "0", Note = "kept" }, new() { Installment = "3" } }.SetToConditions(9606);
        Assert.Equal(new[] { "B", "kept", "B" }, mixed.Select(i => i.Note));
        await _fixture.Sql("""UPDATE "ErpConditions" SET "FieldValue" = 'B2' WHERE "ProjectMethodID" = 9606 AND "FieldKey" = 'Note'""");
        // After B becomes B2, eight parallel calls must all see B2, so the changed row is picked
        // up and concurrent calls agree.
        var atOnce = await Task.WhenAll(Enumerable.Range(0, 8).Select(_ => Task.Run(() => new List<ConditionedOrder> { new() { Installment = "3" } }.SetToConditions(9606))));
        Assert.All(atOnce, l => Assert.Equal("B2", l[0].Note));
        await _fixture.Sql("""DELETE FROM "ErpConditions" WHERE "ProjectMethodID" IN (9606, 9607)""");
    }
}

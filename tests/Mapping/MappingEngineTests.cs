/*
 * Exercises IMappingEngine.MapAndFill with mapping rows stored through the repositories. Add
 * writes one ProjectMapping and its field rows and returns the new ID, which child mappings pass
 * as ParentMappingID. MapAndFill takes the root's Description, the source list and a target list
 * to fill. Field tuples hold the target property, the formula, the mapping type (0 for a formula,
 * 3 for a constant converted to the property's type) and a template row index.
 */
using EntityModel.Internal;
using LorlaNor.Core;
using LorlaNor.Core.Helper;
using LorlaNor.Services.Misc;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace LorlaNor.Tests.Mapping;

/// <summary>
/// Source models read by formulas. Line holds a nested Origin, so a child mapping can have its own
/// Object child.
/// </summary>
public class Order { public int No { get; set; } public decimal Amount { get; set; } public List<Line> Lines { get; set; } public Address Address { get; set; } }
public class Line { public string Sku { get; set; } public int Qty { get; set; } public Address Origin { get; set; } }
public class Address { public string City { get; set; } }
/// <summary>
/// Target models filled by the engine. Lines, Ship and Notes are the properties that child mappings
/// write to.
/// </summary>
public class OrderDoc { public string Code { get; set; } public string Channel { get; set; } public decimal Total { get; set; } public int Priority { get; set; } public List<LineDoc> Lines { get; set; } public AddressDoc Ship { get; set; } public List<NoteDoc> Notes { get; set; } }
public class LineDoc { public string Sku { get; set; } public int Qty { get; set; } public AddressDoc Origin { get; set; } }
public class AddressDoc { public string City { get; set; } }
public class NoteDoc { public string Text { get; set; } public int Kind { get; set; } }

[Collection("App")]
public class MappingEngineTests
{
    private readonly AppFixture _fixture;

    public MappingEngineTests(AppFixture fixture) => _fixture = fixture;

    /// <summary>
    /// Three orders with No and Amount 1 to 3. Each has one line with Sku "x" and Qty equal to its
    /// number, and all have the city Izmir. The tests read them without changing them.
    /// </summary>
    private static readonly List<Order> Orders = Enumerable.Range(1, 3).Select(i => new Order
    {
        No = i, Amount = i, Lines = [new() { Sku = "x", Qty = i }], Address = new() { City = "Izmir" }
    }).ToList();

    [Fact]
    public async Task Root_list_mapping_fills_targets_by_formulas_condition_and_typed_constants()
    {
        // The condition o.Amount < 3 keeps orders 1 and 2. Code is a formula, while "web", "12.5"
        // and "-2" are constants that must come out as a string, decimal 12.5 and int -2.
        await Add(new() { Description = "m-root", SourceAlias = "o", TargetAlias = "d", Condition = "o.Amount < 3" },
            ("Code", "\"O-\" + o.No", 0, null), ("Channel", "web", 3, null), ("Total", "12.5", 3, null), ("Priority", "-2", 3, null));
        using var scope = _fixture.App.Services.CreateScope();

        var docs = await scope.ServiceProvider.GetRequiredService<IMappingEngine>().MapAndFill("m-root", Orders, new List<OrderDoc>());

        Assert.Equal(new[] { "O-1", "O-2" }, docs.Select(d => d.Code));
        Assert.All(docs, d => Assert.Equal(("web", 12.5m, -2), (d.Channel, d.Total, d.Priority)));
    }

    [Fact]
    public async Task Without_a_matching_mapping_the_target_comes_back_as_given()
    {
        using var scope = _fixture.App.Services.CreateScope();
        var target = new List<OrderDoc> { new() { Code = "kept" } };

        // No mapping is stored under m-none, so the very list passed in is expected back
        // unchanged.
        var docs = await scope.ServiceProvider.GetRequiredService<IMappingEngine>().MapAndFill("m-none", Orders, target);

        Assert.Same(target, docs);
        Assert.Equal("kept", Assert.Single(docs).Code);
    }

    [Fact]
    public async Task List_object_and_template_children_fill_their_properties()
    {
        // The root has no SourceAlias, and its formula reads the source row as item. The child
        // formulas below also use item for the root row they belong to.
        var root = await Add(new() { Description = "m-children", TargetAlias = "d" }, ("Code", "\"O-\" + item.No", 0, null));
        // A List child maps each source line to a LineDoc in Lines. For order 2, "x".ToUpper()
        // gives "X" and 2 * 10 gives 20.
        await Add(new() { ParentMappingID = root, MappingMode = "List", ParentFieldName = "Lines", SourceFieldName = "Lines", SourceAlias = "l", TargetAlias = "ld" },
            ("Sku", "l.Sku.ToUpper()", 0, null), ("Qty", "l.Qty * 10", 0, null));
        // An Object child maps Address into Ship. For order 2 the city formula gives "Izmir/2".
        await Add(new() { ParentMappingID = root, MappingMode = "Object", ParentFieldName = "Ship", SourceFieldName = "Address", SourceAlias = "a", TargetAlias = "ad" },
            ("City", "a.City + \"/\" + item.No", 0, null));
        // A Template child has no source field. Fields with TemplateIndex 0 build one note and
        // those with 1 another, then the condition on target alias n drops the second because its
        // Kind is 0.
        await Add(new() { ParentMappingID = root, MappingMode = "Template", ParentFieldName = "Notes", TargetAlias = "n", Condition = "n.Kind > 0" },
            ("Text", "\"first \" + item.No", 0, 0), ("Kind", "1", 3, 0), ("Text", "second", 3, 1), ("Kind", "0", 3, 1));
        using var scope = _fixture.App.Services.CreateScope();

        var docs = await scope.ServiceProvider.GetRequiredService<IMappingEngine>().MapAndFill("m-children", Orders, new List<OrderDoc>());

        Assert.Equal(("X", 20), (docs[1].Lines.Single().Sku, docs[1].Lines.Single().Qty));
        Assert.Equal("Izmir/2", docs[1].Ship.City);
        Assert.Equal(("first 2", 1), (docs[1].Notes.Single().Text, docs[1].Notes.Single().Kind));
        Assert.Equal("Izmir/1", docs[0].Ship.City);
    }

    [Fact]
    public async Task Children_come_from_the_row_their_target_was_mapped_from_when_a_condition_drops_one()
    {
        // The root drops order 2, so docs[0] comes from order 1 and docs[1] from order 3.
        var root = await Add(new() { Description = "m-dropped", SourceAlias = "o", TargetAlias = "d", Condition = "o.No != 2" }, ("Code", "\"O-\" + o.No", 0, null));
        // This List child drops line "a" (Qty 0), so order 1 yields only line "b".
        var lines = await Add(new() { ParentMappingID = root, MappingMode = "List", ParentFieldName = "Lines", SourceFieldName = "Lines", SourceAlias = "l", TargetAlias = "ld", Condition = "l.Qty > 0" },
            ("Sku", "l.Sku", 0, null));
        // An Object child of the List child, so Origin is filled separately for each kept line.
        await Add(new() { ParentMappingID = lines, MappingMode = "Object", ParentFieldName = "Origin", SourceFieldName = "Origin", SourceAlias = "a", TargetAlias = "ad" },
            ("City", "a.City", 0, null));
        var orders = new List<Order>
        {
            new() { No = 1, Lines = [new() { Sku = "a", Qty = 0, Origin = new() { City = "Ankara" } }, new() { Sku = "b", Qty = 1, Origin = new() { City = "Bursa" } }] },
            new() { No = 2, Lines = [new() { Sku = "c", Qty = 1, Origin = new() { City = "Corum" } }] },
            new() { No = 3, Lines = [] }
        };
        using var scope = _fixture.App.Services.CreateScope();

        var docs = await scope.ServiceProvider.GetRequiredService<IMappingEngine>().MapAndFill("m-dropped", orders, new List<OrderDoc>());

        Assert.Equal(new[] { "O-1", "O-3" }, docs.Select(d => d.Code));
        // Bursa, not Ankara: Origin comes from line "b", the row the kept LineDoc was mapped from,
        // not from the dropped line at index 0.
        Assert.Equal(("b", "Bursa"), (docs[0].Lines.Single().Sku, docs[0].Lines.Single().Origin.City));
        // Order 3 has no lines, which gives an empty Lines list rather than null.
        Assert.Empty(docs[1].Lines);
    }

    [Fact]
    public async Task A_formula_that_does_not_compile_and_one_that_throws_come_back_in_one_exception()
    {
        var root = await Add(new() { Description = "m-errors", SourceAlias = "o", TargetAlias = "d" }, ("Code", "\"O-\" + o.No", 0, null));
        // int.Parse("x") throws for each of the three orders, giving one runtime error counted
        // three times.
        var lines = await Add(new() { ParentMappingID = root, MappingMode = "List", ParentFieldName = "Lines", SourceFieldName = "Lines", SourceAlias = "l", TargetAlias = "ld" },
            ("Qty", "int.Parse(l.Sku)", 0, null));
        // Address has no Town member, so this child fails to compile and is reported once.
        var ship = await Add(new() { ParentMappingID = root, MappingMode = "Object", ParentFieldName = "Ship", SourceFieldName = "Address", SourceAlias = "a", TargetAlias = "ad" },
            ("City", "a.Town", 0, null));
        using var scope = _fixture.App.Services.CreateScope();
        var docs = new List<OrderDoc>();

        var error = await Assert.ThrowsAsync<MappingException>(() =>
            scope.ServiceProvider.GetRequiredService<IMappingEngine>().MapAndFill("m-errors", Orders, docs));

        Assert.Equal(2, error.Errors.Count);
        var thrown = error.Errors.Single(e => e.ProjectMappingID == lines);
        Assert.Equal((false, 3), (thrown.IsCompileError, thrown.Count));
        Assert.Equal(new[] { 0, 1, 2 }, thrown.SampleRowIndexes);
        var compile = error.Errors.Single(e => e.ProjectMappingID == ship);
        // TargetField names the parent field Ship, not City, the field whose formula failed.
        Assert.Equal((true, 1, "Ship"), (compile.IsCompileError, compile.Count, compile.TargetField));
        Assert.Contains("3 kez, örnek satır(lar): 0, 1, 2", error.Message);
        Assert.Contains("a.Town", error.Message);
        // Both errors arrive in one exception, and the root has still filled all three documents
        // into the passed list.
        Assert.Equal(3, docs.Count);
    }

    [Fact]
    public async Task A_root_that_does_not_compile_is_the_only_error_its_children_never_run()
    {
        // Order has no Nope member, so the root fails to compile. The List child would throw at
        // run time, but it is expected not to run at all.
        var root = await Add(new() { Description = "m-root-fails", SourceAlias = "o", TargetAlias = "d" }, ("Code", "o.Nope", 0, null));
        await Add(new() { ParentMappingID = root, MappingMode = "List", ParentFieldName = "Lines", SourceFieldName = "Lines", SourceAlias = "l", TargetAlias = "ld" },
            ("Qty", "int.Parse(l.Sku)", 0, null));
        using var scope = _fixture.App.Services.CreateScope();

        var error = await Assert.ThrowsAsync<MappingException>(() =>
            scope.ServiceProvider.GetRequiredService<IMappingEngine>().MapAndFill("m-root-fails", Orders, new List<OrderDoc>()));

        var only = Assert.Single(error.Errors);
        Assert.Equal((root, true), (only.ProjectMappingID, only.IsCompileError));
        Assert.StartsWith("Root MapAndFill:", only.Message);
    }

    [Fact]
    public async Task Cached_scripts_stay_until_their_own_mapping_is_invalidated()
    {
        var root = await Add(new() { Description = "m-cache", SourceAlias = "o", TargetAlias = "d" }, ("Channel", "v1", 3, null));
        var ship = await Add(new() { ParentMappingID = root, MappingMode = "Object", ParentFieldName = "Ship", SourceFieldName = "Address", SourceAlias = "a", TargetAlias = "ad" },
            ("City", "c1", 3, null));
        using var scope = _fixture.App.Services.CreateScope();
        var engine = scope.ServiceProvider.GetRequiredService<IMappingEngine>();
        var fields = scope.ServiceProvider.GetRequiredService<IRepository<ProjectMappingField>>();
        // Maps the orders and joins the first document's Channel and Ship.City, so one string
        // shows the output of both scripts.
        async Task<string> Run() { var d = (await engine.MapAndFill("m-cache", Orders, new List<OrderDoc>()))[0]; return d.Channel + d.Ship.City; }

        Assert.Equal("v1c1", await Run());
        // Rewrites the stored constants from v1 and c1 to v2 and c2.
        foreach (var field in await fields.GetFilter(f => f.ProjectMappingID == root || f.ProjectMappingID == ship))
        {
            field.Formule = field.Formule.Replace('1', '2');
            await fields.Update(field);
        }
        // Still v1c1: compiled scripts are cached across scopes, so the edited fields are not read
        // yet.
        Assert.Equal("v1c1", await Run());
        // Invalidating only the root picks up v2, while the Ship child keeps its cached c1 until
        // its own ID is invalidated.
        MappingEngine.InvalidateScriptCache(root);
        Assert.Equal("v2c1", await Run());
        MappingEngine.InvalidateScriptCache(ship);
        Assert.Equal("v2c2", await Run());
    }

    /// <summary>
    /// Runs in its own scope, so the rows are saved before the test's engine scope reads them.
    /// </summary>
    private async Task<int> Add(ProjectMapping mapping, params (string Target, string Formule, int Type, int? Row)[] fields)
    {
        using var scope = _fixture.App.Services.CreateScope();
        // Every mapping row is attached to ProjectMethodID 8.
        mapping.ProjectMethodID = 8;
        // Only root mappings name the source and target model types. Children name ParentFieldName
        // and SourceFieldName instead.
        if (mapping.ParentMappingID == null)
            (mapping.SourceModel, mapping.TargetModel) = (typeof(Order).FullName, typeof(OrderDoc).FullName);
        // A child without a Description gets its ParentFieldName as one.
        mapping.Description ??= mapping.ParentFieldName;
        await scope.ServiceProvider.GetRequiredService<IRepository<ProjectMapping>>().Add(mapping);
        // Runs after Add because the fields take the ProjectMappingID read from the mapping once
        // Add has run.
        await scope.ServiceProvider.GetRequiredService<IRepository<ProjectMappingField>>().BulkAdd(fields.Select(f => new ProjectMappingField
        {
            ProjectMappingID = mapping.ProjectMappingID, TargetField = f.Target, Formule = f.Formule, MappingType = f.Type, TemplateIndex = f.Row
        }).ToList());
        return mapping.ProjectMappingID;
    }
}

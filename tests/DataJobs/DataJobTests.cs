/*
 * Drives the program's data services through a scope opened on the shared AppFixture app:
 * general-table CRUD and paging, binding SystemSetting rows into DjSetting, turning data grid
 * cells into DjGrid rows, localization lookup, the two Redis caches and the binding seeder. Every
 * test keys its rows with a Guid or a random grid id, so counts and lookups see only its own rows
 * in the shared database. DjSetting and DjGrid are the shapes those services bind to by property
 * name.
 */
using EntityModel.Internal;
using LorlaNor.Core;
using LorlaNor.Core.Configuration;
using LorlaNor.Core.Infrastructure;
using LorlaNor.Core.Models;
using Seeder = LorlaNor.Services.Helpers.ProjectMethodGroupDetailBindingSeeder;
using LorlaNor.Services.Settings;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.DependencyInjection;
using StackExchange.Redis;
using Xunit;

namespace LorlaNor.Tests.DataJobs;

/// <summary>
/// Bound from SystemSetting rows grouped under "DjSetting". The test stores keys in lower case
/// ("size", "day") and still expects them to land on Size and Day.
/// </summary>
public class DjSetting : ISystemSetting
{
    public int Size { get; set; }
    /// <summary>
    /// Starts at 1 so the test can show that a stored empty value replaces the default with null.
    /// </summary>
    public int? Limit { get; set; } = 1;
    public SettingValue<int> Count { get; set; }
    public SettingValue<DayOfWeek> Day { get; set; }
    public DataGridSettingValue<LookUpSelectedModel> Grid { get; set; }
    public ButtonSettingValue Run { get; set; }
}

/// <summary>
/// Row shape for the grid test. Each property matches a ColumnPrivateName there, so each column
/// type is checked against a property of the matching type.
/// </summary>
public class DjGrid
{
    public List<string> Single { get; set; }
    public List<LookUpSelectedModel> Multi { get; set; }
    public string Radio { get; set; }
    public bool Flag { get; set; }
    public string Name { get; set; }
    public int? Qty { get; set; }
    public double? Rate { get; set; }
    public DateTime? At { get; set; }
    public string Other { get; set; }
}

[Collection("App")]
public class DataJobTests : IDisposable
{
    private readonly IServiceScope _s;
    private readonly IServiceProvider _p;

    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own scope, which Dispose
    /// releases.
    /// </summary>
    public DataJobTests(AppFixture f) => _p = (_s = f.App.Services.CreateScope()).ServiceProvider;

    public void Dispose() => _s.Dispose();

    /// <summary>
    /// Returns the same entity so callers can read the ids the repository fills in, e.g.
    /// ProjectMethodID after adding a ProjectMethod.
    /// </summary>
    private async Task<T> Add<T>(T e) where T : class
    {
        await _p.GetRequiredService<IRepository<T>>().Add(e);
        return e;
    }

    [Fact]
    public async Task General_table_rows_are_added_paged_updated_and_deleted()
    {
        var svc = _p.GetRequiredService<IGeneralService>();
        // The unique prefix keeps Any, Count and All on this test's three rows only.
        var tag = "g" + Guid.NewGuid();
        foreach (var i in new[] { 1, 2, 3 })
            Assert.Equal(1, await svc.AddData(new GeneralTable { Name = tag + i }));

        Assert.True(await svc.Any(x => x.Name.StartsWith(tag)));
        Assert.NotNull(await svc.First());
        Assert.Equal(3, await svc.Count(x => x.Name.StartsWith(tag)));
        Assert.Equal(3, (await svc.All(x => x.Name.StartsWith(tag))).Count);
        // With three matching rows, the paging arguments 2 and 2 leave exactly one row.
        Assert.Single(await svc.GetFilter(x => x.Name.StartsWith(tag), 2, 2));
        var row = await svc.First(x => x.Name == tag + "1");
        row.Name = tag + "x";
        Assert.Equal(1, await svc.UpdateData(row));
        Assert.Single(await svc.GetFilter(x => x.Name == tag + "x"));
        Assert.Equal(1, await svc.DeleteData(row));
        // Three added and one deleted leaves two.
        Assert.Equal(2, (await svc.GetAll()).Count(x => x.Name.StartsWith(tag)));
    }

    [Fact]
    public async Task Settings_are_read_bound_updated_and_resolved()
    {
        var svc = _p.GetRequiredService<ISystemSettingService>();
        // Values cover an empty string ("limit"), an enum name in lower case ("friday") and a grid
        // list written with single quotes.
        foreach (var (k, v) in new[] { ("size", "5"), ("limit", ""), ("Count", "7"), ("day", "friday"), ("grid", "[{'value':'1'}]") })
            await Add(new SystemSetting { SettingGroupKey = nameof(DjSetting), SettingKey = k, SettingValue = v });

        Assert.Equal(5, await svc.GetSettingByKey(nameof(DjSetting), "Size", 0));
        // An unknown key gives back the default argument.
        Assert.Equal(42, await svc.GetSettingByKey(nameof(DjSetting), "missing", 42));
        Assert.Equal(7, await svc.GetSettingByKey(nameof(DjSetting), "Count", 0));
        // A null list makes LoadSetting read the stored group rows itself. Run has no row, yet the
        // test expects it to be non-null.
        var s = (DjSetting)await svc.LoadSetting(typeof(DjSetting), null);
        Assert.Equal((5, (int?)null, 7, DayOfWeek.Friday, "1"), (s.Size, s.Limit, s.Count.Value, s.Day.Value, s.Grid.Value[0].value));
        Assert.NotNull(s.Run);

        var size = (await svc.GetSettings(nameof(DjSetting))).Where(x => x.SettingKey == "size").ToList();
        size[0].SettingValue = "6";
        Assert.Equal(1, await svc.UpdateSetting(size));
        // The test expects Resolve to return the same instance that LoadSetting(single) refills,
        // so the stored "6" is visible through it.
        var single = svc.Resolve<DjSetting>();
        await svc.LoadSetting(single);
        Assert.Equal(6, svc.Resolve<DjSetting>().Size);

        // Both bad values are reported together rather than stopping at the first, under property
        // names in declaration order ("count" becomes "Count").
        var bad = await Assert.ThrowsAsync<SystemSettingBindException>(() => svc.LoadSetting(typeof(DjSetting), new List<SystemSetting>
            { new() { SettingKey = "count", SettingValue = "x" }, new() { SettingKey = "day", SettingValue = "Funday" } }));
        Assert.Equal(new[] { "Count", "Day" }, bad.Failures.Select(x => x.PropertyName));
    }

    [Fact]
    public async Task Data_grid_rows_convert_every_column_type()
    {
        // A random grid id keeps these columns and cells apart from any other grid in the
        // database.
        var grid = Random.Shared.Next(1, int.MaxValue);
        // Each tuple holds the property name, column type, select type and row 1's cell value.
        var cols = new[] { ("Single", "select", "single", "[{'value':'1'}]"), ("Multi", "select", "multiple", "[{'value':'1'},{'value':'2'}]"),
            ("Radio", "radio", "button", "[{'value':'x'}]"), ("Flag", "radio", null, "[{'value':'True'}]"), ("Name", "text", null, "abc"),
            ("Qty", "int", null, "7"), ("Rate", "double", null, "2.5"), ("At", "datetime", null, "2024-05-01T10:00:00"), ("Other", "color", null, "#fff") };
        for (var c = 0; c < cols.Length; c++)
        {
            await Add(new DataGridColumn { DataGridID = grid, ColumnID = c, ColumnPrivateName = cols[c].Item1, ColumnType = cols[c].Item2, SelectType = cols[c].Item3 });
            foreach (var r in new[] { 1, 2 })
                await Add(new DataGridCell { DataGridID = grid, RowID = r, ColumnID = c, Value = r == 1 ? cols[c].Item4 : c < 4 ? "[]" : null });
        }
        foreach (var r in new[] { 1, 2 })
            await Add(new DataGridRow { DataGridID = grid, RowID = r });
        var svc = _p.GetRequiredService<IDataGridService>();
        var keys = new[] { "Radio", "Flag", "Name", "Qty", "Rate", "At", "Other" };

        // Sorting on Name == null puts row 1 ("abc") first, because false sorts before true.
        var d = (await svc.GetDataGridByIdAsDictionary<DjGrid>(grid)).OrderBy(x => x["Name"] == null).ToList();
        // A radio column with select type "button" yields its value as text, while one without a
        // select type yields a bool. Int, double and datetime text are parsed, and "color" stays
        // as text.
        Assert.Equal(new object[] { "x", true, "abc", 7, 2.5, new DateTime(2024, 5, 1, 10, 0, 0), "#fff" }, keys.Select(k => d[0][k]));
        Assert.Equal(new[] { "1" }, (List<string>)d[0]["Single"]);
        Assert.Equal("2", ((List<LookUpSelectedModel>)d[0]["Multi"])[1].value);
        // Empty cells give "" for the button radio, false for the flag radio and null elsewhere.
        Assert.Equal(new object[] { "", false, null, null, null, null, null }, keys.Select(k => d[1][k]));

        var t = (await svc.GetDataGridById<DjGrid>(grid)).OrderBy(x => x.Name == null).ToList();
        Assert.Equal(("x", true, (int?)7, (double?)2.5, "#fff", "1", "2"), (t[0].Radio, t[0].Flag, t[0].Qty, t[0].Rate, t[0].Other, t[0].Single[0], t[0].Multi[1].value));
    }

    [Fact]
    public async Task Localization_resource_is_found_by_name_and_language()
    {
        var name = "Dj" + Guid.NewGuid();
        await Add(new LocalizationResource { LanguageID = 2, ResourceName = name, ResourceValue = "Ana" });
        var svc = _p.GetRequiredService<ILocalizationService>();

        // The resource is found only for language 2. The call without a language also misses, so
        // its default is not 2.
        Assert.Equal("Ana", svc.GetLocalizationResourceByName(name, 2).ResourceValue);
        Assert.Null(svc.GetLocalizationResourceByName(name, 1));
        Assert.Null(svc.GetLocalizationResourceByName(name));
    }

    [Fact]
    public async Task Caches_keep_values_in_redis_under_their_own_prefixes()
    {
        var cache = _p.GetRequiredService<IRedisCacheService>();
        var admin = _p.GetRequiredService<IAdminRedisCacheService>();
        var key = "dj:" + Guid.NewGuid();
        cache.Set(key, 1, TimeSpan.FromMinutes(1));
        // A value set in the plain cache is not visible to the admin cache.
        Assert.True(cache.TryGetValue<int>(key, out var hit) && hit == 1);
        Assert.False(admin.TryGetValue<int>(key, out _));
        // The admin cache reads the raw "2" written through the keyed "admin" IDistributedCache as
        // the int 2.
        _p.GetRequiredKeyedService<IDistributedCache>("admin").SetString(key, "2");
        Assert.Equal(2, admin.Get<int>(key));

        using var redis = await ConnectionMultiplexer.ConnectAsync("localhost:6379,password=<redis-password>");
        var stored = redis.GetServer(redis.GetEndPoints()[0]).Keys(pattern: "*" + key).Select(k => k.ToString()).ToList();
        // The admin entry is stored under the "LorlaNorManagement.Admin:" prefix, and the other
        // entry under a different prefix.
        Assert.Contains("LorlaNorManagement.Admin:" + key, stored);
        // The plain cache entry carries the one-minute expiry as a Redis TTL.
        Assert.True(await redis.GetDatabase().KeyTimeToLiveAsync(stored.Single(k => !k.StartsWith("LorlaNorManagement"))) > TimeSpan.Zero);

        cache.Set(key, "x");
        // A stored string is not converted to int; TryGetValue reports a miss.
        Assert.False(cache.TryGetValue<int>(key, out _));
        cache.Remove(key);
        Assert.Equal(5, cache.GetOrCreate(key, _ => 5));
        // The key already holds 5, so the factory's 6 is never stored.
        Assert.Equal(5, await cache.GetOrCreateAsync(key, _ => Task.FromResult(6)));
    }

    [Fact]
    public async Task Seeder_links_bindings_to_details_once()
    {
        var pm = (await Add(new ProjectMethod())).ProjectMethodID;
        var d = (await Add(new ProjectMethodGroupDetail { ProjectMethodID = pm })).ProjectMethodGroupDetailID;
        var links = _p.GetRequiredService<IRepository<ProjectMethodGroupDetailBinding>>();
        // Each round adds one binding and then seeds. Round two seeds the same method again, and
        // round three uses -1, which matches no binding.
        foreach (var method in new[] { pm, pm, -1 })
        {
            await Add(new ProjectMethodBinding { ProjectMethodID = pm, GlobalID = Guid.NewGuid() });
            await Seeder.SeedBindingsForDetailAsync(_p.GetRequiredService<IRepository<ProjectMethodBinding>>(), links, d, method);
        }

        var late = await Add(new ProjectMethodBinding { ProjectMethodID = pm, GlobalID = Guid.NewGuid() });
        // Links the late binding to the existing details of pm.
        await Seeder.SeedBindingForExistingDetailsAsync(_p.GetRequiredService<IRepository<ProjectMethodGroupDetail>>(), links, pm, late.ProjectMethodBindingID);

        var rows = await links.GetFilter(x => x.ProjectMethodGroupDetailID == d);
        // Three links are expected: the first two bindings once each with Status true, none for
        // round three's binding, and the late binding with Status false.
        Assert.Equal(new[] { true, true, false }, rows.OrderBy(x => x.ProjectMethodBindingID).Select(x => x.Status));
    }
}

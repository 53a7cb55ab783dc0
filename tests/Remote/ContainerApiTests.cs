/*
 * Checks the container client against a local HTTP endpoint at ContainerUrl. Rows are seeded
 * through the endpoint's _stub routes. Pages, filters and the migrate-validation snapshot are then
 * read back through IContainerService, resolved with a forwarded Authorization header. EntityPage
 * mirrors the page the endpoint returns, including the query string the endpoint received, so
 * tests can assert exactly which parameters the client sent.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using EntityModel.Internal;
using LorlaNor.Core.Configuration;
using LorlaNor.Services;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace LorlaNor.Tests.Remote;

public class EntityPage<T>
{
    public List<T> Data { get; set; }
    public int TotalCount { get; set; }
    public bool IsMigrate { get; set; }
    public string Query { get; set; }
}

/// <summary>
/// An entity type with no members. Its page query carries no IsMigrate flag, unlike
/// LicenseCodeCatalog.
/// </summary>
public class Widget
{
}

[Collection("App")]
public class ContainerApiTests
{
    private const string ContainerUrl = "http://127.0.0.1:5105/";
    private readonly AppFixture _fixture;

    public ContainerApiTests(AppFixture fixture) => _fixture = fixture;

    [Fact]
    public async Task Container_api_pages_filtered_entities_with_the_migrate_flag_and_snapshots_their_counts()
    {
        // A fresh tag per run serves as both the filter value and an entity name, which keeps rows
        // from other runs out of the counts.
        var tag = "w9-" + Guid.NewGuid().ToString("N");
        using var http = new HttpClient { BaseAddress = new Uri(ContainerUrl) };
        // Rows a and b carry the tag as DisplayName and c does not, so the filter matches two
        // rows.
        var rows = new[] { "a", "b", "c" }.Select(code => new { Code = code, DisplayName = code == "c" ? "other" : tag });
        (await http.PostAsJsonAsync("_stub/entities/LicenseCodeCatalog", rows)).EnsureSuccessStatusCode();
        (await http.PostAsJsonAsync("_stub/entities/" + tag, rows)).EnsureSuccessStatusCode();
        using var scope = _fixture.App.Services.CreateScope();

        var page = await Caller.Resolve<IContainerService>(scope)
            .GetEntitiesWithFilter<LicenseCodeCatalog, EntityPage<LicenseCodeCatalog>>(ContainerUrl, "DisplayName=" + tag, limit: 1, page: 2);

        // Limit 1 at page 2 over the two matches gives b, with TotalCount 2.
        Assert.Equal(("b", 2, true), (page.Data.Single().Code, page.TotalCount, page.IsMigrate));
        Assert.Equal($"?Limit=1&Page=2&Filters=DisplayName={tag}&IsMigrate=true", page.Query);
        // The snapshot counts all three rows of the tag entity, not just the filtered ones.
        // Passing true includes TotalCount, while the default call leaves it out.
        var snapshot = JsonNode.Parse(await Caller.Resolve<IContainerService>(scope).GetMigrateValidationSnapshotJson(ContainerUrl, true));
        Assert.Equal(3, (int)snapshot["Entities"][tag]);
        Assert.NotNull(snapshot["TotalCount"]);
        Assert.Null(JsonNode.Parse(await Caller.Resolve<IContainerService>(scope).GetMigrateValidationSnapshotJson(ContainerUrl))["TotalCount"]);
    }

    [Fact]
    public async Task Container_api_adds_the_migrate_flag_only_for_its_entities_and_gives_null_on_a_refusal()
    {
        using var scope = _fixture.App.Services.CreateScope();
        // ManagementAddress serves as a container address that refuses these calls. Both methods
        // then return null instead of throwing.
        var refusing = scope.ServiceProvider.GetRequiredService<ApiConfig>().ManagementAddress;

        var containers = Caller.Resolve<IContainerService>(scope);
        var page = await containers.GetEntities<Widget, EntityPage<Widget>>(ContainerUrl, limit: 5);

        // Widget's page requests page 1 by default and carries no IsMigrate.
        Assert.Equal(("?Limit=5&Page=1", false), (page.Query, page.IsMigrate));
        // The same client goes to the container each call names.
        Assert.Null(await containers.GetEntities<Widget, EntityPage<Widget>>(refusing));
        Assert.Null(await containers.GetMigrateValidationSnapshotJson(refusing));
    }
}

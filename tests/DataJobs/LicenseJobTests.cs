/*
 * Drives ILicenseService against the shared app database. It covers assigning catalog codes to
 * owners (projects, bindings, setting groups, sources), syncing active flags by licence key, the
 * per-project-method rollup, the single-active-project rule, candidate lists and removal. Each
 * test makes its own "DJ-" + Guid code, so syncs by key touch only its own licences. The fixture
 * is kept for raw SQL against the tables.
 */
using EntityModel.Internal;
using LorlaNor.Core;
using LorlaNor.Core.Domain.Internal.Enums;
using LorlaNor.Core.Infrastructure.Licensing;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace LorlaNor.Tests.DataJobs;

[Collection("App")]
public class LicenseJobTests : IDisposable
{
    /// <summary>
    /// Short aliases for the owner types used below.
    /// </summary>
    private const LicenseOwnerType P = LicenseOwnerType.Project, B = LicenseOwnerType.ProjectMethodBinding,
        G = LicenseOwnerType.SystemSettingGroup, S = LicenseOwnerType.Source;
    private readonly AppFixture _f;
    private readonly IServiceScope _s;
    private readonly ILicenseService _svc;

    public LicenseJobTests(AppFixture f) => _svc = (_s = (_f = f).App.Services.CreateScope()).ServiceProvider.GetRequiredService<ILicenseService>();

    public void Dispose() => _s.Dispose();

    private async Task<T> Add<T>(T e) where T : class
    {
        await _s.ServiceProvider.GetRequiredService<IRepository<T>>().Add(e);
        return e;
    }

    [Fact]
    public async Task Licences_are_assigned_synced_rolled_up_and_removed()
    {
        var code = "DJ-" + Guid.NewGuid();
        var pro = await Add(new LicenseCodeCatalog { Code = code });
        var free = await Add(new LicenseCodeCatalog { Code = LicenseCatalogCodes.Unlicensed });
        var project = await Add(new Project());
        var method = await Add(new IntegrationMethod { MethodName = "GetOrders" });
        var pm = await Add(new ProjectMethod { ProjectID = project.ProjectID });
        var b = (await Add(new ProjectMethodBinding { ProjectMethodID = pm.ProjectMethodID, IntegrationMethodID = method.IntegrationMethodID, GlobalID = Guid.NewGuid() })).ProjectMethodBindingID;

        // An assignment with no Status comes back inactive. A requirement then exists, but the
        // binding is not licensed and its project method rolls up false.
        var info = await _svc.AssignLicenseAsync(new AssignLicenseRequest { LicenseCodeCatalogID = pro.LicenseCodeCatalogID, OwnerType = B, OwnerID = b });
        Assert.Equal((code, false), (info.CatalogCode, info.Status));
        Assert.True(await _svc.HasLicenseRequirementAsync(B, b));
        Assert.False(await _svc.IsLicensedAsync(B, b));
        Assert.False(await _svc.GetProjectMethodLicenseRollupAsync(pm.ProjectMethodID));
        // Giving the project the Unlicensed code makes it the active project.
        await _svc.AssignLicenseAsync(new AssignLicenseRequest { LicenseCodeCatalogID = free.LicenseCodeCatalogID, OwnerType = P, OwnerID = project.ProjectID });
        Assert.Equal(project.ProjectID, await _svc.GetActiveProjectIdAsync());

        // One known key turns its licence on, and one unknown key makes the result "Partial" and
        // is listed in NotFoundCodes. The module change names the integration method behind the
        // binding.
        var sync = await _svc.SyncFromElnerioAsync(new[] { new LicenseSyncItemDto { LicenceKey = code, IsActive = 1 }, new() { LicenceKey = "dj-unknown", IsActive = 1 } });
        Assert.Equal(("Partial", 1, "dj-unknown", "GetOrders"), (sync.Result, sync.UpdatedLicenseCount, sync.NotFoundCodes.Single(), sync.ModuleChanges.Single().module_name));
        // The audit row stores the same result text.
        Assert.Equal("Partial", await _f.Scalar($"SELECT \"Result\" FROM \"LicenseSyncAudits\" WHERE \"LicenseSyncAuditID\" = {sync.LicenseSyncAuditID}"));
        Assert.True(await _svc.IsLicensedAsync(B, b));
        Assert.NotNull((await _svc.GetLicenseAsync(B, b)).LastSyncedAt);
        // A repeated id appears once, and an id with no licences rolls up to null.
        Assert.Equal(new Dictionary<int, bool?> { [pm.ProjectMethodID] = true, [-1] = null },
            await _svc.GetProjectMethodLicenseRollupsAsync(new[] { pm.ProjectMethodID, pm.ProjectMethodID, -1 }));
        Assert.Equal(b, (await _svc.GetLicenseCandidatesAsync(B, true, project.ProjectID)).Single().OwnerID);

        // Removing by project method clears its bindings' licences. Unassigning the project then
        // leaves no active project.
        await _svc.RemoveLicensesForProjectMethodBindingsAsync(pm.ProjectMethodID);
        Assert.Null(await _svc.GetLicenseAsync(B, b));
        await _svc.UnassignLicenseAsync(P, project.ProjectID);
        Assert.Null(await _svc.GetActiveProjectIdAsync());
    }

    [Fact]
    public async Task Assigning_refuses_bad_requests_and_a_second_active_project()
    {
        var cat = (await Add(new LicenseCodeCatalog { Code = "DJ-" + Guid.NewGuid() })).LicenseCodeCatalogID;
        var free = (await Add(new LicenseCodeCatalog { Code = LicenseCatalogCodes.Unlicensed })).LicenseCodeCatalogID;
        var p1 = (await Add(new Project())).ProjectID;
        var p2 = (await Add(new Project())).ProjectID;
        var assign = (int c, int o, bool? s) => _svc.AssignLicenseAsync(new AssignLicenseRequest { LicenseCodeCatalogID = c, OwnerType = P, OwnerID = o, Status = s });

        // Each bad request (catalog id 0, an unknown catalog, an unknown owner, Unlicensed with
        // Status false) throws, and its message holds the quoted text.
        foreach (var (c, o, s, error) in new[] { (0, p1, (bool?)true, "license_code_catalog_id is required"), (int.MaxValue, p1, true, "License catalog not found"),
            (cat, -5, true, "Owner not found"), (free, p1, false, "'Unlicensed'") })
            Assert.Contains(error, (await Assert.ThrowsAsync<InvalidOperationException>(() => assign(c, o, s))).Message);

        var first = await assign(cat, p1, true);
        // While p1 holds an active licence, a second project cannot get one.
        await Assert.ThrowsAsync<InvalidOperationException>(() => assign(cat, p2, true));
        var reassigned = await assign(free, p1, null);
        // Reassigning keeps the same licence row, switches its catalog, and with Status null
        // yields true.
        Assert.Equal((first.LicenseID, free, true), (reassigned.LicenseID, reassigned.LicenseCodeCatalogID, reassigned.Status));
        // Removes p1's licence so the project is no longer active.
        await _svc.RemoveLicenseAsync(P, p1);
    }

    [Fact]
    public async Task Sync_results_snapshot_cache_and_candidate_filters()
    {
        var cat = await Add(new LicenseCodeCatalog { Code = "DJ-" + Guid.NewGuid() });
        await Add(new LicenseCodeCatalog { Code = LicenseCatalogCodes.Unlicensed });
        var src = (await Add(new EntityModel.Internal.Source())).SourceID;
        var other = (await Add(new EntityModel.Internal.Source())).SourceID;
        var group = (await Add(new SystemSettingGroup { SourceID = src })).SystemSettingGroupID;
        var section = (await Add(new SystemSettingSection { SourceID = other })).SystemSettingSectionID;
        await _svc.AssignLicenseAsync(new AssignLicenseRequest { LicenseCodeCatalogID = cat.LicenseCodeCatalogID, OwnerType = G, OwnerID = group, Status = true });

        // A blank key gives "Failed", and an audit row is still written.
        var empty = await _svc.SyncFromElnerioAsync(new[] { new LicenseSyncItemDto { LicenceKey = " " } });
        Assert.True(empty.Result == "Failed" && empty.LicenseSyncAuditID > 0);
        // The item for the test's code has IsActive unset, so the group's licence is turned off.
        // One licence is updated, and there are no missing codes or module changes.
        var sync = await _svc.SyncFromElnerioAsync(new[] { new LicenseSyncItemDto { LicenceKey = cat.Code }, new() { LicenceKey = LicenseCatalogCodes.Unlicensed } });
        Assert.Equal(("Success", 1, 0, 0), (sync.Result, sync.UpdatedLicenseCount, sync.NotFoundCodes.Count, sync.ModuleChanges.Count));
        Assert.False(await _svc.IsLicensedAsync(G, group));

        // A row inserted straight into the table is not seen until RefreshSnapshotAsync, so
        // IsLicensedAsync reads a snapshot rather than the table.
        await _f.Sql($"INSERT INTO \"Licenses\" (\"LicenseCodeCatalogID\", \"OwnerType\", \"OwnerID\", \"Status\") VALUES ({cat.LicenseCodeCatalogID}, 3, {src}, true)");
        Assert.False(await _svc.IsLicensedAsync(S, src));
        await _svc.RefreshSnapshotAsync();
        Assert.True(await _svc.IsLicensedAsync(S, src));

        // Filtering by source ids lists the group belonging to src with its inactive status. The
        // section, which belongs to the other source, is left out.
        var bySource = await _svc.GetLicenseCandidatesAsync(sourceIds: new[] { src });
        Assert.Contains(bySource, x => x.OwnerType == G && x.OwnerID == group && x.Status == false);
        Assert.DoesNotContain(bySource, x => x.OwnerType == LicenseOwnerType.SystemSettingSection && x.OwnerID == section);
        // Asking for inactive Source candidates excludes src, whose licence is now active.
        Assert.DoesNotContain(await _svc.GetLicenseCandidatesAsync(S, false), x => x.OwnerID == src);
    }
}

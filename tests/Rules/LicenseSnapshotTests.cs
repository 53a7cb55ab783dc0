/*
 * Checks the lookups on LicenseSnapshot and the project-method rollup built on them. The snapshots
 * are keyed by project-method-binding owners, and each entry carries a catalog code and a status.
 */
using LorlaNor.Core.Domain.Internal.Enums;
using LorlaNor.Core.Infrastructure.Licensing;
using Xunit;

namespace LorlaNor.Tests.Rules;

public class LicenseSnapshotTests
{
    /// <summary>
    /// Builds ByOwner keyed through OwnerKey for binding owners. A repeated binding id would make
    /// ToDictionary throw.
    /// </summary>
    private static LicenseSnapshot Snapshot(params (int bindingId, string code, bool status)[] bindings) => new()
    {
        ByOwner = bindings.ToDictionary(
            b => LicenseSnapshot.OwnerKey(LicenseOwnerType.ProjectMethodBinding, b.bindingId),
            b => new LicenseSnapshotEntry { CatalogCode = b.code, Status = b.status })
    };

    [Fact]
    public void Checks_tell_licensed_from_required()
    {
        // Binding 1 is licensed and binding 2 has status false. Binding 3's entry, with code
        // "unlicensed", shows no requirement, and binding 4 has no entry and shows none either.
        var snapshot = Snapshot((1, "ERP", true), (2, "ERP", false), (3, "unlicensed", true));

        Assert.True(snapshot.IsLicensed(LicenseOwnerType.ProjectMethodBinding, 1));
        Assert.False(snapshot.IsLicensed(LicenseOwnerType.ProjectMethodBinding, 2));
        // The same id under the Project owner type is not found, because the key includes the
        // owner type.
        Assert.False(snapshot.IsLicensed(LicenseOwnerType.Project, 1));
        Assert.True(snapshot.HasLicenseRequirement(LicenseOwnerType.ProjectMethodBinding, 2));
        Assert.False(snapshot.HasLicenseRequirement(LicenseOwnerType.ProjectMethodBinding, 3));
        Assert.False(snapshot.HasLicenseRequirement(LicenseOwnerType.ProjectMethodBinding, 4));
    }

    [Fact]
    public void Rollup_is_null_without_a_requirement_and_true_only_when_every_required_binding_is_licensed()
    {
        var snapshot = Snapshot((1, "ERP", true), (2, "ERP", false), (3, "Unlicensed", true));

        // The result is null when no listed binding has a requirement, as with {3, 4} or an empty
        // list. {1, 3} gives true because 3 requires nothing. {1, 2} gives false because 2
        // requires a license and lacks it.
        Assert.Null(ProjectMethodLicenseRollup.FromSnapshot(snapshot, new[] { 3, 4 }));
        Assert.Null(ProjectMethodLicenseRollup.FromSnapshot(snapshot, Array.Empty<int>()));
        Assert.True(ProjectMethodLicenseRollup.FromSnapshot(snapshot, new[] { 1, 3 }));
        Assert.False(ProjectMethodLicenseRollup.FromSnapshot(snapshot, new[] { 1, 2 }));
    }

    [Fact]
    public void Snapshot_survives_the_json_round_trip_of_the_cache()
    {
        // After a Newtonsoft serialize and read-back, the ByOwner keys must still work with
        // IsLicensed.
        var json = Newtonsoft.Json.JsonConvert.SerializeObject(Snapshot((5, "ERP", true)));

        Assert.True(Newtonsoft.Json.JsonConvert.DeserializeObject<LicenseSnapshot>(json).IsLicensed(LicenseOwnerType.ProjectMethodBinding, 5));
    }
}

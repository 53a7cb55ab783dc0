/*
 * Licensing contracts and the cached snapshot that licence checks run against. LicenseSnapshot
 * holds one entry per owner, keyed by the text of the owner type and id. IsLicensed and
 * HasLicenseRequirement look up that key, and ProjectMethodLicenseRollup combines the two over a
 * method's bindings. The remaining classes are data shapes for the licence service: lookups, sync
 * feed items and results, candidates, and an assignment request with snake-case JSON names.
 */
using LorlaNor.Core.Domain.Internal.Enums;
using Newtonsoft.Json;

namespace LorlaNor.Core.Infrastructure.Licensing
{
    public interface ILicenseService
    {
        Task<LicenseSnapshot> GetSnapshotAsync();
        Task<bool> IsLicensedAsync(LicenseOwnerType ownerType, int ownerId);
        Task<bool> HasLicenseRequirementAsync(LicenseOwnerType ownerType, int ownerId);
        Task<LicenseInfo> GetLicenseAsync(LicenseOwnerType ownerType, int ownerId);
        Task<int?> GetActiveProjectIdAsync();
        Task<LicenseSyncResult> SyncFromElnerioAsync(IEnumerable<LicenseSyncItemDto> items);
        Task<IReadOnlyList<LicenseCandidateDto>> GetLicenseCandidatesAsync(LicenseOwnerType? ownerType = null, bool? assignedOnly = null,
            int? project_id = null, IEnumerable<int> sourceIds = null);
        Task<LicenseInfo> AssignLicenseAsync(AssignLicenseRequest request);
        Task UnassignLicenseAsync(LicenseOwnerType ownerType, int ownerId);
        Task RemoveLicenseAsync(LicenseOwnerType ownerType, int ownerId);
        Task<bool?> GetProjectMethodLicenseRollupAsync(int projectMethodId);
        Task<IReadOnlyDictionary<int, bool?>> GetProjectMethodLicenseRollupsAsync(IEnumerable<int> projectMethodIds);
        Task RemoveLicensesForProjectMethodBindingsAsync(int projectMethodId);
        Task RefreshSnapshotAsync();
    }

    /// <summary>Every licence row by owner, cached in Redis.</summary>
    public class LicenseSnapshot
    {
        public DateTime LoadedAt { get; set; }
        public Dictionary<string, LicenseSnapshotEntry> ByOwner { get; set; } = new();
        public int? ActiveProjectId { get; set; }

        /// <summary>
        /// The enum member's name, not its number, forms the key: (ProjectMethodBinding, 12) gives
        /// "ProjectMethodBinding:12". Renaming a member therefore changes every key built from it.
        /// </summary>
        public static string OwnerKey(LicenseOwnerType ownerType, int ownerId) => $"{ownerType}:{ownerId}";

        /// <summary>The owner has a licence row that is active.</summary>
        public bool IsLicensed(LicenseOwnerType ownerType, int ownerId) =>
            ByOwner.TryGetValue(OwnerKey(ownerType, ownerId), out var entry) && entry.Status;

        /// <summary>The owner has a licence row on a catalog other than the unlicensed one.</summary>
        public bool HasLicenseRequirement(LicenseOwnerType ownerType, int ownerId) =>
            ByOwner.TryGetValue(OwnerKey(ownerType, ownerId), out var entry) && !LicenseCatalogCodes.IsUnlicensed(entry.CatalogCode);
    }

    public class LicenseSnapshotEntry
    {
        public int LicenseCodeCatalogID { get; set; }
        public string CatalogCode { get; set; }
        public string Description { get; set; }
        public string Icon { get; set; }
        public bool Status { get; set; }
        public DateTime? LastSyncedAt { get; set; }
    }

    public static class ProjectMethodLicenseRollup
    {
        /// <summary>
        /// Null when none of the method's bindings needs a licence; otherwise true only when every
        /// binding that needs one is licensed.
        /// </summary>
        public static bool? FromSnapshot(LicenseSnapshot snapshot, IEnumerable<int> projectMethodBindingIds)
        {
            // Example: for bindings 1, 2 and 3 where only 2 and 3 have a catalog other than
            // Unlicensed, required is [2, 3]. The result is then true only if both of those
            // entries are active. An empty input list leaves required empty and gives null.
            var required = projectMethodBindingIds
                .Where(id => snapshot.HasLicenseRequirement(LicenseOwnerType.ProjectMethodBinding, id))
                .ToList();
            if (required.Count == 0)
                return null;

            return required.All(id => snapshot.IsLicensed(LicenseOwnerType.ProjectMethodBinding, id));
        }
    }

    public static class LicenseCatalogCodes
    {
        public const string Unlicensed = "Unlicensed";

        /// <summary>
        /// string.Equals accepts null, so a null code is simply not Unlicensed and throws nothing.
        /// </summary>
        public static bool IsUnlicensed(string code) => string.Equals(code, Unlicensed, StringComparison.OrdinalIgnoreCase);
    }

    public class LicenseInfo
    {
        public int LicenseID { get; set; }
        public int LicenseCodeCatalogID { get; set; }
        public string CatalogCode { get; set; }
        public string DisplayName { get; set; }
        public bool Status { get; set; }
        public DateTime? LastSyncedAt { get; set; }
        public string LastError { get; set; }
    }

    public class LicenseSyncResult
    {
        public string Result { get; set; }
        public int UpdatedLicenseCount { get; set; }
        public IReadOnlyList<string> NotFoundCodes { get; set; }
        public IReadOnlyList<LicenseModuleChangeDto> ModuleChanges { get; set; }
        public int LicenseSyncAuditID { get; set; }
    }

    /// <summary>One item of the licence feed: a catalog code and whether it is active (&gt; 0).</summary>
    public class LicenseSyncItemDto
    {
        public string LicenceKey { get; set; }
        public int IsActive { get; set; }
    }

    public class LicenseModuleChangeDto
    {
        /// <summary>
        /// The property names are already snake case, so Newtonsoft writes them as they stand
        /// without JsonProperty attributes.
        /// </summary>
        public string licence_key { get; set; }
        public string module_name { get; set; }
        public string owner_type { get; set; }
        public int owner_id { get; set; }
        public int old_value { get; set; }
        public int new_value { get; set; }
    }

    public class LicenseCandidateDto
    {
        public LicenseOwnerType OwnerType { get; set; }
        public int OwnerID { get; set; }
        public string DisplayName { get; set; }
        public string SecondaryName { get; set; }
        public bool IsAssigned { get; set; }
        public int? LicenseCodeCatalogID { get; set; }
        public string CatalogCode { get; set; }
        /// <summary>
        /// These fields are nullable, so a candidate can be listed without any licence data.
        /// </summary>
        public bool? Status { get; set; }
        public int? LicenseID { get; set; }
    }

    public class AssignLicenseRequest
    {
        /// <summary>
        /// JsonProperty gives the request snake-case wire names such as "owner_id". owner_type is
        /// an enum, which Newtonsoft reads from either its number (1 to 5) or its name.
        /// </summary>
        [JsonProperty("license_code_catalog_id")]
        public int LicenseCodeCatalogID { get; set; }
        [JsonProperty("owner_type")]
        public LicenseOwnerType OwnerType { get; set; }
        [JsonProperty("owner_id")]
        public int OwnerID { get; set; }
        /// <summary>
        /// Nullable, so a request may leave status out entirely.
        /// </summary>
        [JsonProperty("status")]
        public bool? Status { get; set; }
    }
}

/*
 * Stores and serves licenses, each of which ties one catalog code to an owner: a project, a
 * project method binding, a source, a settings section or a settings group. Most read paths go
 * through GetSnapshotAsync, which returns an in-memory snapshot of every license joined with its
 * catalog entry. The snapshot is held in the cache service under a single key and rebuilt from the
 * database on a miss. After each method here writes or deletes license rows, it calls
 * RefreshSnapshotAsync so later snapshot reads see the change. The sync method sets the active
 * flag for every license that uses a received catalog code and writes an audit row. The candidate
 * listing pairs each owner with its license, if any, so one can be picked for assignment.
 */
using EntityModel.Internal;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using LorlaNor.Core;
using LorlaNor.Core.Domain.Internal.Enums;
using LorlaNor.Core.Infrastructure;
using LorlaNor.Core.Infrastructure.Licensing;
using LorlaNor.Services;

namespace LorlaNor.Services.Misc;

public class LicenseService : ILicenseService
{
    /// <summary>
    /// GetSnapshotAsync and RefreshSnapshotAsync both use this one key, so a refresh replaces the
    /// exact entry that readers fetch.
    /// </summary>
    private const string SnapshotCacheKey = "license:snapshot";
    /// <summary>
    /// A cached snapshot expires after an hour, and the next read then reloads it from the
    /// database. Changes made through this service do not wait for expiry, because each of them
    /// refreshes the cache explicitly.
    /// </summary>
    private static readonly TimeSpan SnapshotTtl = TimeSpan.FromHours(1);

    private readonly IRepository<License> _licenseRepository;
    private readonly IRepository<LicenseCodeCatalog> _catalogRepository;
    private readonly IRepository<LicenseSyncAudit> _auditRepository;
    private readonly IRepository<Project> _projectRepository;
    private readonly IRepository<ProjectMethod> _projectMethodRepository;
    private readonly IRepository<ProjectMethodBinding> _bindingRepository;
    private readonly IRepository<SystemSettingSection> _sectionRepository;
    private readonly IRepository<SystemSettingGroup> _settingGroupRepository;
    private readonly IRepository<Source> _sourceRepository;
    private readonly IRepository<IntegrationMethod> _integrationMethodRepository;
    private readonly IRedisCacheService _redisCache;

    public LicenseService(
        IRepository<License> licenseRepository,
        IRepository<LicenseCodeCatalog> catalogRepository,
        IRepository<LicenseSyncAudit> auditRepository,
        IRepository<Project> projectRepository,
        IRepository<ProjectMethod> projectMethodRepository,
        IRepository<ProjectMethodBinding> bindingRepository,
        IRepository<SystemSettingSection> sectionRepository,
        IRepository<SystemSettingGroup> settingGroupRepository,
        IRepository<Source> sourceRepository,
        IRepository<IntegrationMethod> integrationMethodRepository,
        IRedisCacheService redisCache)
    {
        _licenseRepository = licenseRepository;
        _catalogRepository = catalogRepository;
        _auditRepository = auditRepository;
        _projectRepository = projectRepository;
        _projectMethodRepository = projectMethodRepository;
        _bindingRepository = bindingRepository;
        _sectionRepository = sectionRepository;
        _settingGroupRepository = settingGroupRepository;
        _sourceRepository = sourceRepository;
        _integrationMethodRepository = integrationMethodRepository;
        _redisCache = redisCache;
    }

    /// <summary>
    /// This is a cache-aside read. A hit with a non-null value is returned as is. On a miss, the
    /// snapshot is built from the database and stored for SnapshotTtl before it is returned.
    /// </summary>
    public async Task<LicenseSnapshot> GetSnapshotAsync()
    {
        if (_redisCache.TryGetValue<LicenseSnapshot>(SnapshotCacheKey, out var cached) && cached is not null)
        {
            return cached;
        }

        var snapshot = await LoadSnapshotFromDbAsync();
        _redisCache.Set(SnapshotCacheKey, snapshot, SnapshotTtl);
        return snapshot;
    }

    /// <summary>
    /// The answer comes from the cached snapshot, not from a fresh query, so it reflects the last
    /// refresh or load.
    /// </summary>
    public async Task<bool> IsLicensedAsync(LicenseOwnerType ownerType, int ownerId)
    {
        var snapshot = await GetSnapshotAsync();
        return snapshot.IsLicensed(ownerType, ownerId);
    }

    public async Task<bool> HasLicenseRequirementAsync(LicenseOwnerType ownerType, int ownerId)
    {
        var snapshot = await GetSnapshotAsync();
        return snapshot.HasLicenseRequirement(ownerType, ownerId);
    }

    /// <summary>
    /// This reads the database directly and bypasses the snapshot, so it sees rows written since
    /// the last refresh. It joins each license to its catalog entry and returns null when the owner
    /// has no license. A license whose catalog row is missing is dropped by the inner join.
    /// </summary>
    public async Task<LicenseInfo?> GetLicenseAsync(LicenseOwnerType ownerType, int ownerId)
    {
        var row = await _licenseRepository.Table
            .AsNoTracking()
            .Join(
                _catalogRepository.Table.AsNoTracking(),
                l => l.LicenseCodeCatalogID,
                c => c.LicenseCodeCatalogID,
                (l, c) => new { l, c })
            .Where(x => (int)x.l.OwnerType == (int)ownerType && x.l.OwnerID == ownerId)
            .Select(x => new LicenseInfo
            {
                LicenseID = x.l.LicenseID,
                LicenseCodeCatalogID = x.c.LicenseCodeCatalogID,
                CatalogCode = x.c.Code,
                DisplayName = x.c.DisplayName,
                Status = x.l.Status,
                LastSyncedAt = x.l.LastSyncedAt,
                LastError = x.l.LastError
            })
            .FirstOrDefaultAsync();

        return row;
    }

    /// <summary>
    /// This returns the owner id of the first active project license found during the snapshot
    /// load, or null when no project license is active.
    /// </summary>
    public async Task<int?> GetActiveProjectIdAsync()
    {
        var snapshot = await GetSnapshotAsync();
        return snapshot.ActiveProjectId;
    }

    /// <summary>
    /// This applies incoming active flags per catalog code. Every license that uses a matching
    /// catalog is switched to the new flag when it differs. The request, the counts and the outcome
    /// are recorded in an audit row, and the snapshot is refreshed.
    /// </summary>
    public async Task<LicenseSyncResult> SyncFromElnerioAsync(IEnumerable<LicenseSyncItemDto> items)
    {
        // A null input becomes an empty list. Items with a blank key are dropped before the
        // payload is serialized, so the audit stores only the filtered items.
        var itemList = items?.Where(x => !string.IsNullOrWhiteSpace(x.LicenceKey)).ToList() ?? new List<LicenseSyncItemDto>();
        var audit = new LicenseSyncAudit
        {
            ReceivedAt = DateTime.UtcNow,
            RequestPayload = JsonConvert.SerializeObject(itemList)
        };

        // When no usable items remain, a Failed audit is written and an empty result is returned.
        // No license is touched and the snapshot is not refreshed.
        if (itemList.Count == 0)
        {
            audit.Result = "Failed";
            audit.ErrorMessage = "licences not found";
            await _auditRepository.Add(audit);
            return new LicenseSyncResult { Result = audit.Result, UpdatedLicenseCount = 0, NotFoundCodes = Array.Empty<string>(), ModuleChanges = Array.Empty<LicenseModuleChangeDto>(), LicenseSyncAuditID = audit.LicenseSyncAuditID };
        }

        var moduleChanges = new List<LicenseModuleChangeDto>();
        var notFoundCodes = new List<string>();
        var skippedNotFound = new List<string>();
        var updated = 0;
        // All licenses changed in one call share this timestamp.
        var syncTime = DateTime.UtcNow;

        foreach (var item in itemList)
        {
            // A key that has no catalog entry is reported back in NotFoundCodes, and processing
            // moves on to the next item.
            var catalog = await _catalogRepository.First(c => c.Code == item.LicenceKey, true);
            if (catalog is null)
            {
                notFoundCodes.Add(item.LicenceKey);
                continue;
            }

            // Catalog codes that count as unlicensed are never toggled by a sync. They are listed
            // only in the audit summary as skipped and do not affect the result status.
            if (LicenseCatalogCodes.IsUnlicensed(catalog.Code))
            {
                skippedNotFound.Add(item.LicenceKey);
                continue;
            }

            // Any positive IsActive counts as active. Zero or a negative value counts as inactive.
            var isActive = item.IsActive > 0;
            var licenses = await _licenseRepository.GetFilter(l => l.LicenseCodeCatalogID == catalog.LicenseCodeCatalogID, true);

            foreach (var license in licenses)
            {
                // Licenses that already hold the target state are left alone. They are not
                // counted, and their LastSyncedAt is not changed.
                if (license.Status == isActive)
                {
                    continue;
                }

                // The previous state is captured before it is overwritten, so the change record
                // can report it as 0 or 1.
                var oldValue = license.Status ? 1 : 0;
                license.Status = isActive;
                license.LastSyncedAt = syncTime;
                await _licenseRepository.Update(license);
                updated++;

                // Change records are produced only for binding owners. The module name comes from
                // the integration method behind the binding and is null when no joined row is
                // found.
                if (license.OwnerType == LicenseOwnerType.ProjectMethodBinding)
                {
                    var binding = await _bindingRepository.Table
                        .AsNoTracking()
                        .Join(
                            _integrationMethodRepository.Table.AsNoTracking(),
                            b => b.IntegrationMethodID,
                            m => m.IntegrationMethodID,
                            (b, m) => new { b, m })
                        .Where(x => x.b.ProjectMethodBindingID == license.OwnerID)
                        .Select(x => x.m.MethodName)
                        .FirstOrDefaultAsync();

                    moduleChanges.Add(new LicenseModuleChangeDto
                    {
                        licence_key = item.LicenceKey,
                        module_name = binding,
                        owner_type = license.OwnerType.ToString(),
                        owner_id = license.OwnerID,
                        old_value = oldValue,
                        new_value = isActive ? 1 : 0
                    });
                }
            }
        }

        audit.UpdatedLicenseCount = updated;
        audit.NotFoundCodes = notFoundCodes.Count > 0 ? JsonConvert.SerializeObject(notFoundCodes) : null;
        // Result is Partial whenever any code was not found, whatever the update count, and
        // Success otherwise. For example, 2 unknown keys with 3 updates gives Partial, while 0
        // unknown keys with 0 updates gives Success.
        audit.Result = notFoundCodes.Count > 0 && updated == 0 ? "Partial" : "Success";
        if (notFoundCodes.Count > 0 && updated > 0)
        {
            audit.Result = "Partial";
        }
        // The summary also carries the skipped unlicensed keys, which are absent from the returned
        // result.
        audit.ResponseSummary = JsonConvert.SerializeObject(new { updated, notFoundCodes, skippedNotFound, moduleChanges });

        await _auditRepository.Add(audit);
        // The snapshot is refreshed even when nothing changed, once the audit row has been added.
        await RefreshSnapshotAsync();

        return new LicenseSyncResult
        {
            Result = audit.Result,
            UpdatedLicenseCount = updated,
            NotFoundCodes = notFoundCodes,
            ModuleChanges = moduleChanges,
            LicenseSyncAuditID = audit.LicenseSyncAuditID
        };
    }

    /// <summary>
    /// This lists possible license owners of one kind, or of all five kinds when ownerType is null.
    /// Each owner carries its current license, if any, and the list is sorted by owner type, then
    /// by display name.
    /// </summary>
    public async Task<IReadOnlyList<LicenseCandidateDto>> GetLicenseCandidatesAsync(
        LicenseOwnerType? ownerType = null,
        bool? assignedOnly = null,
        int? project_id = null,
        IEnumerable<int>? sourceIds = null)
    {
        // This loads every license row with its catalog code once. The per-kind builders then look
        // up assignments in memory instead of querying per owner.
        var licenseRows = await _licenseRepository.Table
            .AsNoTracking()
            .Join(
                _catalogRepository.Table.AsNoTracking(),
                l => l.LicenseCodeCatalogID,
                c => c.LicenseCodeCatalogID,
                (l, c) => new LicenseAssignmentRow
                {
                    LicenseID = l.LicenseID,
                    OwnerType = l.OwnerType,
                    OwnerID = l.OwnerID,
                    Status = l.Status,
                    LicenseCodeCatalogID = c.LicenseCodeCatalogID,
                    Code = c.Code
                })
            .ToListAsync();

        // The lookup is keyed by (owner type, owner id). ToDictionary throws if two license rows
        // share a key. AssignLicenseAsync keeps one row per owner by updating the existing row
        // instead of adding a second.
        var licenseLookup = licenseRows.ToDictionary(x => (x.OwnerType, x.OwnerID));
        var candidates = new List<LicenseCandidateDto>();

        if (!ownerType.HasValue || ownerType.Value == LicenseOwnerType.Project)
        {
            candidates.AddRange(await BuildProjectCandidatesAsync(licenseLookup));
        }

        if (!ownerType.HasValue || ownerType.Value == LicenseOwnerType.ProjectMethodBinding)
        {
            // project_id narrows only the binding candidates. sourceIds narrows bindings, sections
            // and setting groups, but not projects or sources.
            candidates.AddRange(await BuildBindingCandidatesAsync(licenseLookup, project_id, sourceIds));
        }

        if (!ownerType.HasValue || ownerType.Value == LicenseOwnerType.SystemSettingSection)
        {
            candidates.AddRange(await BuildSectionCandidatesAsync(licenseLookup, sourceIds));
        }

        if (!ownerType.HasValue || ownerType.Value == LicenseOwnerType.SystemSettingGroup)
        {
            candidates.AddRange(await BuildSettingGroupCandidatesAsync(licenseLookup, sourceIds));
        }

        if (!ownerType.HasValue || ownerType.Value == LicenseOwnerType.Source)
        {
            candidates.AddRange(await BuildSourceCandidatesAsync(licenseLookup));
        }

        // A null assignedOnly keeps every candidate. True keeps only owners that have a license
        // row, and false keeps only owners without one, whatever the license status.
        if (assignedOnly == true)
        {
            candidates = candidates.Where(c => c.IsAssigned).ToList();
        }
        else if (assignedOnly == false)
        {
            candidates = candidates.Where(c => !c.IsAssigned).ToList();
        }

        return candidates
            .OrderBy(c => c.OwnerType)
            .ThenBy(c => c.DisplayName)
            .ToList();
    }

    /// <summary>
    /// This creates or updates the single license of an owner. It checks the catalog id, the
    /// catalog row and the owner first, then enforces the unlicensed-code and single-active-project
    /// rules, saves, refreshes the snapshot and returns the stored row.
    /// </summary>
    public async Task<LicenseInfo> AssignLicenseAsync(AssignLicenseRequest request)
    {
        // A zero or negative id fails before any query runs.
        if (request.LicenseCodeCatalogID <= 0)
        {
            throw new InvalidOperationException("license_code_catalog_id is required");
        }

        var catalog = await _catalogRepository.GetById(request.LicenseCodeCatalogID)
            ?? throw new InvalidOperationException($"License catalog not found: {request.LicenseCodeCatalogID}");

        // This throws for an owner type the switch does not handle, as well as for an id that does
        // not exist.
        await EnsureOwnerExistsAsync(request.OwnerType, request.OwnerID);

        var existing = await _licenseRepository.First(l =>
            (int)l.OwnerType == (int)request.OwnerType && l.OwnerID == request.OwnerID, true);

        // A missing Status means inactive for normal catalog codes.
        var status = request.Status ?? false;
        // An unlicensed catalog is always stored as active. For example, Status null becomes true,
        // and an explicit false is rejected, because removal goes through unassign instead.
        if (LicenseCatalogCodes.IsUnlicensed(catalog.Code))
        {
            if (request.Status == false)
            {
                throw new InvalidOperationException("'Unlicensed' kataloğu yalnızca status=true ile atanabilir; lisansı kaldırmak için unassign kullanın.");
            }

            status = true;
        }

        // Only activations are checked. The owner being assigned is excluded from the search, so
        // re-activating the already active project passes, while activating a second project
        // throws.
        if (request.OwnerType == LicenseOwnerType.Project && status)
        {
            // Aynı anda yalnızca bir proje aktif olabilir
            var hasOtherActiveProject = await _licenseRepository.Any(l =>
                (int)l.OwnerType == (int)LicenseOwnerType.Project &&
                l.OwnerID != request.OwnerID &&
                l.Status);

            if (hasOtherActiveProject)
            {
                throw new InvalidOperationException("Aynı anda yalnızca bir proje aktif olabilir.");
            }
        }

        // Owner type and owner id identify the row, so an existing license has its catalog and
        // status replaced rather than a duplicate being added.
        if (existing is null)
        {
            existing = new License
            {
                LicenseCodeCatalogID = catalog.LicenseCodeCatalogID,
                OwnerType = request.OwnerType,
                OwnerID = request.OwnerID,
                Status = status
            };
            await _licenseRepository.Add(existing);
        }
        else
        {
            existing.LicenseCodeCatalogID = catalog.LicenseCodeCatalogID;
            existing.Status = status;
            await _licenseRepository.Update(existing);
        }

        await RefreshSnapshotAsync();

        // The read happens right after the row was saved, so a result is expected here. It comes
        // straight from the database, not from the snapshot.
        return (await GetLicenseAsync(request.OwnerType, request.OwnerID))!;
    }

    public async Task UnassignLicenseAsync(LicenseOwnerType ownerType, int ownerId)
    {
        await RemoveLicenseAsync(ownerType, ownerId);
    }

    /// <summary>
    /// Deleting a license that does not exist does nothing and skips the cache refresh. The
    /// snapshot is rebuilt only when a row was actually deleted.
    /// </summary>
    public async Task RemoveLicenseAsync(LicenseOwnerType ownerType, int ownerId)
    {
        var existing = await _licenseRepository.First(l =>
            (int)l.OwnerType == (int)ownerType && l.OwnerID == ownerId, true);

        if (existing is null)
        {
            return;
        }

        await _licenseRepository.Delete(existing);
        await RefreshSnapshotAsync();
    }

    /// <summary>
    /// This collects the binding ids under one project method and passes them to the rollup
    /// together with the current snapshot. A method without bindings passes an empty list.
    /// </summary>
    public async Task<bool?> GetProjectMethodLicenseRollupAsync(int projectMethodId)
    {
        var bindingIds = await _bindingRepository.Table
            .AsNoTracking()
            .Where(b => b.ProjectMethodID == projectMethodId)
            .Select(b => b.ProjectMethodBindingID)
            .ToListAsync();

        var snapshot = await GetSnapshotAsync();
        return ProjectMethodLicenseRollup.FromSnapshot(snapshot, bindingIds);
    }

    public async Task<IReadOnlyDictionary<int, bool?>> GetProjectMethodLicenseRollupsAsync(IEnumerable<int> projectMethodIds)
    {
        // Duplicate ids are handled once. A null or empty input returns an empty dictionary
        // without touching the database or the cache.
        var ids = projectMethodIds?.Distinct().ToList() ?? new List<int>();
        if (ids.Count == 0)
        {
            return new Dictionary<int, bool?>();
        }

        // One query fetches the bindings of all requested methods, and they are grouped per method
        // in memory below. This avoids one query per method.
        var bindings = await _bindingRepository.Table
            .AsNoTracking()
            .Where(b => ids.Contains(b.ProjectMethodID))
            .Select(b => new { b.ProjectMethodID, b.ProjectMethodBindingID })
            .ToListAsync();

        var snapshot = await GetSnapshotAsync();
        var result = new Dictionary<int, bool?>(ids.Count);

        // Every requested id gets an entry, including methods that have no bindings; those are
        // rolled up from an empty sequence.
        foreach (var methodId in ids)
        {
            var bindingIds = bindings
                .Where(b => b.ProjectMethodID == methodId)
                .Select(b => b.ProjectMethodBindingID);

            result[methodId] = ProjectMethodLicenseRollup.FromSnapshot(snapshot, bindingIds);
        }

        return result;
    }

    /// <summary>
    /// This deletes the licenses attached to the bindings of one project method. It leaves the
    /// bindings and any licenses of other owner types untouched.
    /// </summary>
    public async Task RemoveLicensesForProjectMethodBindingsAsync(int projectMethodId)
    {
        var bindingIds = await _bindingRepository.Table
            .AsNoTracking()
            .Where(b => b.ProjectMethodID == projectMethodId)
            .Select(b => b.ProjectMethodBindingID)
            .ToListAsync();

        // A method without bindings returns early, so the license query is skipped.
        if (bindingIds.Count == 0)
        {
            return;
        }

        var licenses = await _licenseRepository.GetFilter(l =>
            (int)l.OwnerType == (int)LicenseOwnerType.ProjectMethodBinding &&
            bindingIds.Contains(l.OwnerID), true);

        foreach (var license in licenses)
        {
            await _licenseRepository.Delete(license);
        }

        // The snapshot is rebuilt only if at least one license was deleted.
        if (licenses.Count > 0)
        {
            await RefreshSnapshotAsync();
        }
    }

    /// <summary>
    /// This unconditionally rebuilds the snapshot from the database and overwrites the cached
    /// entry, resetting its one-hour expiry.
    /// </summary>
    public async Task RefreshSnapshotAsync()
    {
        var snapshot = await LoadSnapshotFromDbAsync();
        _redisCache.Set(SnapshotCacheKey, snapshot, SnapshotTtl);
    }

    private async Task<LicenseSnapshot> LoadSnapshotFromDbAsync()
    {
        // The inner join leaves out licenses whose catalog row is missing, so those never appear
        // in the snapshot.
        var rows = await _licenseRepository.Table
            .AsNoTracking()
            .Join(
                _catalogRepository.Table.AsNoTracking(),
                l => l.LicenseCodeCatalogID,
                c => c.LicenseCodeCatalogID,
                (l, c) => new
                {
                    l.OwnerType,
                    l.OwnerID,
                    l.Status,
                    l.LastSyncedAt,
                    c.LicenseCodeCatalogID,
                    c.Code,
                    c.Description,
                    c.Icon
                })
            .ToListAsync();

        var snapshot = new LicenseSnapshot
        {
            LoadedAt = DateTime.UtcNow,
            ByOwner = rows.ToDictionary(
                r => LicenseSnapshot.OwnerKey(r.OwnerType, r.OwnerID),
                r => new LicenseSnapshotEntry
                {
                    LicenseCodeCatalogID = r.LicenseCodeCatalogID,
                    CatalogCode = r.Code,
                    Description = r.Description,
                    Icon = r.Icon,
                    Status = r.Status,
                    LastSyncedAt = r.LastSyncedAt
                })
        };

        // The cast to int? makes FirstOrDefault return null, not 0, when no project license is
        // active. With several active project rows, whichever the query returned first wins.
        snapshot.ActiveProjectId = rows
            .Where(r => r.OwnerType == LicenseOwnerType.Project && r.Status)
            .Select(r => (int?)r.OwnerID)
            .FirstOrDefault();

        return snapshot;
    }

    private async Task EnsureOwnerExistsAsync(LicenseOwnerType ownerType, int ownerId)
    {
        // Each owner type is checked against its own table. Any other enum value yields false and
        // therefore the exception below.
        var exists = ownerType switch
        {
            LicenseOwnerType.Project => await _projectRepository.Any(p => p.ProjectID == ownerId),
            LicenseOwnerType.ProjectMethodBinding => await _bindingRepository.Any(p => p.ProjectMethodBindingID == ownerId),
            LicenseOwnerType.Source => await _sourceRepository.Any(p => p.SourceID == ownerId),
            LicenseOwnerType.SystemSettingSection => await _sectionRepository.Any(p => p.SystemSettingSectionID == ownerId),
            LicenseOwnerType.SystemSettingGroup => await _settingGroupRepository.Any(p => p.SystemSettingGroupID == ownerId),
            _ => false
        };

        if (!exists)
        {
            throw new InvalidOperationException($"Owner not found: {ownerType} {ownerId}");
        }
    }

    /// <summary>
    /// Every project becomes a candidate without filtering, and none gets a secondary name.
    /// </summary>
    private async Task<List<LicenseCandidateDto>> BuildProjectCandidatesAsync(
        Dictionary<(LicenseOwnerType, int), LicenseAssignmentRow> licenseLookup)
    {
        var projects = await _projectRepository.Table.AsNoTracking().ToListAsync();

        return projects.Select(p => MapCandidate(
            LicenseOwnerType.Project,
            p.ProjectID,
            p.ProjectName,
            null,
            licenseLookup)).ToList();
    }

    private async Task<List<LicenseCandidateDto>> BuildBindingCandidatesAsync(
        Dictionary<(LicenseOwnerType, int), LicenseAssignmentRow> licenseLookup,
        int? projectId = null,
        IEnumerable<int>? sourceIds = null)
    {
        // The inner joins drop bindings whose project method or integration method row is missing,
        // so such bindings are never offered as candidates.
        var query = _bindingRepository.Table
            .AsNoTracking()
            .Join(
                _projectMethodRepository.Table.AsNoTracking(),
                b => b.ProjectMethodID,
                pm => pm.ProjectMethodID,
                (b, pm) => new { b, pm })
            .Join(
                _integrationMethodRepository.Table.AsNoTracking(),
                x => x.b.IntegrationMethodID,
                m => m.IntegrationMethodID,
                (x, m) => new { x.b, x.pm, m });

        // A null, zero or negative project id disables this filter rather than matching nothing.
        if (projectId.HasValue && projectId.Value > 0)
        {
            query = query.Where(x => x.pm.ProjectID == projectId.Value);
        }

        // Non-positive ids are removed first. If none remain, for example with input {0, -1}, no
        // source filter is applied at all.
        var sourceIdList = sourceIds?.Where(id => id > 0).Distinct().ToList();
        if (sourceIdList is { Count: > 0 })
        {
            query = query.Where(x => sourceIdList.Contains(x.m.SourceID));
        }

        var bindings = await query
            .Select(x => new
            {
                x.b.ProjectMethodBindingID,
                x.m.MethodName,
                x.m.TypeName,
                x.m.Role,
                x.m.SourceType,
                x.pm.ProjectMethodID,
                x.pm.ProjectID,
                ProjectMethodName = x.pm.Name
            })
            .ToListAsync();

        // The display name combines id, method name and source type, for example "Binding #12 -
        // MethodName - SourceType". The role and project method name go into the secondary name.
        return bindings.Select(b => MapCandidate(
            LicenseOwnerType.ProjectMethodBinding,
            b.ProjectMethodBindingID,
            $"Binding #{b.ProjectMethodBindingID} - {b.MethodName} - {b.SourceType}",
            $"Role: {b.Role}, ProjectMethod: {b.ProjectMethodName}",
            licenseLookup)).ToList();
    }

    /// <summary>
    /// Sections are inner-joined to their source, so a section without a matching source row is not
    /// listed.
    /// </summary>
    private async Task<List<LicenseCandidateDto>> BuildSectionCandidatesAsync(
        Dictionary<(LicenseOwnerType, int), LicenseAssignmentRow> licenseLookup,
        IEnumerable<int>? sourceIds = null)
    {
        var sourceIdList = sourceIds?.Where(id => id > 0).Distinct().ToList();

        var query = _sectionRepository.Table
            .AsNoTracking()
            .Join(
                _sourceRepository.Table.AsNoTracking(),
                s => s.SourceID,
                src => src.SourceID,
                (s, src) => new
                {
                    s.SystemSettingSectionID,
                    s.Title,
                    s.SectionKey,
                    src.SourceID,
                    src.SourceType
                });

        if (sourceIdList is { Count: > 0 })
        {
            query = query.Where(x => sourceIdList.Contains(x.SourceID));
        }

        var sections = await query.ToListAsync();

        return sections.Select(s => MapCandidate(
            LicenseOwnerType.SystemSettingSection,
            s.SystemSettingSectionID,
            $"{s.Title} - {s.SourceType}",
            $"Section Key: {s.SectionKey}",
            licenseLookup)).ToList();
    }

    /// <summary>
    /// Setting groups are inner-joined to their source like sections, and source ids are filtered
    /// the same way.
    /// </summary>
    private async Task<List<LicenseCandidateDto>> BuildSettingGroupCandidatesAsync(
        Dictionary<(LicenseOwnerType, int), LicenseAssignmentRow> licenseLookup,
        IEnumerable<int>? sourceIds = null)
    {
        var sourceIdList = sourceIds?.Where(id => id > 0).Distinct().ToList();

        var query = _settingGroupRepository.Table
            .AsNoTracking()
            .Join(
                _sourceRepository.Table.AsNoTracking(),
                g => g.SourceID,
                src => src.SourceID,
                (g, src) => new
                {
                    g.SystemSettingGroupID,
                    g.Title,
                    g.UniqueID,
                    g.GroupKey,
                    src.SourceID,
                    src.SourceType
                });

        if (sourceIdList is { Count: > 0 })
        {
            query = query.Where(x => sourceIdList.Contains(x.SourceID));
        }

        var settingGroups = await query.ToListAsync();

        return settingGroups.Select(g => MapCandidate(
            LicenseOwnerType.SystemSettingGroup,
            g.SystemSettingGroupID,
            $"{g.Title} - {g.SourceType}",
            $"Unique ID: {g.UniqueID} - Group Keys: [{g.GroupKey}]",
            licenseLookup)).ToList();
    }

    /// <summary>
    /// Every source becomes a candidate, with its source type as the secondary name. The sourceIds
    /// filter does not apply here.
    /// </summary>
    private async Task<List<LicenseCandidateDto>> BuildSourceCandidatesAsync(
        Dictionary<(LicenseOwnerType, int), LicenseAssignmentRow> licenseLookup)
    {
        var sources = await _sourceRepository.Table.AsNoTracking().ToListAsync();

        return sources.Select(s => MapCandidate(
            LicenseOwnerType.Source,
            s.SourceID,
            s.SourceName,
            s.SourceType,
            licenseLookup)).ToList();
    }

    /// <summary>
    /// The license fields are filled only when the lookup has an entry for this owner. Otherwise
    /// they stay null and IsAssigned is false, which is what the assignedOnly filter reads.
    /// </summary>
    private static LicenseCandidateDto MapCandidate(
        LicenseOwnerType ownerType,
        int ownerId,
        string displayName,
        string? secondaryName,
        Dictionary<(LicenseOwnerType, int), LicenseAssignmentRow> licenseLookup)
    {
        var hasLicense = licenseLookup.TryGetValue((ownerType, ownerId), out var assignment);

        return new LicenseCandidateDto
        {
            OwnerType = ownerType,
            OwnerID = ownerId,
            DisplayName = displayName,
            SecondaryName = secondaryName,
            IsAssigned = hasLicense,
            LicenseCodeCatalogID = hasLicense ? assignment!.LicenseCodeCatalogID : null,
            CatalogCode = hasLicense ? assignment!.Code : null,
            Status = hasLicense ? assignment!.Status : null,
            LicenseID = hasLicense ? assignment!.LicenseID : null
        };
    }

    /// <summary>
    /// This is a named row type instead of an anonymous one, because the same row shape is passed
    /// as a dictionary value into several methods' parameters.
    /// </summary>
    private sealed class LicenseAssignmentRow
    {
        public int LicenseID { get; init; }
        public LicenseOwnerType OwnerType { get; init; }
        public int OwnerID { get; init; }
        public bool Status { get; init; }
        public int LicenseCodeCatalogID { get; init; }
        public string Code { get; init; } = null!;
    }
}

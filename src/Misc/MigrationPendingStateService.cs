/*
 * Reads one page of pending state rows for a client: rows whose LastMigrationVersion is above the
 * client's last applied version and at or below a ceiling taken from committed migration
 * operations. The ceiling is computed first. The rows are then filtered by it, ordered by
 * TableName and KeyValue, and cut with a keyset cursor that the result hands back for the next
 * call. Paging state lives only in the arguments, the returned cursor and the returned ceiling.
 */
using Microsoft.EntityFrameworkCore;
using EntityModel.Internal;
using LorlaNor.Core.Infrastructure.Migrations;
using LorlaNor.Data;

namespace LorlaNor.Services.Misc;

/// <summary>
/// Canlı sistemin <see cref="MigrationCurrentState"/> tablosundan cursor-tabanlı sayfalı okuma.
/// </summary>
public sealed class MigrationPendingStateService : IMigrationPendingStateService
{
    private readonly InternalContextBase _db;

    public MigrationPendingStateService(InternalContextBase db) => _db = db;

    public async Task<PendingStatePageResult> GetPendingStateAsync(
        int[] appVersionParts,
        long lastAppliedMigrationVersion,
        long? maxAllowedMigrationVersion,
        string? afterTableName,
        string? afterKeyValue,
        int pageSize,
        CancellationToken ct = default)
    {
        // Keeps page size in 1..2000, so 0 becomes 1 and 5000 becomes 2000.
        int limit = Math.Clamp(pageSize, 1, 2000);

        // Materialization anındaki Committed max — sonradan kapanan client bu değeri alırsa
        // o ana kadar üretilen satırları da kapsar; lost-update boşluğu kapanır.
        long freshMax = await _db.Database.SqlQueryRaw<long?>(
                @"SELECT MAX(""MigrationVersion"") AS ""Value""
                  FROM ""MigrationOperations""
                  WHERE ""Status"" = 'Committed' AND ""AppVersionParts"" <= {0}",
                appVersionParts)
            .FirstOrDefaultAsync(ct) ?? lastAppliedMigrationVersion;

        // When no Committed row matches, freshMax falls back to lastAppliedMigrationVersion, which
        // makes the range (last, last] empty, so the page has no items. A ceiling given by the
        // caller can only lower the bound, never raise it above freshMax.
        long maxAllowed = maxAllowedMigrationVersion.HasValue
            ? Math.Min(maxAllowedMigrationVersion.Value, freshMax)
            : freshMax;

        var query = _db.MigrationCurrentStates
            .AsNoTracking()
            .Where(s => s.LastMigrationVersion > lastAppliedMigrationVersion
                     && s.LastMigrationVersion <= maxAllowed);

        // Keyset cursor: resumes strictly after (afterTableName, afterKeyValue) in the same order
        // used below, and is ignored unless both parts are given.
        if (afterTableName is not null && afterKeyValue is not null)
            query = query.Where(s =>
                s.TableName.CompareTo(afterTableName) > 0 ||
                (s.TableName == afterTableName &&
                 s.KeyValue.CompareTo(afterKeyValue) > 0));

        // One extra row is fetched only to learn whether another page exists.
        var rows = await query
            .OrderBy(s => s.TableName)
            .ThenBy(s => s.KeyValue)
            .Take(limit + 1)
            .ToListAsync(ct);

        bool hasMore = rows.Count > limit;
        if (hasMore) rows = rows.Take(limit).ToList();

        return new PendingStatePageResult
        {
            Items = rows.Select(r => new PendingStateItem
            {
                TableName = r.TableName,
                KeyColumn = r.KeyColumn,
                KeyValue = r.KeyValue,
                OperationType = r.OperationType,
                CurrentValues = r.CurrentValues,
                LastMigrationVersion = r.LastMigrationVersion,
                CreatedAtCaptureId = r.CreatedAtCaptureId,
            }).ToList(),
            HasMore = hasMore,
            MaxAllowedMigrationVersion = maxAllowed,
            AfterTableName = rows.Count > 0 ? rows[^1].TableName : null,
            AfterKeyValue = rows.Count > 0 ? rows[^1].KeyValue : null,
        };
    }
}

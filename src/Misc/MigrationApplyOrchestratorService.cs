/*
 * Fetches pending row changes from a server over HTTP, replays them against the local PostgreSQL
 * database in one transaction, then reports back which rows were applied. RunAsync drives the
 * whole path: it posts a request, splits the returned items into inserts, updates and deletes, and
 * sends each item through TryApplyAsync, which builds SQL with the injected builder and runs it on
 * the context's own connection and transaction. Before an insert or update, PreparePayloadAsync
 * turns each column ending in GlobalID into its matching ID column by looking up the local key.
 * GetFkTargetAsync finds the referenced table from catalog metadata and caches the answer for the
 * run. After the commit, matching post-apply hooks run and the applied list goes to the
 * apply-state service.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;
using LorlaNor.Core.Infrastructure.Migrations;
using LorlaNor.Data;
using Npgsql;
using LorlaNor.Abstract.Shared.Config.Options;
using LorlaNor.Constant.Utility;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LorlaNor.Services.Misc;

/// <summary>
/// Client tarafı DB göçü orkestratörü.
///
/// Server'daki PendingStates endpoint'ine POST gönderir, dönen PendingStatePayload'u
/// alır, sırasına göre ("apply order") client DB'ye INSERT/UPDATE/DELETE uygular, sonra
/// state/apply'a geri bildirir.
/// </summary>
public sealed class MigrationApplyOrchestratorService : IMigrationApplyOrchestratorService
{
    /// <summary>
    /// The context's connection and transaction are reused by every raw Npgsql command here, so EF
    /// work and raw SQL commit or roll back together.
    /// </summary>
    private readonly InternalContextBase _db;
    private readonly IMigrationApplyStateService _applyStateService;
    private readonly IMigrationApplySqlBuilder _sqlBuilder;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IReadOnlyList<IMigrationPostApplyHook> _postApplyHooks;
    private readonly ILogger<MigrationApplyOrchestratorService> _logger;

    public MigrationApplyOrchestratorService(
        InternalContextBase db,
        IMigrationApplyStateService applyStateService,
        IMigrationApplySqlBuilder sqlBuilder,
        IHttpClientFactory httpClientFactory,
        IEnumerable<IMigrationPostApplyHook> postApplyHooks,
        ILogger<MigrationApplyOrchestratorService> logger)
    {
        _db = db;
        _applyStateService = applyStateService;
        _sqlBuilder = sqlBuilder;
        _httpClientFactory = httpClientFactory;
        // The hooks are copied into a list once, so the empty check and the per-run grouping do
        // not enumerate the injected sequence again.
        _postApplyHooks = postApplyHooks.ToList();
        _logger = logger;
    }

    /// <summary>
    /// Runs one fetch-apply-report cycle. An HTTP or SQL failure throws before the callback, so the
    /// server is told about applied rows only after a successful commit.
    /// </summary>
    public async Task RunAsync(CancellationToken ct = default)
    {
        using CancellationTokenSource timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // A ten-minute ceiling covers the fetch and the whole apply transaction, while
        // cancellation from the caller still passes through the linked source.
        timeoutCts.CancelAfter(TimeSpan.FromMinutes(10));
        CancellationToken combinedCt = timeoutCts.Token;

        // ---------------------------------------------------------------
        // 1. Server'dan pending state al
        // ---------------------------------------------------------------
        var request = new PendingStateRequestPayload
        {
            ClientCode = TInfo.ProjCode,
            DbContextName = typeof(ApiContextBase).FullName ?? "ApiContextBase",
            InitialLastCaptureId = long.TryParse(TInfo.InitialLastCaptureId, out long initialLastCaptureId) ? initialLastCaptureId : 0,
            MaxRows = 500
        };

        HttpClient httpClient = _httpClientFactory.CreateClient("BaseMigrationClient");
        string endpoint = LansatecConstant.GetEndPoint(LansatecConstant.Database.PendingState.State, "");

        // Null properties are left out of the JSON, but default values such as an
        // InitialLastCaptureId of 0 are still sent.
        string json = JsonConvert.SerializeObject(request, new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            DefaultValueHandling = DefaultValueHandling.Include,
            Formatting = Formatting.None
        });

        using HttpRequestMessage httpRequest = new HttpRequestMessage(HttpMethod.Post, endpoint);
        httpRequest.Content = new StringContent(json, Encoding.UTF8, System.Net.Mime.MediaTypeNames.Application.Json);

        using HttpResponseMessage httpResponse = await httpClient.SendAsync(httpRequest, combinedCt);
        // Any non-success status throws here, before the database is touched or any callback is
        // made.
        httpResponse.EnsureSuccessStatusCode();

        string body = await httpResponse.Content.ReadAsStringAsync(combinedCt);
        // A body of the JSON literal null deserializes to null and is turned into an exception
        // instead of failing later.
        PendingStateResponsePayload payload = JsonConvert.DeserializeObject<PendingStateResponsePayload>(body)
                         ?? throw new InvalidOperationException("PendingStates payload'u null geldi.");

        // With zero rows the method returns early: nothing is applied, no hook runs and no apply
        // callback is sent.
        if (payload.TotalRows == 0)
        {
            return;
        }

        _logger.LogInformation(
            "PendingStates alındı: {Total} satır, lastCapture={Last}, serverHead={Head}",
            payload.TotalRows, payload.LastCaptureId, payload.ServerHeadCaptureId);

        // ---------------------------------------------------------------
        // 2. Apply order'a göre sırala.
        //    INSERT → CreatedAtCaptureId ASC  (parent önce)
        //    UPDATE → herhangi bir sıra (idempotent upsert)
        //    DELETE → CreatedAtCaptureId DESC (child önce)
        // ---------------------------------------------------------------
        List<PendingStateResponseItem> inserts = payload.Items
            .Where(i => i.OperationType.Equals("INSERT", StringComparison.OrdinalIgnoreCase))
            .OrderBy(i => i.CreatedAtCaptureId ?? long.MaxValue)
            .ToList();

        // Updates keep the server's order. The inserts above put items with no CreatedAtCaptureId
        // last by treating them as long.MaxValue, so capture ids 7, null, 3 are applied as 3, 7,
        // null. Items whose OperationType matches none of the three words land in no list and are
        // never applied.
        List<PendingStateResponseItem> updates = payload.Items
            .Where(i => i.OperationType.Equals("UPDATE", StringComparison.OrdinalIgnoreCase))
            .ToList();

        // Descending order with long.MinValue for a missing id also puts null last: ids 5, null, 9
        // are deleted as 9, 5, null, so children go before parents.
        List<PendingStateResponseItem> deletes = payload.Items
            .Where(i => i.OperationType.Equals("DELETE", StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(i => i.CreatedAtCaptureId ?? long.MinValue)
            .ToList();

        // ---------------------------------------------------------------
        // 3. Hedef tablo şemasını hazırla
        // ---------------------------------------------------------------
        TableSchemaCache schemaCache = new TableSchemaCache();
        // Keyed by source table and FK column. A null value records that no foreign key was found,
        // so that lookup is not queried again. The cache lives for this run only.
        Dictionary<(string TableName, string FkColumnName), (string TargetTable, string TargetColumn)?> fkTargetCache = new();

        // ---------------------------------------------------------------
        // 4. Tek transaction içinde tüm satırları uygula
        // ---------------------------------------------------------------
        var appliedItems = new List<PendingStateResponseItem>();
        NpgsqlConnection? connection = null;
        NpgsqlTransaction? npgsqlTransaction = null;

        try
        {
            // Disposing the transaction rolls it back when a phase throws before the commit.
            await using IDbContextTransaction dbTransaction = await _db.Database.BeginTransactionAsync(combinedCt);

            // The cast expects the Npgsql provider. The state check opens the connection only if
            // it is still closed, because the raw commands below need an open connection.
            connection = (NpgsqlConnection)_db.Database.GetDbConnection();
            if (connection.State != ConnectionState.Open)
                await connection.OpenAsync(combinedCt);

            // The underlying NpgsqlTransaction is pulled out so that raw commands enlist in the EF
            // transaction and are rolled back with it.
            npgsqlTransaction = _db.Database.CurrentTransaction!.GetDbTransaction() as NpgsqlTransaction;

            // Phase 1: INSERTs (parent-first)
            foreach (var item in inserts)
            {
                // A false result means the row was skipped because its table, values, FK target or
                // command was missing. The run goes on without it, but an exception from the SQL
                // aborts the whole transaction.
                if (await TryApplyAsync(item, schemaCache, fkTargetCache, connection, npgsqlTransaction, combinedCt))
                    appliedItems.Add(item);
            }

            // Phase 2: UPDATEs
            foreach (var item in updates)
            {
                if (await TryApplyAsync(item, schemaCache, fkTargetCache, connection, npgsqlTransaction, combinedCt))
                    appliedItems.Add(item);
            }

            // Phase 3: DELETEs (child-first)
            foreach (var item in deletes)
            {
                if (await TryApplyAsync(item, schemaCache, fkTargetCache, connection, npgsqlTransaction, combinedCt))
                    appliedItems.Add(item);
            }

            // The commit happens only after all three phases. Any exception before this point
            // discards the whole batch.
            await dbTransaction.CommitAsync(combinedCt);
        }
        catch (Exception ex)
        {
            // The exception is rethrown after logging, so hooks and the apply callback never run
            // for a failed transaction.
            _logger.LogError(ex, "Migration apply transaction başarısız oldu. Hiçbir doküman onaylanmayacak.");
            throw;
        }

        // The applied count can be lower than TotalRows when rows were skipped. For example, 500
        // fetched with 3 skipped logs 497/500.
        _logger.LogInformation(
            "Migration apply tamamlandı: {Applied}/{Total} satır uygulandı.",
            appliedItems.Count, payload.TotalRows);

        // ---------------------------------------------------------------
        // 5. Transaction sonrası best-effort hook'lar.
        // ---------------------------------------------------------------
        await RunPostApplyHooksAsync(appliedItems, combinedCt);

        // ---------------------------------------------------------------
        // 6. StateApply callback — hangi satırlar uygulandı bildir.
        // ---------------------------------------------------------------
        var stateApplyPayload = new StateApplyPayload
        {
            ClientCode = TInfo.ProjCode,
            DbContextName = typeof(ApiContextBase).FullName ?? "ApiContextBase",
            ServerHeadCaptureId = payload.ServerHeadCaptureId,
            AppliedItems = appliedItems
                .Select(a => new StateApplyItem
                {
                    CaptureStateId = a.CaptureStateId,
                    OperationType = a.OperationType,
                    TableName = a.TableName,
                    KeyColumn = a.KeyColumn,
                    KeyValue = a.KeyValue
                })
                .ToList()
        };

        using CancellationTokenSource applyTimeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // A new ten-minute budget is started, so time spent applying rows does not shorten the
        // time left for the callback.
        applyTimeoutCts.CancelAfter(TimeSpan.FromMinutes(10));

        // Only rows that were really executed are reported. Skipped rows are left out, and the
        // server head capture id is sent back as received.
        await _applyStateService.ApplyAsync(stateApplyPayload, applyTimeoutCts.Token);
    }

    /// <summary>
    /// Runs after the commit, so a hook can only see rows that are already persisted. Hooks run per
    /// item in applied order: inserts, then updates, then deletes.
    /// </summary>
    private async Task RunPostApplyHooksAsync(
        IReadOnlyList<PendingStateResponseItem> appliedItems,
        CancellationToken ct)
    {
        if (_postApplyHooks.Count == 0 || appliedItems.Count == 0) return;

        // Hooks are grouped by table name without regard to case. Hooks for "Orders" and "orders"
        // share one group, and an item's table matches either spelling.
        Dictionary<string, List<IMigrationPostApplyHook>> hooksByTable = _postApplyHooks
            .GroupBy(h => h.TableName, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);

        foreach (var item in appliedItems)
        {
            if (!hooksByTable.TryGetValue(item.TableName, out var candidateHooks)) continue;

            foreach (var hook in candidateHooks)
            {
                // Within a table, a hook runs only for the operation types it lists.
                if (!hook.OperationTypes.Contains(item.OperationType)) continue;

                // Any exception from a hook, cancellation included, is logged and swallowed. Other
                // hooks and the apply callback still run.
                try
                {
                    await hook.RunAsync(item, ct);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex,
                        "Post-apply hook başarısız ({HookType}): {Table}/{Key}",
                        hook.GetType().Name, item.TableName, item.KeyValue);
                }
            }
        }
    }

    /// <summary>
    /// Returns true only after the command has executed. Skips return false, while SQL errors
    /// propagate and abort the caller's transaction.
    /// </summary>
    private async Task<bool> TryApplyAsync(
        PendingStateResponseItem item,
        ITableSchemaCache schemaCache,
        Dictionary<(string TableName, string FkColumnName), (string TargetTable, string TargetColumn)?> fkTargetCache,
        NpgsqlConnection connection,
        NpgsqlTransaction? tx,
        CancellationToken ct)
    {
        // Hedef tablo şemasını al
        TableSchemaInfo? tableSchema = await schemaCache.GetTableAsync(item.TableName, connection, ct);
        // A table that is missing from the local schema is not an error: the row is logged and
        // counted as not applied.
        if (tableSchema == null)
        {
            _logger.LogWarning("Tablo hedef şemada yok, satır atlandı: {Table} / {Key}", item.TableName, item.KeyValue);
            return false;
        }

        ApplyCommand? cmd = null;
        List<string> ignoredColumns = new List<string>();

        switch (item.OperationType.ToUpperInvariant())
        {
            case "INSERT":
                // The values are cloned, so the FK rewriting below does not change
                // item.CurrentValuesRaw, and hooks later receive the item as the server sent it.
                JObject insertValues = item.CurrentValuesRaw != null
                    ? (JObject)item.CurrentValuesRaw.DeepClone()
                    : null;

                if (insertValues is null)
                {
                    _logger.LogWarning("INSERT için CurrentValues boş: {Table}/{Key}", item.TableName, item.KeyValue);
                    return false;
                }

                // GlobalID references are resolved before the SQL is built, so the builder sees
                // local ID columns. An unresolved reference skips the row.
                if (!await PreparePayloadAsync(item.TableName, insertValues, fkTargetCache, connection, tx, ct))
                    return false;

                // The builder reports payload columns that are absent from the table schema
                // through ignoredColumns. They are logged below, and the row is still applied
                // without them.
                cmd = _sqlBuilder.BuildInsert(item.TableName, item.KeyColumn, insertValues, tableSchema, out ignoredColumns);
                break;

            case "UPDATE":
                JObject updateValues = item.CurrentValuesRaw != null
                    ? (JObject)item.CurrentValuesRaw.DeepClone()
                    : null;

                if (updateValues is null)
                {
                    _logger.LogWarning("UPDATE için CurrentValues boş: {Table}/{Key}", item.TableName, item.KeyValue);
                    return false;
                }

                if (!await PreparePayloadAsync(item.TableName, updateValues, fkTargetCache, connection, tx, ct))
                    return false;

                // An update targets the row by KeyColumn and KeyValue and needs the same value
                // preparation as an insert.
                cmd = _sqlBuilder.BuildUpdate(item.TableName, item.KeyColumn, item.KeyValue, updateValues, tableSchema, out ignoredColumns);
                break;

            case "DELETE":
                // A delete carries no values, so no FK rewriting is done. The builder may return
                // no command with a reason, and a null command with no reason is skipped silently.
                cmd = _sqlBuilder.BuildDelete(item.TableName, item.KeyColumn, item.KeyValue, tableSchema, out string? reason);
                if (cmd is null && reason is not null)
                    _logger.LogWarning("DELETE atlandı: {Table}/{Key} -- {Reason}", item.TableName, item.KeyValue, reason);
                break;
        }

        if (ignoredColumns.Count > 0)
        {
            _logger.LogWarning(
                "Kolonlar hedef şemada yok, atlandı: {Table}/{Key} -- {Columns}",
                item.TableName, item.KeyValue, string.Join(", ", ignoredColumns));
        }

        // An unrecognized operation type also leaves cmd null and ends here as a skip.
        if (cmd is null) return false;

        NpgsqlCommand command = connection.CreateCommand();

        try
        {
            command.Transaction = tx;
            command.CommandText = cmd.Sql;

            foreach (var (key, value) in cmd.Parameters)
            {
                // A null reference is not accepted as an ADO.NET parameter value, so SQL NULL has
                // to be passed as DBNull.Value.
                command.Parameters.AddWithValue(key, value ?? DBNull.Value);
            }

            await command.ExecuteNonQueryAsync(ct);
            return true;
        }
        finally
        {
            // The command is disposed even when execution throws.
            await command.DisposeAsync();
        }
    }

    /// <summary>
    /// Server'dan gelen @GlobalID FK payload'larını client-side PK'lerle yeniden yazar.
    /// </summary>
    private async Task<bool> PreparePayloadAsync(
        string tableName,
        JObject preparedValues,
        Dictionary<(string TableName, string FkColumnName), (string TargetTable, string TargetColumn)?> fkTargetCache,
        NpgsqlConnection conn,
        NpgsqlTransaction? tx,
        CancellationToken ct)
    {
        // Only properties that end in GlobalID but are not exactly GlobalID are treated as
        // references; the row's own GlobalID is left for the builder. The match is case-sensitive.
        List<JProperty> fkGlobalCols = preparedValues.Properties()
            .Where(p => p.Name.EndsWith("GlobalID", StringComparison.Ordinal) && p.Name != "GlobalID")
            .ToList();

        foreach (JProperty prop in fkGlobalCols)
        {
            // The name is mapped by swapping the suffix, so CustomerGlobalID becomes CustomerID.
            // The GlobalID property is removed, so the server's identifier never reaches the SQL.
            string fkColumn = prop.Name[..^"GlobalID".Length] + "ID";
            preparedValues.Remove(prop.Name);

            // A null reference becomes a null FK without any lookup.
            if (prop.Value.Type == JTokenType.Null)
            {
                preparedValues[fkColumn] = JValue.CreateNull();
                continue;
            }

            string targetGlobalId = prop.Value.ToString();
            long? localId = await ResolveLocalPkByGlobalIdAsync(tableName, fkColumn, targetGlobalId, fkTargetCache, conn, tx, ct);
            // One unresolved reference skips the whole row. The partly rewritten clone is simply
            // thrown away.
            if (!localId.HasValue)
            {
                _logger.LogWarning(
                    "FK hedefi client'ta bulunamadı, satır atlandı: {Table}.{Col} GlobalID={Gid}",
                    tableName, fkColumn, targetGlobalId);
                return false;
            }

            preparedValues[fkColumn] = localId.Value;
        }

        return true;
    }

    /// <summary>
    /// FK hedef tablosunda verilen GlobalID'ye karşılık gelen client-side PK'yi bulur.
    /// </summary>
    private async Task<long?> ResolveLocalPkByGlobalIdAsync(
        string sourceTable,
        string fkColumn,
        string targetGlobalId,
        Dictionary<(string TableName, string FkColumnName), (string TargetTable, string TargetColumn)?> fkTargetCache,
        NpgsqlConnection conn,
        NpgsqlTransaction? tx,
        CancellationToken ct)
    {
        (string? targetTable, string? targetColumn) = await GetFkTargetAsync(sourceTable, fkColumn, fkTargetCache, conn, tx, ct);
        // If no foreign key constraint is found for the column, the reference cannot be resolved
        // and the row is skipped.
        if (targetTable == null || targetColumn == null) return null;

        NpgsqlCommand cmd = conn.CreateCommand();
        try
        {
            cmd.Transaction = tx;
            // The table and column names come from catalog metadata and are quoted. The GlobalID
            // value is a parameter cast to uuid, so a value that is not a valid uuid makes
            // PostgreSQL raise an error.
            cmd.CommandText = $"""
                SELECT "{targetColumn}"
                FROM "{targetTable}"
                WHERE "GlobalID" = @gid::uuid
                """;
            NpgsqlParameter gidParam = cmd.CreateParameter();
            gidParam.ParameterName = "gid";
            gidParam.Value = targetGlobalId;
            cmd.Parameters.Add(gidParam);

            object? result = await cmd.ExecuteScalarAsync(ct);
            if (result is null || result is DBNull) return null;

            // Convert.ToInt64 accepts both integer and bigint key columns.
            return Convert.ToInt64(result);
        }
        finally
        {
            await cmd.DisposeAsync();
        }
    }

    private async Task<(string? TargetTable, string? TargetColumn)> GetFkTargetAsync(
        string sourceTable,
        string fkColumn,
        Dictionary<(string TableName, string FkColumnName), (string TargetTable, string TargetColumn)?> fkTargetCache,
        NpgsqlConnection conn,
        NpgsqlTransaction? tx,
        CancellationToken ct)
    {
        var cacheKey = (sourceTable, fkColumn);
        // A cached null means the column was already found to have no foreign key, so no query is
        // run.
        if (fkTargetCache.TryGetValue(cacheKey, out var cached))
        {
            if (cached == null) return (null, null);
            return (cached.Value.TargetTable, cached.Value.TargetColumn);
        }

        NpgsqlCommand cmd = conn.CreateCommand();
        try
        {
            cmd.Transaction = tx;
            // DB constraint'lerinden FK metadata'sini oku (naming-convention-bağımsız)
            cmd.CommandText = """
                SELECT ccu.table_name AS target_table,
                       ccu.column_name AS target_column
                FROM information_schema.table_constraints tc
                JOIN information_schema.key_column_usage kcu
                  ON tc.constraint_name = kcu.constraint_name AND tc.table_schema = kcu.table_schema
                JOIN information_schema.constraint_column_usage ccu
                  ON tc.constraint_name = ccu.constraint_name AND tc.table_schema = ccu.table_schema
                WHERE tc.constraint_type = 'FOREIGN KEY'
                  AND tc.table_schema = 'public'
                  AND LOWER(tc.table_name) = LOWER(@sourceTable)
                  AND kcu.column_name = @fkColumn
                LIMIT 1
                """;
            // The source table is compared without regard to case but the column name must match
            // exactly. Only the public schema is searched, and LIMIT 1 keeps the first target if
            // there are several.
            NpgsqlParameter sourceParam = cmd.CreateParameter();
            sourceParam.ParameterName = "sourceTable";
            sourceParam.Value = sourceTable;
            cmd.Parameters.Add(sourceParam);
            NpgsqlParameter fkParam = cmd.CreateParameter();
            fkParam.ParameterName = "fkColumn";
            fkParam.Value = fkColumn;
            cmd.Parameters.Add(fkParam);

            NpgsqlDataReader reader = await cmd.ExecuteReaderAsync(ct);
            try
            {
                if (!await reader.ReadAsync(ct))
                {
                    // The absence is cached too, so later rows with the same column skip the
                    // catalog query.
                    fkTargetCache[cacheKey] = null;
                    return (null, null);
                }

                string targetTable = reader.GetString(reader.GetOrdinal("target_table"));
                string targetColumn = reader.GetString(reader.GetOrdinal("target_column"));
                fkTargetCache[cacheKey] = (targetTable, targetColumn);
                return (targetTable, targetColumn);
            }
            finally
            {
                // The reader is disposed before its command, and both disposals run even if
                // reading throws.
                await reader.DisposeAsync();
            }
        }
        finally
        {
            await cmd.DisposeAsync();
        }
    }
}

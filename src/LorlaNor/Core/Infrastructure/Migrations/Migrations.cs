/*
 * Declares the contracts and data shapes for pulling pending row changes from the migration
 * server, applying them to the local PostgreSQL database and reporting them back. The
 * pending-state service returns rows one page at a time. The SQL builder turns each row into an
 * ApplyCommand (SQL plus named parameters), using a TableSchemaInfo from the schema cache and
 * reporting the columns or rows it skipped. PgCastHelper supplies the type cast written after a
 * text parameter. Post-apply hooks are selected by table name and operation type, and receive the
 * server's response item.
 */
using System.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LorlaNor.Core.Infrastructure.Migrations
{
    public interface IMigrationOperationService
    {
    }

    public interface IMigrationApplyOrchestratorService
    {
        /// <summary>Fetches the pending rows from the migration server, applies them and reports them back.</summary>
        Task RunAsync(CancellationToken ct = default);
    }

    public interface IMigrationApplyStateService
    {
        Task<long> GetLastAppliedVersionAsync(CancellationToken cancellationToken = default);
        Task MarkAppliedAsync(long version, CancellationToken cancellationToken = default);
        Task MarkFailedAsync(string errorMessage, CancellationToken cancellationToken = default);
        /// <summary>Reports the applied rows to the migration server and records the outcome.</summary>
        Task ApplyAsync(StateApplyPayload payload, CancellationToken ct);
    }

    public interface IMigrationPendingStateService
    {
        /// <summary>
        /// The page result has HasMore and an AfterTableName/AfterKeyValue pair that match these
        /// parameters, so a caller can pass them back to get the next page.
        /// </summary>
        Task<PendingStatePageResult> GetPendingStateAsync(int[] appVersionParts, long lastAppliedMigrationVersion,
            long? maxAllowedMigrationVersion, string afterTableName, string afterKeyValue, int pageSize, CancellationToken ct = default);
    }

    public interface IMigrationApplySqlBuilder
    {
        /// <summary>
        /// An insert takes the whole row, while an update takes only the changed columns plus the
        /// key value. Columns the builder leaves out come back in skippedColumns rather than
        /// raising an exception.
        /// </summary>
        ApplyCommand BuildInsert(string tableName, string keyColumn, JObject fullRow, TableSchemaInfo schema, out List<string> skippedColumns);
        ApplyCommand BuildUpdate(string tableName, string keyColumn, string keyValue, JObject changedColumns, TableSchemaInfo schema, out List<string> skippedColumns);
        /// <summary>
        /// A delete needs only the key, so it has no column list; the reason a delete was not built
        /// comes back in skipReason.
        /// </summary>
        ApplyCommand BuildDelete(string tableName, string keyColumn, string keyValue, TableSchemaInfo schema, out string skipReason);
    }

    /// <summary>Runs after the rows of its table were applied.</summary>
    public interface IMigrationPostApplyHook
    {
        string TableName { get; }
        /// <summary>
        /// A hook is chosen by TableName together with this set of operation types, so one hook
        /// class can cover several operations on its table.
        /// </summary>
        IReadOnlySet<string> OperationTypes { get; }
        Task RunAsync(PendingStateResponseItem item, CancellationToken ct);
    }

    public interface ITableSchemaCache
    {
        /// <summary>
        /// Callers pass in the connection, and the result holds the table's columns by name
        /// together with its primary key column.
        /// </summary>
        Task<TableSchemaInfo> GetTableAsync(string tableName, IDbConnection connection, CancellationToken ct = default);
    }

    public class TableSchemaInfo
    {
        /// <summary>
        /// The dictionary ignores case, so "Name" and "name" find the same entry, and two columns
        /// that differ only in case cannot both be held.
        /// </summary>
        public Dictionary<string, ColumnMetadata> Columns { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public string PrimaryKeyColumn { get; set; }
    }

    public class ColumnMetadata
    {
        public string ColumnName { get; set; }
        /// <summary>
        /// This is the key that PgCastHelper.GetCastSuffix looks up.
        /// </summary>
        public string UdtName { get; set; }
    }

    public class ApplyCommand
    {
        public string Sql { get; set; }
        public Dictionary<string, object> Parameters { get; set; } = new();
    }

    public static class PgCastHelper
    {
        /// <summary>
        /// The lookup ignores case, so "INT4" and "int4" both give "::integer". Any udt_name not
        /// listed here gives null. The null check in GetCastSuffix is needed because
        /// Dictionary.TryGetValue throws on a null key.
        /// </summary>
        private static readonly Dictionary<string, string> Casts = new(StringComparer.OrdinalIgnoreCase)
        {
            ["int2"] = "::smallint", ["int4"] = "::integer", ["int8"] = "::bigint",
            ["numeric"] = "::numeric", ["float4"] = "::real", ["float8"] = "::double precision",
            ["bool"] = "::boolean", ["uuid"] = "::uuid", ["json"] = "::json", ["jsonb"] = "::jsonb",
            ["text"] = "::text", ["varchar"] = "::varchar", ["bpchar"] = "::bpchar",
            ["date"] = "::date", ["time"] = "::time", ["timestamp"] = "::timestamp", ["timestamptz"] = "::timestamptz",
            ["bytea"] = "::bytea"
        };

        /// <summary>The cast to append after a text parameter for a column's udt_name; null when not supported.</summary>
        public static string GetCastSuffix(string udtName) =>
            udtName != null && Casts.TryGetValue(udtName, out var cast) ? cast : null;
    }

    public class PendingStateRequestPayload
    {
        public string ClientCode { get; set; }
        public string DbContextName { get; set; }
        public long InitialLastCaptureId { get; set; }
        public int MaxRows { get; set; }
    }

    public class PendingStateResponsePayload
    {
        public int TotalRows { get; set; }
        /// <summary>
        /// LastCaptureId and ServerHeadCaptureId are separate values, and StateApplyPayload carries
        /// ServerHeadCaptureId back when the applied items are reported.
        /// </summary>
        public long LastCaptureId { get; set; }
        public long ServerHeadCaptureId { get; set; }
        public List<PendingStateResponseItem> Items { get; set; } = new();
    }

    public class PendingStateResponseItem
    {
        public long CaptureStateId { get; set; }
        public string OperationType { get; set; }
        public string TableName { get; set; }
        public string KeyColumn { get; set; }
        public string KeyValue { get; set; }
        /// <summary>
        /// The JSON field "CurrentValues" is read into a JObject, so rows of any column shape fit
        /// without a fixed type. PendingStateItem holds the same data as a string.
        /// </summary>
        [JsonProperty("CurrentValues")]
        public JObject CurrentValuesRaw { get; set; }
        /// <summary>
        /// Nullable, so a response item without a creation capture id deserializes to null instead
        /// of 0.
        /// </summary>
        public long? CreatedAtCaptureId { get; set; }
    }

    public class StateApplyPayload
    {
        public string ClientCode { get; set; }
        public string DbContextName { get; set; }
        public long ServerHeadCaptureId { get; set; }
        public List<StateApplyItem> AppliedItems { get; set; } = new();
    }

    public class StateApplyItem
    {
        public long CaptureStateId { get; set; }
        public string OperationType { get; set; }
        public string TableName { get; set; }
        public string KeyColumn { get; set; }
        public string KeyValue { get; set; }
    }

    public class PendingStatePageResult
    {
        public List<PendingStateItem> Items { get; set; } = new();
        public bool HasMore { get; set; }
        public long MaxAllowedMigrationVersion { get; set; }
        public string AfterTableName { get; set; }
        public string AfterKeyValue { get; set; }
    }

    public class PendingStateItem
    {
        public string TableName { get; set; }
        public string KeyColumn { get; set; }
        public string KeyValue { get; set; }
        public string OperationType { get; set; }
        public string CurrentValues { get; set; }
        /// <summary>
        /// PendingStateItem is the local pending-state page's row, which adds a migration version
        /// that the server's response item does not have.
        /// </summary>
        public long LastMigrationVersion { get; set; }
        public long? CreatedAtCaptureId { get; set; }
    }

    /// <summary>
    /// Old and new values are typed as object, so one change record can hold a column value of any
    /// type.
    /// </summary>
    public class MigrationCaptureFieldChange
    {
        public string Column { get; set; }
        public object OldValue { get; set; }
        public object NewValue { get; set; }
    }
}

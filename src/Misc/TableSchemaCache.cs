/*
 * Looks up the columns (name and udt_name) and the primary key of a table in PostgreSQL's public
 * schema, and remembers each answer per table name, including a null answer for a table it could
 * not find. A call first checks the cache, then runs a column query and, only if columns came
 * back, a primary-key query. The result is stored in the cache only when both steps finish.
 */
using System;
using System.Data;
using System.Data.Common;
using Npgsql;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LorlaNor.Core.Infrastructure.Migrations;

namespace LorlaNor.Services.Misc;

/// <summary>
/// Caches PostgreSQL table schema metadata to eliminate per-startup information_schema queries.
/// </summary>
public sealed class TableSchemaCache : ITableSchemaCache
{
    /// <summary>
    /// The key is the caller's exact string under the default case-sensitive comparer. So "Orders"
    /// and "orders" get separate entries, even though both queries match either one.
    /// </summary>
    private readonly Dictionary<string, TableSchemaInfo?> _cache = new();

    /// <summary>Retrieves table schema info from cache or by querying the database.</summary>
    public async Task<TableSchemaInfo?> GetTableAsync(
        string tableName,
        IDbConnection connection,
        CancellationToken ct = default)
    {
        // A stored null also returns here, so a table already found missing is not queried again.
        if (_cache.TryGetValue(tableName, out var cached))
            return cached;

        // The async command methods are only on DbConnection, so a connection that isn't one
        // cannot be used.
        if (connection is not DbConnection dbConnection)
            throw new InvalidOperationException("Connection must be a DbConnection for async schema lookup.");

        var cmd = dbConnection.CreateCommand();
        try
        {
            cmd.CommandText =
                @"SELECT column_name, udt_name
FROM information_schema.columns
WHERE table_schema = 'public'
  AND LOWER(table_name) = LOWER(@tableName)";
            var tableParam = cmd.CreateParameter();
            tableParam.ParameterName = "@tableName";
            tableParam.Value = tableName;
            cmd.Parameters.Add(tableParam);

            // If a name repeats, the later row replaces the earlier one.
            var columns = new Dictionary<string, ColumnMetadata>(StringComparer.Ordinal);
            var reader = await cmd.ExecuteReaderAsync(ct);
            try
            {
                while (await reader.ReadAsync(ct))
                {
                    var colName = reader.GetString(0);
                    columns[colName] = new ColumnMetadata
                    {
                        ColumnName = colName,
                        UdtName = reader.GetString(1)
                    };
                }
            }
            finally
            {
                if (reader is not null) await reader.DisposeAsync();
            }

            // No rows means the table has no visible columns in the public schema. The null is
            // cached as a negative result.
            if (columns.Count == 0)
            {
                _cache[tableName] = null;
                return null;
            }

            // Query primary key from pg_index
            string? pkColumn = null;
            try
            {
                var pkCmd = dbConnection.CreateCommand();
                try
                {
                    // The table is matched as in the column query above: case-insensitively, in the
                    // public schema.
                    pkCmd.CommandText =
                        @"SELECT a.attname AS pk_column
FROM pg_index i
JOIN pg_attribute a ON a.attrelid = i.indrelid AND a.attnum = ANY (i.indkey)
JOIN pg_class c ON c.oid = i.indrelid
JOIN pg_namespace n ON n.oid = c.relnamespace
WHERE n.nspname = 'public'
  AND LOWER(c.relname) = LOWER(@tableName)
  AND i.indisprimary
LIMIT 1";
                    var pkTableParam = pkCmd.CreateParameter();
                    pkTableParam.ParameterName = "@tableName";
                    pkTableParam.Value = tableName;
                    pkCmd.Parameters.Add(pkTableParam);
                    // With a composite key, LIMIT 1 without ORDER BY returns just one key column,
                    // and which one is not fixed.
                    var pkResult = await pkCmd.ExecuteScalarAsync(ct);
                    // A table without a primary key keeps pkColumn null but is still cached as
                    // found.
                    if (pkResult is not null and not DBNull)
                        pkColumn = pkResult.ToString();
                }
                finally
                {
                    if (pkCmd is not null) await pkCmd.DisposeAsync();
                }
            }
            catch (PostgresException)
            {
                // Table may not exist in pg_class, e.g. different search_path
                _cache[tableName] = null;
                // The columns already read are dropped, so later calls for this name also return
                // null.
                return null;
            }

            var info = new TableSchemaInfo
            {
                Columns = columns,
                PrimaryKeyColumn = pkColumn
            };
            // Other exceptions, such as cancellation, skip this write, so the next call queries
            // again.
            _cache[tableName] = info;
            return info;
        }
        finally
        {
            if (cmd is not null) await cmd.DisposeAsync();
        }
    }
}

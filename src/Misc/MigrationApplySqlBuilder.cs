/*
 * Builds parameterized PostgreSQL commands that apply one captured row change to a target table:
 * an INSERT ... ON CONFLICT upsert, an UPDATE or a DELETE, each matched on a key column.
 * TryResolveColumn checks each column against the table schema, drops columns that are missing
 * from it or have no cast suffix, and reports them back through an out list. ExtractParamValue
 * turns JSON tokens into parameter values, and QuoteIdent quotes identifiers. A builder returns
 * null when no usable command results.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using LorlaNor.Core.Infrastructure.Migrations;


namespace LorlaNor.Services.Misc
{
    public sealed class MigrationApplySqlBuilder : IMigrationApplySqlBuilder
    {
        /// <summary>
        /// Returns null when the key column is absent from the row or cannot be used;
        /// skippedColumns is filled either way.
        /// </summary>
        public ApplyCommand BuildInsert(
            string tableName,
            string keyColumn,
            JObject fullRow,
            TableSchemaInfo schema,
            out List<string> skippedColumns)
        {
            skippedColumns = new List<string>();
            var cols = schema.Columns;
            var pk = schema.PrimaryKeyColumn;

            // Key kolonu satırda yoksa komut üretilmez.
            if (fullRow.Property(keyColumn) == null)
                return null;

            var insertCols = new List<string>();
            var paramPlaceholders = new List<string>();
            var updateSetParts = new List<string>();
            var parameters = new Dictionary<string, object>(StringComparer.Ordinal);

            foreach (var prop in fullRow.Properties())
            {
                var colName = prop.Name;

                // PK kolonuna satır üzerinde dokunulmaz (PK'nin kendisi key kolonu değilse).
                if (pk != null && string.Equals(colName, pk, StringComparison.Ordinal) && !string.Equals(colName, keyColumn, StringComparison.Ordinal))
                    continue;

                // Unknown columns and columns without a cast suffix are skipped here; if this
                // drops the key column, the key check below returns null.
                if (!TryResolveColumn(colName, cols, skippedColumns, out var castSuffix))
                    continue;

                // Parameter names are "p_" plus the column name, so column "Name" becomes
                // "@p_Name" followed by its cast suffix in the VALUES list.
                var paramName = "p_" + colName;

                insertCols.Add(QuoteIdent(colName));
                paramPlaceholders.Add("@" + paramName + castSuffix);

                parameters[paramName] = ExtractParamValue(prop.Value);

                // The key is the conflict target, so it is left out of the update list; EXCLUDED
                // refers to the values proposed for insertion.
                if (!string.Equals(colName, keyColumn, StringComparison.Ordinal))
                    updateSetParts.Add($"{QuoteIdent(colName)} = EXCLUDED.{QuoteIdent(colName)}");
            }

            // ON CONFLICT key kolonunu hedef aldığı için key parametresi zorunludur.
            if (!parameters.ContainsKey("p_" + keyColumn))
                return null;

            if (insertCols.Count == 0)
                return null;

            var sql = new StringBuilder();
            sql.Append($"INSERT INTO {QuoteIdent(tableName)} (");
            sql.Append(string.Join(", ", insertCols));
            sql.Append(") VALUES (");
            sql.Append(string.Join(", ", paramPlaceholders));
            // PostgreSQL accepts ON CONFLICT only on a column covered by a unique index or
            // constraint, so the key column must have one.
            sql.Append($") ON CONFLICT ({QuoteIdent(keyColumn)}) ");

            // When only the key column is left, e.g. row {"Code":"A"} keyed on Code, the statement
            // ends in DO NOTHING and an existing row stays as it is.
            if (updateSetParts.Count == 0)
            {
                sql.Append("DO NOTHING");
            }
            else
            {
                sql.Append("DO UPDATE SET ");
                sql.Append(string.Join(", ", updateSetParts));
            }

            return new ApplyCommand
            {
                Sql = sql.ToString(),
                Parameters = parameters
            };
        }

        /// <summary>
        /// Unlike BuildInsert, the key value arrives separately as a string and is cast to the key
        /// column's type, and changes to the key or primary key columns are ignored. A key column
        /// that is unknown or has no cast suffix returns null without being added to
        /// skippedColumns.
        /// </summary>
        public ApplyCommand BuildUpdate(
            string tableName,
            string keyColumn,
            string keyValue,
            JObject changedColumns,
            TableSchemaInfo schema,
            out List<string> skippedColumns)
        {
            skippedColumns = new List<string>();
            var cols = schema.Columns;
            var pk = schema.PrimaryKeyColumn;

            // Key kolonu da çözümlenebilir olmalı (bilinmeyen/desteklenmeyen key tipinde update atlanır).
            if (!cols.TryGetValue(keyColumn, out var keyMeta))
                return null;

            var keyCastSuffix = PgCastHelper.GetCastSuffix(keyMeta.UdtName);
            if (keyCastSuffix == null)
                return null;

            var setParts = new List<string>();
            var parameters = new Dictionary<string, object>(StringComparer.Ordinal);

            foreach (var prop in changedColumns.Properties())
            {
                var colName = prop.Name;

                // Satır key üzerinden bulunduğu için SET'te key'e dokunulmaz.
                if (string.Equals(colName, keyColumn, StringComparison.Ordinal))
                    continue;

                // PK da güncelleme hedefi olarak atlanır.
                if (pk != null && string.Equals(colName, pk, StringComparison.Ordinal))
                    continue;

                if (!TryResolveColumn(colName, cols, skippedColumns, out var castSuffix))
                    continue;

                var paramName = "p_" + colName;

                setParts.Add($"{QuoteIdent(colName)} = @{paramName}{castSuffix}");
                parameters[paramName] = ExtractParamValue(prop.Value);
            }

            // A change that touches only the key, the primary key or skipped columns yields no
            // command.
            if (setParts.Count == 0)
                return null;

            // UPDATE key kolonu üzerinden yapılır.
            parameters["key"] = keyValue;

            var sql = new StringBuilder();
            sql.Append($"UPDATE {QuoteIdent(tableName)} SET ");
            sql.Append(string.Join(", ", setParts));
            // The "key" parameter cannot clash with the column parameters, because they all start
            // with "p_".
            sql.Append($" WHERE {QuoteIdent(keyColumn)} = @key{keyCastSuffix}");

            return new ApplyCommand
            {
                Sql = sql.ToString(),
                Parameters = parameters
            };
        }

        /// <summary>
        /// Only the key column is checked. The skipped list is local and thrown away, and
        /// skipReason is set only when null is returned.
        /// </summary>
        public ApplyCommand BuildDelete(
            string tableName,
            string keyColumn,
            string keyValue,
            TableSchemaInfo schema,
            out string skipReason)
        {
            skipReason = null;
            var skipped = new List<string>();
            var cols = schema.Columns;

            if (!TryResolveColumn(keyColumn, cols, skipped, out var keyCastSuffix))
            {
                // The second lookup tells a missing column apart from one whose type has no cast
                // suffix, because TryResolveColumn fails the same way for both.
                skipReason = cols.ContainsKey(keyColumn)
                    ? "Key column '" + keyColumn + "' has unsupported PostgreSQL type."
                    : $"Key column '{keyColumn}' not found in target table '{tableName}'.";
                return null;
            }

            var sql = $"DELETE FROM {QuoteIdent(tableName)} WHERE {QuoteIdent(keyColumn)} = @key{keyCastSuffix}";

            var parameters = new Dictionary<string, object>
            {
                ["key"] = keyValue
            };

            return new ApplyCommand { Sql = sql, Parameters = parameters };
        }

        /// <summary>
        /// Both failure cases add the name to skippedColumns, so callers learn which columns were
        /// left out.
        /// </summary>
        private static bool TryResolveColumn(
            string columnName,
            Dictionary<string, ColumnMetadata> tableColumns,
            List<string> skippedColumns,
            out string castSuffix)
        {
            castSuffix = null;

            if (!tableColumns.TryGetValue(columnName, out var meta))
            {
                skippedColumns.Add(columnName);
                return false;
            }

            var suffix = PgCastHelper.GetCastSuffix(meta.UdtName);
            if (suffix == null)
            {
                skippedColumns.Add(columnName);
                return false;
            }

            castSuffix = suffix;
            return true;
        }

        /// <summary>
        /// Maps a JSON value to a command parameter. JSON null and a null underlying value become
        /// DBNull.Value; objects and arrays become compact JSON text, so {"a": 1} is sent as
        /// {"a":1}; other values pass their plain CLR value.
        /// </summary>
        private static object ExtractParamValue(JToken token)
        {
            if (token.Type == JTokenType.Null)
                return DBNull.Value;

            // Nested JSON (object/array) düz JSON metni olarak gönderilir; hedef kolon tipine cast edilir.
            if (token.Type == JTokenType.Object || token.Type == JTokenType.Array)
                return token.ToString(Newtonsoft.Json.Formatting.None);

            return ((JValue)token).Value ?? DBNull.Value;
        }

        /// <summary>
        /// Wraps the name in double quotes and doubles any quote inside it, so my"col becomes
        /// "my""col".
        /// </summary>
        private static string QuoteIdent(string identifier) => "\"" + identifier?.Replace("\"", "\"\"") + "\"";
    }
}

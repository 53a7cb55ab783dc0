/*
 * Turns a MigrationCapture's old and new value maps into a per-column change list, chosen by the
 * operation type. Inserts list each new value with a null old value. Deletes list each old value
 * with a null new value. Updates pair the two maps over the union of their column names. ToObject
 * maps each JSON value to a plain value and keeps objects and arrays as tokens.
 */
using EntityModel.Internal;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;
using LorlaNor.Core.Infrastructure.Migrations;

namespace LorlaNor.Services.Misc
{
    /// <summary>
    /// MigrationCapture.NewValuesMap / OldValuesMap'i alan bazlı (columns[]) diff'e çevirir.
    /// </summary>
    internal static class MigrationCaptureDiffBuilder
    {
        public static List<MigrationCaptureFieldChange> Build(MigrationCapture capture)
        {
            var result = new List<MigrationCaptureFieldChange>();

            // Upper-casing makes "insert" match too; a null or unknown operation matches no case
            // and yields an empty list, as does a null map below.
            var op = capture.OperationType?.ToUpperInvariant();
            var newMap = capture.NewValuesMap;
            var oldMap = capture.OldValuesMap;

            switch (op)
            {
                case "INSERT":
                    if (newMap != null)
                    {
                        foreach (var prop in newMap.Properties())
                        {
                            result.Add(new MigrationCaptureFieldChange
                            {
                                Column = prop.Name,
                                OldValue = null,
                                NewValue = ToObject(prop.Value)
                            });
                        }
                    }
                    break;

                case "DELETE":
                    if (oldMap != null)
                    {
                        foreach (var prop in oldMap.Properties())
                        {
                            result.Add(new MigrationCaptureFieldChange
                            {
                                Column = prop.Name,
                                OldValue = ToObject(prop.Value),
                                NewValue = null
                            });
                        }
                    }
                    break;

                case "UPDATE":
                    // Columns with equal old and new values are still listed. A column found in
                    // only one map gets null on the other side: old {"b":1,"a":2} and new {"a":3}
                    // give a from 2 to 3 and b from 1 to null.
                    var columns = new HashSet<string>();
                    if (newMap != null)
                    {
                        foreach (var prop in newMap.Properties())
                            columns.Add(prop.Name);
                    }
                    if (oldMap != null)
                    {
                        foreach (var prop in oldMap.Properties())
                            columns.Add(prop.Name);
                    }

                    // Sorting by name gives a stable order, whatever order the maps list their
                    // columns in.
                    foreach (var column in columns.OrderBy(k => k))
                    {
                        result.Add(new MigrationCaptureFieldChange
                        {
                            Column = column,
                            OldValue = ToObject(oldMap?[column]),
                            NewValue = ToObject(newMap?[column])
                        });
                    }
                    break;
            }

            return result;
        }

        /// <summary>
        /// NewValuesMap / OldValuesMap value'sini okunabilir değere çevirir:
        /// object/array aynen geçirilir; diğerleri JValue'nun düz değerine çevrilir.
        /// </summary>
        private static object ToObject(JToken token)
        {
            // A column missing from a map and a column holding JSON null both come out as null.
            if (token == null || token.Type == JTokenType.Null)
                return null;

            if (token.Type == JTokenType.Object ||
                token.Type == JTokenType.Array)
            {
                return token;
            }

            return ((JValue)token).Value;
        }
    }
}

/*
 * Reads one data grid's columns, rows and cells, each fetched from its repository by grid id, and
 * turns the cells into one record per row keyed by each column's ColumnPrivateName. Each cell's
 * stored text is converted according to two things: the column's type plus select type, and the
 * declared type of the same-named property on T, found by reflection. GetDataGridByIdAsDictionary
 * returns those records as dictionaries. GetDataGridById builds a JObject for each row and
 * deserializes it into T through JSON text. The static helpers parse lookup selections, stored as
 * JSON arrays of LookUpSelectedModel, into a list of models, a list of values, the first value or
 * a boolean.
 */
using EntityModel.Internal;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LorlaNor.Core;
using LorlaNor.Core.Models;

namespace LorlaNor.Services.Settings
{
    public class DataGridService : IDataGridService
    {
        private readonly IQueryRepository<DataGridSetting> _datagridSettingRepository;
        private readonly IQueryRepository<DataGridLookup> _datagridLookupRepository;
        /// <summary>
        /// Both read methods query the column, row and cell repositories by DataGridID only.
        /// </summary>
        private readonly IQueryRepository<DataGridColumn> _datagridColumnRepository;
        private readonly IQueryRepository<DataGridRow> _datagridRowRepository;
        private readonly IQueryRepository<DataGridCell> _datagridCellRepository;

        public DataGridService(IQueryRepository<DataGridSetting> datagridSettingRepository, IQueryRepository<DataGridLookup> datagridLookupRepository, IQueryRepository<DataGridColumn> datagridColumnRepository, IQueryRepository<DataGridRow> datagridRowRepository, IQueryRepository<DataGridCell> datagridCellRepository)
        {
            _datagridSettingRepository = datagridSettingRepository;
            _datagridLookupRepository = datagridLookupRepository;
            _datagridColumnRepository = datagridColumnRepository;
            _datagridRowRepository = datagridRowRepository;
            _datagridCellRepository = datagridCellRepository;
        }

        /// <summary>
        /// Builds one dictionary per row. T is used only to learn each column's target property
        /// type, never instantiated.
        /// </summary>
        public async Task<List<Dictionary<string, object>>> GetDataGridByIdAsDictionary<T>(int datagridId)
        {
            var result = new List<Dictionary<string, object>>();
            // Reflected once per call and searched for every row and column pair.
            var properties = typeof(T).GetProperties();

            // The three queries are awaited one after another. Cells are later found by a linear
            // scan for each row and column pair, so work grows with rows × columns × cells.
            var columns = await _datagridColumnRepository.GetFilter(column => column.DataGridID == datagridId);
            var rows = await _datagridRowRepository.GetFilter(row => row.DataGridID == datagridId);
            var cells = await _datagridCellRepository.GetFilter(cell => cell.DataGridID == datagridId);

            foreach (var row in rows)
            {
                // Dictionary.Add throws ArgumentException if two columns share a ColumnPrivateName
                // or a key is added twice.
                Dictionary<string, object> item = new Dictionary<string, object>();

                foreach (var column in columns)
                {
                    // Precondition: every column's ColumnPrivateName must name a public property
                    // of T. Otherwise FirstOrDefault yields null and reading PropertyType throws.
                    var propertyType = properties.Where(q => q.Name == column.ColumnPrivateName).FirstOrDefault().PropertyType;
                    // Codes the target type as 0 for List<string>, 1 for
                    // List<LookUpSelectedModel>, 2 for string, 3 for bool and 4 for anything else.
                    // For example, a property of type int? gets 4.
                    var typeCheck = propertyType == typeof(List<string>) ? 0 : propertyType == typeof(List<LookUpSelectedModel>) ? 1 : propertyType == typeof(string) ? 2 : propertyType == typeof(bool) ? 3 : 4;
                    // Precondition: a cell must exist for every row and column pair. Its Value may
                    // itself be null.
                    var val = cells.Where(cell => cell.RowID == row.RowID && cell.ColumnID == column.ColumnID).FirstOrDefault().Value;
                    // String concatenation treats a null SelectType as empty. ColumnType "select"
                    // with SelectType "single" gives "selectsingle", and ColumnType "int" with a
                    // null SelectType gives "int".
                    var filterKey = column.ColumnType + column.SelectType;

                    switch (filterKey)
                    {
                        // The stored value is a JSON array of lookup selections. Code 0 stores the
                        // value strings, 1 the full models, 2 the first value only and 3 a
                        // boolean. Code 4 adds no key, so that column is absent from the record.
                        case "selectsingle":
                            if (typeCheck == 0) item.Add(column.ColumnPrivateName, val.SettingToConvLookUpFromString().GetValuesInLookUp());
                            else if (typeCheck == 1) item.Add(column.ColumnPrivateName, val.SettingToConvLookUpFromString());
                            else if (typeCheck == 2) item.Add(column.ColumnPrivateName, val.SettingGetFirstItemInLookUp());
                            else if (typeCheck == 3) item.Add(column.ColumnPrivateName, val.SettingToConvBoolFromString());
                            break;
                        // Same conversions as the single-select case; the select type does not
                        // change how the value is read.
                        case "selectmultiple":
                            if (typeCheck == 0) item.Add(column.ColumnPrivateName, val.SettingToConvLookUpFromString().GetValuesInLookUp());
                            else if (typeCheck == 1) item.Add(column.ColumnPrivateName, val.SettingToConvLookUpFromString());
                            else if (typeCheck == 2) item.Add(column.ColumnPrivateName, val.SettingGetFirstItemInLookUp());
                            else if (typeCheck == 3) item.Add(column.ColumnPrivateName, val.SettingToConvBoolFromString());
                            break;
                        case "radiobutton":
                        // "radiobutton" and "radio" share one branch with the same lookup
                        // conversions.
                        case "radio":
                            if (typeCheck == 0) item.Add(column.ColumnPrivateName, val.SettingToConvLookUpFromString().GetValuesInLookUp());
                            else if (typeCheck == 1) item.Add(column.ColumnPrivateName, val.SettingToConvLookUpFromString());
                            else if (typeCheck == 2) item.Add(column.ColumnPrivateName, val.SettingGetFirstItemInLookUp());
                            else if (typeCheck == 3) item.Add(column.ColumnPrivateName, val.SettingToConvBoolFromString());
                            break;
                        case "text":
                            // Stored text passes through unchanged, null included.
                            item.Add(column.ColumnPrivateName, val);
                            break;
                        case "int":
                            // A null cell stays null. Otherwise Convert.ToInt32 parses the text,
                            // so "42" gives 42 and non-numeric text throws FormatException.
                            item.Add(column.ColumnPrivateName, (val == null) ? null : Convert.ToInt32(val));
                            break;
                        case "double":
                            item.Add(column.ColumnPrivateName, (val == null) ? null : Convert.ToDouble(val));
                            break;
                        case "datetime":
                            // Parsed with Convert.ToDateTime, which reads the text using the
                            // current culture.
                            item.Add(column.ColumnPrivateName, (val == null) ? null : Convert.ToDateTime(val));
                            break;
                        default:
                            // Any other key stores the raw text, as "text" does.
                            item.Add(column.ColumnPrivateName, val);
                            break;
                    }
                }

                // Records follow the order in which the repository returned the rows.
                result.Add(item);
            }
            return result;
        }

        /// <summary>
        /// Uses the same per-column conversions as GetDataGridByIdAsDictionary, but wraps each
        /// value in a JToken and finally deserializes each row into a new T.
        /// </summary>
        public async Task<List<T>> GetDataGridById<T>(int datagridId)
        {
            var genericList = new List<T>();
            var properties = typeof(T).GetProperties();

            var columns = await _datagridColumnRepository.GetFilter(column => column.DataGridID == datagridId);
            var rows = await _datagridRowRepository.GetFilter(row => row.DataGridID == datagridId);
            var cells = await _datagridCellRepository.GetFilter(cell => cell.DataGridID == datagridId);

            foreach (var row in rows)
            {
                // The JObject indexer overwrites, so a duplicated ColumnPrivateName keeps the last
                // column's value instead of throwing.
                JObject item = new JObject();

                foreach (var column in columns)
                {
                    var propertyType = properties.Where(q => q.Name == column.ColumnPrivateName).FirstOrDefault().PropertyType;
                    var typeCheck = propertyType == typeof(List<string>) ? 0 : propertyType == typeof(List<LookUpSelectedModel>) ? 1 : propertyType == typeof(string) ? 2 : propertyType == typeof(bool) ? 3 : 4;
                    var val = cells.Where(cell => cell.RowID == row.RowID && cell.ColumnID == column.ColumnID).FirstOrDefault().Value;
                    var filterKey = column.ColumnType + column.SelectType;

                    switch (filterKey)
                    {
                        case "selectsingle":
                            // JToken.FromObject turns the converted list, model list, string or
                            // bool into a JSON array or value.
                            if (typeCheck == 0) item[column.ColumnPrivateName] = JToken.FromObject(val.SettingToConvLookUpFromString().GetValuesInLookUp());
                            else if (typeCheck == 1) item[column.ColumnPrivateName] = JToken.FromObject(val.SettingToConvLookUpFromString());
                            else if (typeCheck == 2) item[column.ColumnPrivateName] = JToken.FromObject(val.SettingGetFirstItemInLookUp());
                            else if (typeCheck == 3) item[column.ColumnPrivateName] = JToken.FromObject(val.SettingToConvBoolFromString());
                            break;
                        case "selectmultiple":
                            if (typeCheck == 0) item[column.ColumnPrivateName] = JToken.FromObject(val.SettingToConvLookUpFromString().GetValuesInLookUp());
                            else if (typeCheck == 1) item[column.ColumnPrivateName] = JToken.FromObject(val.SettingToConvLookUpFromString());
                            else if (typeCheck == 2) item[column.ColumnPrivateName] = JToken.FromObject(val.SettingGetFirstItemInLookUp());
                            else if (typeCheck == 3) item[column.ColumnPrivateName] = JToken.FromObject(val.SettingToConvBoolFromString());
                            break;
                        case "radiobutton":
                        case "radio":
                            if (typeCheck == 0) item[column.ColumnPrivateName] = JToken.FromObject(val.SettingToConvLookUpFromString().GetValuesInLookUp());
                            else if (typeCheck == 1) item[column.ColumnPrivateName] = JToken.FromObject(val.SettingToConvLookUpFromString());
                            else if (typeCheck == 2) item[column.ColumnPrivateName] = JToken.FromObject(val.SettingGetFirstItemInLookUp());
                            else if (typeCheck == 3) item[column.ColumnPrivateName] = JToken.FromObject(val.SettingToConvBoolFromString());
                            break;
                        case "text":
                            // A null cell becomes a JSON null, which deserializes to the
                            // property's null or default.
                            item[column.ColumnPrivateName] = (val == null) ? null : JToken.FromObject(val);
                            break;
                        case "int":
                            item[column.ColumnPrivateName] = (val == null) ? null : JToken.FromObject(Convert.ToInt32(val));
                            break;
                        case "double":
                            item[column.ColumnPrivateName] = (val == null) ? null : JToken.FromObject(Convert.ToDouble(val));
                            break;
                        case "datetime":
                            item[column.ColumnPrivateName] = (val == null) ? null : JToken.FromObject(Convert.ToDateTime(val));
                            break;
                        default:
                            // The string is implicitly converted to a JValue; a null string gives
                            // a null token.
                            item[column.ColumnPrivateName] = val;
                            break;
                    }
                }

                // The JSON text is deserialized into a new T. Properties with no key in item, such
                // as select columns with code 4, keep whatever value T's constructor gives them.
                genericList.Add(JsonConvert.DeserializeObject<T>(item.ToString()));
            }
            return genericList;
        }
    }

    /// <summary>
    /// Prepare DataGridSetting Property such as LookUp, Boolean From JSON
    /// </summary>
    public static class DataGridSettingPropertyPrepareHelper
    {
        /// <summary>
        /// Convert List<LookUpSelectedModel> From Setting 
        /// </summary>
        public static List<LookUpSelectedModel> SettingToConvLookUpFromString(this string setting)
        {
            // Only a null setting or the exact text "[]" short-circuits to a new empty list. Any
            // other text must be a JSON array of LookUpSelectedModel.
            if (setting == "[]" || setting == null) return new List<LookUpSelectedModel>();
            return JsonConvert.DeserializeObject<List<LookUpSelectedModel>>(setting);
        }
        /// <summary>
        /// Convert First LookUp Value From Setting 
        /// </summary>
        public static string SettingGetFirstItemInLookUp(this string setting)
        {
            // Returns an empty string for null or "[]", so callers never get null from these two
            // inputs.
            if (setting == "[]" || setting == null) return "";
            var convertItem = JsonConvert.DeserializeObject<List<LookUpSelectedModel>>(setting);
            // Takes the value (not the label) of the first selection, so
            // '[{"label":"A","value":"1"}]' gives "1".
            return convertItem.First().value;
        }
        /// <summary>
        /// Convert List<string> Keys From List<LookUpSelectedModel>
        /// </summary>
        public static List<string> GetKeysInLookUp(this List<LookUpSelectedModel> lookUpSelectedModels)
        {
            if (lookUpSelectedModels == null) return new List<string>();
            // These "keys" are the label fields of the selections.
            return lookUpSelectedModels.Select(q => q.label).ToList();
        }
        /// <summary>
        /// Convert List<string> Values From List<LookUpSelectedModel>
        /// </summary>
        public static List<string> GetValuesInLookUp(this List<LookUpSelectedModel> lookUpSelectedModels)
        {
            if (lookUpSelectedModels == null) return new List<string>();
            // Projects the value field of each selection in order. A null list gives an empty
            // list, not null.
            return lookUpSelectedModels.Select(q => q.value).ToList();
        }

        /// <summary>
        /// Convert Bool From Setting
        /// </summary>
        public static bool? SettingToConvBoolFromString(this string setting)
        {
            // Returns false rather than null for a null setting or "[]", even though the return
            // type is nullable.
            if (setting == "[]" || setting == null) return false;
            var convertItem = JsonConvert.DeserializeObject<List<LookUpSelectedModel>>(setting);
            // Convert.ToBoolean accepts "true" or "false" in any letter case, so a first value of
            // "True" gives true. Other text throws FormatException.
            return Convert.ToBoolean(convertItem.First().value);
        }
    }
}

/*
 * Entities for stored settings and data grids. Setting and SystemSetting both keep text values
 * under a group and a key. SystemSettingSection and SystemSettingGroup each belong to a Source.
 * DataGridColumn, DataGridRow and DataGridCell describe a grid in cell form, where a cell is
 * addressed by DataGridID, RowID and ColumnID. ErpCondition stores fixed field values per project
 * method, each value having optional matching criteria.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace EntityModel.Internal
{
    /// <summary>One key/value row of an app-setting group (GroupKey = settings class name).</summary>
    public class Setting
    {
        public int SettingID { get; set; }
        public string GroupKey { get; set; }
        public string Key { get; set; }
        /// <summary>
        /// Stored as text; values read through SettingValue&lt;T&gt; are parsed with the invariant
        /// culture, so a double is written as "1.5", never "1,5".
        /// </summary>
        public string Value { get; set; }
    }

    /// <summary>One stored value of a system-setting class (SettingGroupKey = class name).</summary>
    public class SystemSetting
    {
        public int SystemSettingID { get; set; }
        public string SettingGroupKey { get; set; }
        public string SettingKey { get; set; }
        public string SettingValue { get; set; }
    }

    public class SystemSettingSection
    {
        public int SystemSettingSectionID { get; set; }
        public int SourceID { get; set; }
        public string Title { get; set; }
        public string SectionKey { get; set; }
    }

    public class SystemSettingGroup
    {
        public int SystemSettingGroupID { get; set; }
        public int SourceID { get; set; }
        public string Title { get; set; }
        public string UniqueID { get; set; }
        public string GroupKey { get; set; }
    }

    public class GeneralTable
    {
        public int GeneralTableID { get; set; }
        public string Name { get; set; }
    }

    public class LocalizationResource
    {
        public int LocalizationResourceID { get; set; }
        public int LanguageID { get; set; }
        public string ResourceName { get; set; }
        public string ResourceValue { get; set; }
    }

    public class DataGridSetting
    {
        public int DataGridSettingID { get; set; }
    }

    public class DataGridLookup
    {
        public int DataGridLookupID { get; set; }
    }

    public class DataGridColumn
    {
        public int DataGridColumnID { get; set; }
        public int DataGridID { get; set; }
        /// <summary>
        /// ColumnID is the column's number within its grid, and cells refer to this number, not to
        /// DataGridColumnID.
        /// </summary>
        public int ColumnID { get; set; }
        public string ColumnPrivateName { get; set; }
        public string ColumnType { get; set; }
        public string SelectType { get; set; }
    }

    public class DataGridRow
    {
        public int DataGridRowID { get; set; }
        public int DataGridID { get; set; }
        /// <summary>
        /// RowID is the row's number within its grid; DataGridCell.RowID refers to it, not to
        /// DataGridRowID.
        /// </summary>
        public int RowID { get; set; }
    }

    public class DataGridCell
    {
        public int DataGridCellID { get; set; }
        public int DataGridID { get; set; }
        public int RowID { get; set; }
        public int ColumnID { get; set; }
        public string Value { get; set; }
    }

    /// <summary>A fixed value a project method sets on every item it reads (FieldKey = property name).</summary>
    public class ErpCondition
    {
        public int ErpConditionID { get; set; }
        public int ProjectMethodID { get; set; }
        public string FieldKey { get; set; }
        /// <summary>
        /// FieldValue is stored as text, whatever the type of the property named by FieldKey.
        /// </summary>
        public string FieldValue { get; set; }
        // Criteria: a condition applies to an item whose same-named property it contains (null = any).
        public string ServiceChargeWithVat { get; set; }
        public string CargoChargeWithVat { get; set; }
        public string Installment { get; set; }
    }
}

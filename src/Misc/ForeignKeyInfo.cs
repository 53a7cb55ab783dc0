/*
 * Holds one foreign-key column and the table and column it references.
 */
namespace LorlaNor.Services.Misc;

internal sealed class ForeignKeyInfo
{
    public string ColumnName { get; set; } = null!;
    public string TargetTable { get; set; } = null!;
    public string TargetColumn { get; set; } = null!;
}

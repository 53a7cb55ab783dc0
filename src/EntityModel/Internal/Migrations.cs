using Newtonsoft.Json.Linq;

namespace EntityModel.Internal
{
    /// <summary>The single row (ID 1) that records the last migration applied to this database.</summary>
    public class MigrationApplyState
    {
        public short MigrationApplyStateID { get; set; }
        public long LastAppliedMigrationVersion { get; set; }
        public DateTime? LastAppliedAt { get; set; }
        public string LastApplyStatus { get; set; }
        public string LastApplyError { get; set; }
    }

    /// <summary>The current state of one replicated row, as the migration server offers it.</summary>
    public class MigrationCurrentState
    {
        public int MigrationCurrentStateID { get; set; }
        public string TableName { get; set; }
        public string KeyColumn { get; set; }
        public string KeyValue { get; set; }
        public string OperationType { get; set; }
        public string CurrentValues { get; set; }
        public long LastMigrationVersion { get; set; }
        public long? CreatedAtCaptureId { get; set; }
    }

    /// <summary>One captured change of a row: its old and new column values.</summary>
    public class MigrationCapture
    {
        public string OperationType { get; set; }
        public JObject NewValuesMap { get; set; }
        public JObject OldValuesMap { get; set; }
    }
}

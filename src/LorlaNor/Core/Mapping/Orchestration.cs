/*
 * Declares code-first mapping definitions and what the orchestrator reports. A definition's Build
 * adds root MappingDefinitionNode trees to a MappingBuilder. Each node carries a key, source and
 * target types, field names, a condition and child nodes. IMappingTreeOrchestrator.RunAsync
 * returns a MappingOrchestrationResult that lists the created, updated, deleted and skipped
 * mappings and the validation issues, and groups the unchanged ones. MappingGroupedEntries fills
 * grouped lists such as Unchanged.
 */
using LorlaNor.Core.Enums;

namespace LorlaNor.Core.Mapping.Orchestration
{
    /// <summary>A code-first mapping definition of a source plug-in.</summary>
    public interface IMappingDefinition
    {
        void Build(MappingBuilder builder);
    }

    public interface IMappingTreeOrchestrator
    {
        Task<MappingOrchestrationResult> RunAsync(bool testMode = false, bool allowDelete = false, int? projectId = null);
    }

    /// <summary>Collects the root nodes (with their children) a definition declares.</summary>
    public class MappingBuilder
    {
        private readonly List<MappingDefinitionNode> _roots = new();

        /// <summary>
        /// Roots exposes the live list, not a copy, so roots added after it is read still appear
        /// when it is enumerated.
        /// </summary>
        public IEnumerable<MappingDefinitionNode> Roots => _roots;

        /// <summary>
        /// Add does not check for a duplicate Key, and it returns the same node so the caller can
        /// keep building its Children.
        /// </summary>
        public MappingDefinitionNode Add(MappingDefinitionNode root)
        {
            _roots.Add(root);
            return root;
        }
    }

    public class MappingDefinitionNode
    {
        public string Key { get; set; }
        public SyncType? SyncType { get; set; }
        public Type SourceType { get; set; }
        public Type TargetType { get; set; }
        public MappingMode? Mode { get; set; }
        public string ParentFieldName { get; set; }
        public string SourceFieldName { get; set; }
        public string SourceAlias { get; set; }
        public string TargetAlias { get; set; }
        public string Condition { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Starts as an empty list, so a leaf node needs no setup and walking the tree never meets
        /// a null Children.
        /// </summary>
        public List<MappingDefinitionNode> Children { get; set; } = new();
    }

    public class MappingOrchestrationResult
    {
        public bool TestMode { get; set; }
        public List<string> Errors { get; set; } = new();
        public List<MappingValidationIssue> ValidationErrors { get; set; } = new();
        public List<MappingOrchestrationSkip> Skipped { get; set; } = new();
        /// <summary>
        /// The counts are separate properties; adding to the lists does not change them.
        /// </summary>
        public int SkippedCount { get; set; }
        public List<MappingOrchestrationItem> Created { get; set; } = new();
        public List<MappingOrchestrationItem> Updated { get; set; } = new();
        public List<MappingOrchestrationItem> Deleted { get; set; } = new();
        public int CreatedCount { get; set; }
        public int UpdatedCount { get; set; }
        public int DeletedCount { get; set; }
        /// <summary>
        /// Unchanged entries are grouped under a string key, e.g. through
        /// MappingGroupedEntries.Add.
        /// </summary>
        public Dictionary<string, List<string>> Unchanged { get; set; } = new();
        public int UnchangedCount { get; set; }
    }

    public class MappingValidationIssue
    {
        public string Code { get; set; }
        public string MappingKey { get; set; }
        public string Message { get; set; }
    }

    public class MappingOrchestrationSkip
    {
        public string MappingKey { get; set; }
        public string Reason { get; set; }
        public int? ProjectMethodID { get; set; }
    }

    public class MappingOrchestrationItem
    {
        public int ProjectMappingID { get; set; }
        public int ProjectMethodID { get; set; }
        public string MappingKey { get; set; }
        public string Description { get; set; }
    }

    public static class MappingGroupedEntries
    {
        /// <summary>
        /// The list for a key is created on first use. Add(groups, "A", "x") gives "A" → ["x"], and
        /// a later Add(groups, "A", "y") gives ["x", "y"]. Duplicate entries are kept, and a null
        /// groupKey throws from the dictionary.
        /// </summary>
        public static void Add(Dictionary<string, List<string>> groups, string groupKey, string entry)
        {
            if (!groups.TryGetValue(groupKey, out var list))
                groups[groupKey] = list = new List<string>();
            list.Add(entry);
        }
    }
}

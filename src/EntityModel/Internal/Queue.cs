/*
 * Queue entities. SourceQueue rows are change records numbered by QueueID. A TargetCursor is kept
 * per source/target binding pair, entity kind, context type and optional callback, and stores the
 * last QueueID that target processed.
 */
using LorlaNor.Core.Domain.Internal.Enums;
using LorlaNor.Core.Domain.Mongo;
using LorlaNor.Core.Entities;

namespace EntityModel.Internal
{
    /// <summary>A queued change of one source document, read by targets after their cursor.</summary>
    public class SourceQueue : IEntity
    {
        public long QueueID { get; set; }
        public string BusinessKey { get; set; }
        public int SourceProjectMethodBindingId { get; set; }
        public MongoEntityTypeEnum EntityName { get; set; }
        public QueueContextType ContextType { get; set; }
        public QueueOperationType OperationType { get; set; }
        public string ContextData { get; set; }
        public DateTime CreatedAt { get; set; }
        /// <summary>
        /// The callback id is also part of TargetCursor, so a separate cursor can exist for each
        /// callback.
        /// </summary>
        public int? ProjectMethodBindingCallbackID { get; set; }
    }

    public class TargetCursor
    {
        public int TargetCursorID { get; set; }
        public int SourceProjectMethodBindingId { get; set; }
        public int TargetProjectMethodBindingId { get; set; }
        public int ProjectMethodID { get; set; }
        public MongoEntityTypeEnum EntityName { get; set; }
        public QueueContextType ContextType { get; set; }
        public int? ProjectMethodBindingCallbackID { get; set; }
        /// <summary>
        /// A long, the same type as SourceQueue.QueueID it is compared against.
        /// </summary>
        public long LastProcessedQueueId { get; set; }
    }

    public class ExecutionResult
    {
        public int ExecutionResultID { get; set; }
    }
}

/*
 * Two delivery records keyed the same way: by project method, source and target binding ids,
 * ModelType and UniqueID. CheckList marks an item that reached a target. CheckListLog keeps a
 * failed send together with its queue operation, a callback flag and a resend counter. Because the
 * keys match, one item can be looked up in either record.
 */
using LorlaNor.Core.Domain.Internal.Enums;

namespace EntityModel.CheckList
{
    /// <summary>An item a target has received.</summary>
    public class CheckList
    {
        public int CheckListID { get; set; }
        public int ProjectMethodID { get; set; }
        public int SourceProjectMethodBindingId { get; set; }
        public int TargetProjectMethodBindingId { get; set; }
        /// <summary>
        /// Only CheckList carries TargetID; CheckListLog identifies the target solely through
        /// TargetProjectMethodBindingId.
        /// </summary>
        public int TargetID { get; set; }
        public DateTime CreatedAt { get; set; }
        public string UniqueID { get; set; }
        public string ModelType { get; set; }
        public bool ResendState { get; set; }
    }

    /// <summary>A failed send of an item to a target.</summary>
    public class CheckListLog
    {
        public int CheckListLogID { get; set; }
        public int ProjectMethodID { get; set; }
        public int SourceProjectMethodBindingId { get; set; }
        public int TargetProjectMethodBindingId { get; set; }
        public string ModelType { get; set; }
        public string UniqueID { get; set; }
        public QueueOperationType OperationType { get; set; }
        public bool IsCallback { get; set; }
        public bool ResendState { get; set; }
        public int ResendCount { get; set; }
    }
}

using LorlaNor.Core.Domain.Internal.Enums;

namespace LorlaNor.Core.Domain.Mongo.Entities
{
    /// <summary>A source record replicated into MongoDB, keyed per binding by its business key.</summary>
    [MongoDB.Bson.Serialization.Attributes.BsonIgnoreExtraElements(Inherited = true)]
    public class BaseEntityMongo
    {
        public string BusinessKey { get; set; }
        public string Hash { get; set; }
        public string TransactionId { get; set; }
        public int SourceProjectMethodBindingId { get; set; }
        public QueueOperationType OperationType { get; set; }
        public string ContextData { get; set; }
        public long QueueID { get; set; }
        public MongoEntityTypeEnum EntityName { get; set; }
        public QueueContextType ContextType { get; set; }
    }

    /// <summary>A document that may only be sent after the product it names.</summary>
    public interface IProductDependent
    {
        string ProductCode { get; }
    }

    /// <summary>The buckets one queue read sorts its documents into.</summary>
    public class FilterResult<T>
    {
        public List<T> ToSend { get; set; } = new();
        public List<T> EliminatedByCheckList { get; set; } = new();
        public List<T> EliminatedByCheckListLog { get; set; } = new();
        public List<T> WaitingForDependency { get; set; } = new();
        public List<T> AboutToExpireDependencyWaits { get; set; } = new();
    }
}

/*
 * Enumerations shared across the program: licence owner kinds, queue context and operation types,
 * request verbs, operation kinds, and the MongoDB document kinds.
 */
namespace LorlaNor.Core.Domain.Internal.Enums
{
    public enum LicenseOwnerType
    {
        /// <summary>
        /// Numbering starts at 1, so an unset LicenseOwnerType value of 0 matches no owner kind.
        /// </summary>
        Project = 1,
        ProjectMethodBinding = 2,
        Source = 3,
        SystemSettingSection = 4,
        SystemSettingGroup = 5
    }

    public enum QueueContextType
    {
        Normal,
        FullDataSync
    }

    public enum QueueOperationType
    {
        /// <summary>
        /// Insert is 0, so an unset QueueOperationType reads as Insert.
        /// </summary>
        Insert,
        Update,
        Delete
    }

    public enum RequestTypeName
    {
        Get,
        Post,
        Put,
        Delete
    }

    public enum OperationKind
    {
        Read,
        Write,
        Lookup
    }
}

namespace LorlaNor.Core.Domain.Mongo
{
    /// <summary>The kind of document kept in MongoDB; its name is stored in "SourceQueues"."EntityName".</summary>
    public enum MongoEntityTypeEnum
    {
        Product,
        Customer,
        Order,
        Stock,
        Price
    }
}

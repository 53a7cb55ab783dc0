/*
 * Service contracts for source plug-ins. ISourceHelper reads check-list data and pages filtered
 * queue documents for a source/target binding pair. It also writes source data into MongoDB and
 * stores execution results. IMappingEngine fills a target model from a source model.
 */
using EntityModel.Internal;
using LorlaNor.Core.Domain.Internal.Enums;
using LorlaNor.Core.Domain.Mongo;
using LorlaNor.Core.Domain.Mongo.Entities;

namespace LorlaNor.Core.Helper
{
    public interface ISourceHelper
    {
        Task<DateTime?> GetMaxCheckListCreatedAt(int projectMethodId, int? sourceProjectMethodBindingId = null);
        Task<List<string>> GetResendStateUniqueIdList(int projectMethodId, int? sourceProjectMethodBindingId = null);
        /// <summary>
        /// The result is sorted into FilterResult buckets; skip and take page the read, 100
        /// documents by default, and T must derive from BaseEntityMongo.
        /// </summary>
        Task<FilterResult<T>> GetFilteredMongoFromSourceQueueAsync<T>(int sourceProjectMethodBindingId, int targetProjectMethodBindingId,
            int projectMethodId, MongoEntityTypeEnum entityName, QueueContextType contextType, int? projectMethodBindingCallbackId = null,
            int skip = 0, int take = 100, int? targetId = null) where T : BaseEntityMongo;
        /// <summary>
        /// The source data comes from one of three inputs: a synchronous factory, an async factory
        /// or a ready list. Both factories take a single string argument.
        /// </summary>
        Task ApplySourceToMongoAsync<T>(int sourceProjectMethodBindingId, int projectMethodId, string currentTransactionId,
            bool isShouldRunFullDataSync, MongoEntityTypeEnum entityType, QueueContextType queueContextType,
            QueueOperationType? queueOperationType, Func<string, List<T>> sourceDataFactory,
            Func<string, Task<List<T>>> sourceDataFactoryAsync = null, List<T> sourceData = null) where T : BaseEntityMongo;
        Task InsertExecutionResultsAsync(List<ExecutionResult> results);
    }

    public interface IMappingEngine
    {
        Task<TargetModelType> MapAndFill<TSourceModelType, TargetModelType>(string descriptonParameter, TSourceModelType source, TargetModelType target);
    }

}

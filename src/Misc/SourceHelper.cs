/*
 * Moves source records through MongoDB and a relational SourceQueue table, and later reads them
 * back for sending to a target. ApplySourceToMongoAsync compares incoming records with stored
 * Mongo documents by BusinessKey and Hash, upserts inserts and changes in batches of 1000, and
 * adds one queue row per upserted document. GetFilteredMongoFromSourceQueueAsync pages the queue
 * past the target cursor, reloads the matching Mongo documents and sorts them, using CheckList and
 * CheckListLog, into send, eliminated and dependency-waiting lists; waits that are too old are
 * deleted from the queue. Full data sync is granted per binding through a shared cache dictionary
 * and a static claim map. Its cleanup is marked during the run and must later be run by
 * FinalizeFullDataSyncAsync or dropped by DiscardFullDataSync.
 */
using EntityModel.CheckList;
using EntityModel.Internal;
using Microsoft.CodeAnalysis.CSharp.Scripting;
using Microsoft.CodeAnalysis.Scripting;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using LorlaNor.Abstract;
using LorlaNor.Core;
using LorlaNor.Core.Domain.Internal.Enums;
using LorlaNor.Core.Domain.Mongo;
using LorlaNor.Core.Domain.Mongo.Entities;
using LorlaNor.Core.Entities;
using LorlaNor.Core.Extension;
using LorlaNor.Core.Helper;
using LorlaNor.Core.Infrastructure;
using LorlaNor.Core.Infrastructure.Mongo;
using LorlaNor.Core.Misc;
using LorlaNor.Services.SourceOperations;
using LorlaNor.Abstract.Shared;
using LorlaNor.Services;
using Global = LorlaNor.Abstract.Shared.Global;
namespace LorlaNor.Services.Misc
{
    /// <summary>
    /// Instance fields hold per-call repositories, while the full-sync claim map and its lock are
    /// static and shared by every instance; DependencyWaitCursorGuard and FullSyncCleanupGuard
    /// state is keyed by the strings and binding ids passed in.
    /// </summary>
    public class SourceHelper : ISourceHelper
    {
        #region Class Variables Start

        private ScriptRunner<object> _uniqueScriptRunner;
        private ScriptRunner<object> _checkScriptRunner;
        private readonly IQueryRepository<CheckList> _CheckListDatabase;
        private readonly IQueryRepository<CheckListLog> _CheckListLogsDatabase;
        private readonly IQueryRepository<ProjectMethod> _ProjectMethodDatabase;
        private readonly IQueryRepository<ProjectMethodType> _ProjectMethodTypeDatabase;
        private readonly IAdminRedisCacheService _adminRedisCacheService;
        private readonly IQueryRepository<SourceQueue> _SourceQueueDatabase;
        private readonly IQueryRepository<ExecutionResult> _ExecutionResultDatabase;
        private readonly IQueryRepository<TargetCursor> _TargetCursorDatabase;
        private readonly IRedisCacheService _redisCacheService;
        private readonly IMongoRepository _mongoRepository;
        private Type MethodReturnType { get; set; }
        private ProjectMethodInfoModel PrjMethod { get; set; }
        private Global _global = new Global();
        private System.Reflection.FieldInfo _fieldInfo = null;
        private object _instance = null;
        private bool _isDict = false;

        private const int DependencyWaitExpireDays = 5;     // 5 gün boyunca hedef sisteme gönderilemeyen "dependency-wait" kayıtlar loglanıp kuyruktan düşürülür
        private const int DependencyWaitWarnAfterDays = 3;  // 3 günü geçen bekleyen kayıtlar için uyarı loglanır
        #endregion Class Variables End

        /// <summary>
        /// The injected CheckList and CheckListLog repositories are stored here, but the two static
        /// or scoped helpers below resolve their own copies from a fresh service scope.
        /// </summary>
        public SourceHelper(IQueryRepository<CheckList> CheckListDatabase,
            IQueryRepository<CheckListLog> CheckListLogsDatabase,
            IQueryRepository<ProjectMethod> ProjectMethodDatabase,
            IQueryRepository<ProjectMethodType> ProjectMethodTypeDatabase,
            IQueryRepository<SourceQueue> sourceQueueDatabase,
            IQueryRepository<ExecutionResult> executionResultDatabase,
            IQueryRepository<TargetCursor> targetCursorDatabase,
            IRedisCacheService redisCacheService,
            IMongoRepository mongoRepository)
        {
            _CheckListDatabase = CheckListDatabase;
            _CheckListLogsDatabase = CheckListLogsDatabase;
            _ProjectMethodDatabase = ProjectMethodDatabase;
            _ProjectMethodTypeDatabase = ProjectMethodTypeDatabase;
            _SourceQueueDatabase = sourceQueueDatabase;
            _ExecutionResultDatabase = executionResultDatabase;
            _TargetCursorDatabase = targetCursorDatabase;
            _redisCacheService = redisCacheService;
            _mongoRepository = mongoRepository;
        }

        #region Functions Start

        /// <summary>
        /// Belirtilen ProjectMethodId için checklist oluşturulma tarihini döner.
        /// SourceProjectMethodBindingId verilirse o binding'e ait en son CreatedAt değeri döner;
        /// verilmezse her UniqueID için en erken CreatedAt alınır ve bunların en büyüğü döner.
        /// Kayıt yoksa null döner.
        /// </summary>
        public async Task<DateTime?> GetMaxCheckListCreatedAt(int projectMethodId, int? sourceProjectMethodBindingId = null)
        {
            var query = _CheckListDatabase.Table.Where(x => x.ProjectMethodID == projectMethodId);

            if (sourceProjectMethodBindingId.HasValue)
            {
                query = query.Where(x => x.SourceProjectMethodBindingId == sourceProjectMethodBindingId.Value);
                // The cast to DateTime? makes MaxAsync return null for an empty match instead of
                // throwing, which gives the documented null result.
                return await query.Select(x => (DateTime?)x.CreatedAt).MaxAsync();
            }

            // Without a binding, each UniqueID counts by its first creation time; for example key
            // A created on day 1 and day 3 and key B on day 2 give minimums 1 and 2, so the result
            // is day 2.
            var earliestPerLogicalKey = await query
                .GroupBy(x => x.UniqueID)
                .Select(g => g.Min(x => x.CreatedAt))
                .ToListAsync();

            // Max on an empty list throws, so the empty case is handled first and returns null.
            return earliestPerLogicalKey.Count == 0 ? (DateTime?)null : earliestPerLogicalKey.Max();
        }

        /// <summary>
        /// ResendState işaretli checklist kayıtlarının benzersiz UniqueID listesini döner.
        /// </summary>
        public async Task<List<string>> GetResendStateUniqueIdList(int projectMethodId, int? sourceProjectMethodBindingId = null)
        {
            var query = _CheckListDatabase.Table.Where(x => x.ProjectMethodID == projectMethodId && x.ResendState);
            if (sourceProjectMethodBindingId.HasValue)
                query = query.Where(x => x.SourceProjectMethodBindingId == sourceProjectMethodBindingId.Value);

            // A UniqueID can appear on several checklist rows, so Distinct keeps each key once.
            return await query.Select(x => x.UniqueID).Distinct().ToListAsync();
        }

        /// <summary>
        /// Verilen BusinessKey'ler arasından yeniden gönderilmek üzere işaretlenmiş (ResendState) kayıtları
        /// insert ve update anahtarları olarak ayırır.
        /// </summary>
        private static async Task<(HashSet<string> InsertKeys, HashSet<string> UpdateKeys)> GetResendMarkedKeysAsync<T>(
            int projectMethodId,
            int sourceProjectMethodBindingId,
            HashSet<string> fetchedBusinessKeys)
            where T : BaseEntityMongo
        {
            // An empty key set returns two empty sets without opening a scope or querying.
            if (fetchedBusinessKeys.Count == 0)
                return (new HashSet<string>(), new HashSet<string>());

            var modelType = typeof(T).Name;
            // The method is static and cannot use the instance repositories, so it resolves them
            // from a new scope that is disposed when the method returns.
            using var scope = EngineContext.Current.Resolve<IServiceScopeFactory>().CreateScope();
            var checkListDb = scope.ServiceProvider.GetRequiredService<IQueryRepository<CheckList>>();
            var checkListLogDb = scope.ServiceProvider.GetRequiredService<IQueryRepository<CheckListLog>>();

            // Any resend-marked CheckList row counts as an insert key, whatever operation first
            // created it.
            var resendCheckListKeys = await checkListDb.Table
                .Where(x => x.ProjectMethodID == projectMethodId &&
                            x.SourceProjectMethodBindingId == sourceProjectMethodBindingId &&
                            x.ModelType == modelType &&
                            x.ResendState &&
                            fetchedBusinessKeys.Contains(x.UniqueID))
                .Select(x => x.UniqueID)
                .ToListAsync();

            var resendLogs = await checkListLogDb.Table
                .Where(x => x.ProjectMethodID == projectMethodId &&
                            x.SourceProjectMethodBindingId == sourceProjectMethodBindingId &&
                            x.ModelType == modelType &&
                            x.ResendState &&
                            fetchedBusinessKeys.Contains(x.UniqueID))
                .Select(x => new { x.UniqueID, x.OperationType })
                .ToListAsync();

            // Insert keys are the checklist resend keys plus log resend rows whose operation was
            // Insert.
            var insertKeys = resendCheckListKeys
                .Concat(resendLogs.Where(x => x.OperationType == QueueOperationType.Insert).Select(x => x.UniqueID))
                .ToHashSet();
            // Update keys come from non-Insert log rows and leave out any key already in the
            // insert set, so a key never ends up in both; a key marked in the checklist and logged
            // as an update is treated only as an insert.
            var updateKeys = resendLogs
                .Where(x => x.OperationType != QueueOperationType.Insert)
                .Select(x => x.UniqueID)
                .Where(k => !insertKeys.Contains(k))
                .ToHashSet();

            return (insertKeys, updateKeys);
        }

        /// <summary>
        /// SourceQueue kuyruğundan sıradaki kayıtları okur, ilgili Mongo verisini yükler ve
        /// hedef sisteme gönderilecek, elenen ve bağımlılık bekleyen kayıtlar olarak ayırır.
        /// </summary>
        public async Task<FilterResult<T>> GetFilteredMongoFromSourceQueueAsync<T>(
            int sourceProjectMethodBindingId,
            int targetProjectMethodBindingId,
            int projectMethodId,
            MongoEntityTypeEnum entityName,
            QueueContextType contextType,
            int? projectMethodBindingCallbackId = null,
            int skip = 0,
            int take = 100,
            int? targetId = null)
            where T : BaseEntityMongo
        {
            // Returns:
            //  - ToSend:                  hedef sisteme gidecek item'lar
            //  - EliminatedByCheckList... : zaten gönderilmiş ya da çok kez denenmiş olduğu için elenenler
            //  - WaitingForDependency:    bağlı olduğu ürün hedefe henüz gönderilmemiş item'lar
            var cursorGuardKey = DependencyWaitCursorGuard.BuildKey(
                projectMethodId, sourceProjectMethodBindingId, targetProjectMethodBindingId, entityName, contextType);

            // İlk sayfada yeni bir okuma geçişi başlatılır
            if (skip == 0) DependencyWaitCursorGuard.BeginReadPass(cursorGuardKey);

            // Rows this pass deleted no longer stand before the offset, so it is lowered by their count.
            var sourceQueues = await GetSourceQueueItemsAsync(
                sourceProjectMethodBindingId, targetProjectMethodBindingId, projectMethodId, entityName, contextType, projectMethodBindingCallbackId,
                skip - DependencyWaitCursorGuard.DeletedInPass(cursorGuardKey), take);
            // An empty page returns an empty result and reports nothing to the cursor guard.
            if (sourceQueues.Count == 0) return new FilterResult<T>();

            var mongoItems = await LoadMongoEntitiesFromQueuesAsync<T>(sourceQueues, sourceProjectMethodBindingId);
            // In FullDataSync context every loaded document is returned for sending, with no
            // checklist, log or dependency filtering and no expiry.
            if (contextType == QueueContextType.FullDataSync) return new FilterResult<T>() { ToSend = mongoItems };

            // targetId only matters for product-dependent types; the filter splits the page into
            // four disjoint lists.
            var result = await FilterForSendingAsync(mongoItems, projectMethodId, sourceProjectMethodBindingId, targetProjectMethodBindingId, targetId);

            // Bağımlılık süre aşımı: SourceQueue.CreatedAt'e göre
            //   >= 5 gün: kuyruktan silinip loglanır (WaitingForDependency'den çıkarılır)
            //   >= 3 gün: silme eşiğine yaklaştığı loglanır
            if (result.WaitingForDependency.Count > 0)
                await ExpireStaleDependencyWaitsAsync(result, sourceQueues, entityName, cursorGuardKey);

            // Hâlâ bağımlılık bekleyen kayıt varsa en küçük QueueID guard'a bildirilir
            if (result.WaitingForDependency.Count > 0)
                DependencyWaitCursorGuard.ReportWaiting(
                    cursorGuardKey,
                    result.WaitingForDependency.Min(x => x.QueueID));

            // Items flagged as about to expire also stay in WaitingForDependency.
            return result;
        }

        /// <summary>
        /// Ages each waiting item by the CreatedAt of its queue row. It deletes rows that have
        /// reached the expire threshold, removes their items from the waiting list and notes the
        /// deletion count on the cursor guard so the next page's offset stays correct.
        /// </summary>
        private async Task ExpireStaleDependencyWaitsAsync<T>(FilterResult<T> result, List<SourceQueue> sourceQueues, MongoEntityTypeEnum entityName, string cursorGuardKey)
            where T : BaseEntityMongo
        {
            // BusinessKey başına en son (en büyük QueueID'li) kuyruk satırı
            var queueByBusinessKey = sourceQueues
                .GroupBy(q => q.BusinessKey)
                .ToDictionary(g => g.Key, g => g.OrderByDescending(q => q.QueueID).First());

            // Local time is used because queue rows are stamped with DateTime.Now when they are
            // added in ApplySourceToMongoAsync.
            var now = DateTime.Now;
            var expiredItems = new List<T>();
            var expiredQueueRows = new List<SourceQueue>();

            foreach (var item in result.WaitingForDependency)
            {
                // A waiting item with no matching queue row on this page is left waiting
                // untouched.
                if (!queueByBusinessKey.TryGetValue(item.BusinessKey, out var queueRow))
                    continue;

                // CreatedAt yoksa yaş hesaplanamaz; kayıt beklemeye devam eder.
                if (queueRow.CreatedAt == default)
                    continue;

                // For example, a row created 4.5 days ago is at least 3 but under 5 days old, so
                // it is only flagged; at 5.0 days it is expired.
                var ageDays = (now - queueRow.CreatedAt).TotalDays;
                if (ageDays >= DependencyWaitExpireDays) { expiredItems.Add(item); expiredQueueRows.Add(queueRow); }
                else if (ageDays >= DependencyWaitWarnAfterDays) result.AboutToExpireDependencyWaits.Add(item);
            }

            if (expiredQueueRows.Count > 0)
            {
                // The queue rows are deleted before the guard is told, so the count reported
                // matches rows that are actually gone.
                await _SourceQueueDatabase.BulkDelete(expiredQueueRows);
                DependencyWaitCursorGuard.ReportDeleted(cursorGuardKey, expiredQueueRows.Count);

                foreach (var item in expiredItems)
                {
                    // Removing expired items here keeps them out of the minimum QueueID that the
                    // caller reports as still waiting.
                    result.WaitingForDependency.Remove(item);
                    Log.Logger.Warning(
                        "{EntityName} kaydi ({BusinessKey}) - bagli oldugu urun {ExpireDays} gundur hedefe gonderilmedigi icin kuyruktan dusuruldu.",
                        entityName, item.BusinessKey, DependencyWaitExpireDays);
                }
            }

            // One summary line is logged per page call, not one per item.
            if (result.AboutToExpireDependencyWaits.Count > 0)
            {
                Log.Logger.Information(
                    "{EntityName}: {Count} kayit, bagli oldugu urun {WarnDays}+ gundur gonderilmedigi icin silme esigine yaklasiyor ({ExpireDays} gunde silinecek).",
                    entityName, result.AboutToExpireDependencyWaits.Count, DependencyWaitWarnAfterDays, DependencyWaitExpireDays);
            }
        }

        /// <summary>
        /// Source replication sonucunda gelen veriyi MongoDB'ye uygular ve SourceQueue kuyruğuna ekler.
        /// </summary>
        public async Task ApplySourceToMongoAsync<T>(
            int sourceProjectMethodBindingId,
            int projectMethodId,
            string? currentTransactionId,
            bool isShouldRunFullDataSync,
            MongoEntityTypeEnum entityType,
            QueueContextType queueContextType,
            QueueOperationType? queueOperationType,
            Func<string?, List<T>>? sourceDataFactory,
            Func<string?, Task<List<T>>>? sourceDataFactoryAsync = null,
            List<T>? sourceData = null)
            where T : BaseEntityMongo
        {
            // transactionId stays null unless full sync was requested and granted for this
            // binding; a null currentTransactionId also yields null.
            var transactionId = isShouldRunFullDataSync ? ShouldRunFullDataSync(sourceProjectMethodBindingId, currentTransactionId) : null;

            // Stamps the run's transaction id onto caller-supplied data; a null sourceData stays
            // null and becomes an empty list below.
            List<T>? GetSourceDataWithTransactionId()
            {
                sourceData?.ForEach(q => q.TransactionId = transactionId);
                return sourceData;
            }

            // The source is chosen in order: async factory, then sync factory, then sourceData,
            // and a null result becomes an empty list.
            var list = (sourceDataFactoryAsync != null
                ? await sourceDataFactoryAsync(transactionId)
                : sourceDataFactory != null ? sourceDataFactory(transactionId) : GetSourceDataWithTransactionId()) ?? [];

            try
            {
                // A failure here is only logged, so the records go on unchanged instead of
                // stopping the run.
                await SourceExtensions.SetToErpConditions(list, projectMethodId);
            }
            catch (Exception ex)
            {
                Log.Logger.Warning(ex, "SetToErpConditions uygulanamadı, liste ham haliyle devam ediyor.");
            }

            // Mongo'daki mevcut (BusinessKey, Hash) çiftleriyle karşılaştırılarak yeni ve değişen kayıtlar ayrılır.
            var uniqueList = list.Select(x => (x.BusinessKey, x.Hash)).ToHashSet();
            var collectionName = await _mongoRepository.GetCollectionName<T>();
            // Only (BusinessKey, Hash) pairs of this binding's stored documents whose key is in
            // the incoming list are fetched.
            var inDbList = await _mongoRepository.GetAsync<(string, string), T>(
                collectionName,
                q => new ValueTuple<string, string>(q.BusinessKey, q.Hash),
                q => uniqueList.Select(k => k.Item1).Contains(q.BusinessKey) && q.SourceProjectMethodBindingId == sourceProjectMethodBindingId);
            var inDbSet = inDbList.ToHashSet();
            var inDbBusinessKeySet = inDbList.Select(x => x.Item1).ToHashSet();

            // Resend marks override the hash comparison below, forcing an insert or update even
            // for unchanged data.
            var (resendInsertKeys, resendUpdateKeys) = await GetResendMarkedKeysAsync<T>(
                projectMethodId, sourceProjectMethodBindingId, list.Select(x => x.BusinessKey).ToHashSet());

            // A record is an insert when its key is not stored yet or it is marked for resend as
            // an insert.
            var insertItems = list
                .Where(x => !inDbBusinessKeySet.Contains(x.BusinessKey) || resendInsertKeys.Contains(x.BusinessKey))
                .ToList();
            // A record is an update when its key is stored, it is not a resend insert, and either
            // its hash differs or it is marked for resend as an update; for example stored hash h1
            // and incoming h2 gives an update, while incoming h1 with no mark gives neither.
            var updateItems = list
                .Where(x => inDbBusinessKeySet.Contains(x.BusinessKey) &&
                            !resendInsertKeys.Contains(x.BusinessKey) &&
                            (!inDbSet.Contains((x.BusinessKey, x.Hash)) || resendUpdateKeys.Contains(x.BusinessKey)))
                .ToList();
            insertItems.ForEach(x => x.OperationType = QueueOperationType.Insert);
            updateItems.ForEach(x => x.OperationType = QueueOperationType.Update);

            // The transaction id is set on the whole list before any upsert, so changed and
            // unchanged documents both carry this run's id.
            if (transactionId != null)
                list.ForEach(q => q.TransactionId = transactionId);

            List<T> listFilteredWithMongoUniqueID = [.. insertItems, .. updateItems];

            if (listFilteredWithMongoUniqueID.Count > 0)
            {
                var targetCollectionName = await _mongoRepository.GetCollectionName<T>();
                // Ceiling division: 2500 records give (2500 + 999) / 1000 = 3 batches of 1000,
                // 1000 and 500.
                var batchCount = (listFilteredWithMongoUniqueID.Count + 999) / 1000;
                for (int batchIndex = 0; batchIndex < batchCount; batchIndex++)
                {
                    var batch = listFilteredWithMongoUniqueID.Skip(batchIndex * 1000).Take(1000).ToList();
                    // Documents are matched on BusinessKey plus SourceProjectMethodBindingId, the
                    // same pair the queue reader and loader use.
                    await _mongoRepository.BulkUpsertDocumentsAsync(targetCollectionName, batch, x => new { x.BusinessKey, x.SourceProjectMethodBindingId });

                    var sourceQueues = new List<SourceQueue>();
                    foreach (var q in batch)
                    {
                        // A document's own binding id is used unless it is 0, and an explicit
                        // queueOperationType overrides the per-record Insert or Update.
                        var item = new SourceQueue()
                        {
                            BusinessKey = q.BusinessKey,
                            SourceProjectMethodBindingId = q.SourceProjectMethodBindingId != 0 ? q.SourceProjectMethodBindingId : sourceProjectMethodBindingId,
                            EntityName = entityType,
                            ContextType = queueContextType,
                            OperationType = queueOperationType ?? q.OperationType,
                            ContextData = q.ContextData,
                        };
                        // This timestamp is what ExpireStaleDependencyWaitsAsync later ages
                        // against its 3- and 5-day thresholds.
                        item.CreatedAt = DateTime.Now;
                        sourceQueues.Add(item);
                    }

                    if (sourceQueues.Count == 0)
                        return;

                    try
                    {
                        // A failed add is logged with the batch position and up to 10 keys, then
                        // rethrown; this batch's Mongo upsert and every earlier batch have already
                        // been written.
                        await _SourceQueueDatabase.BulkAdd(sourceQueues);
                    }
                    catch (Exception ex)
                    {
                        var sampleKeys = string.Join(
                            ", ",
                            sourceQueues.Take(10).Select(q => q.BusinessKey));
                        Log.Logger.Error(
                            ex,
                            "SourceQueue BulkAdd başarısız. Batch: {BatchIndex}/{BatchCount}, Kayıt sayısı: {Count}, SourceProjectMethodBindingId: {SourceId}, EntityType: {EntityType}, İlk 10 BusinessKey: {Keys}",
                            batchIndex + 1,
                            batchCount,
                            sourceQueues.Count,
                            sourceProjectMethodBindingId,
                            entityType,
                            sampleKeys);
                        throw;
                    }
                }
            }

            // Runs without a granted full-sync transaction stop here, as does an empty list.
            if (transactionId == null || list.Count == 0)
                return;

            // Değişmeyen kayıtlar da bu çalışmanın TransactionID'siyle yazılır; böylece temizlemede silinmezler.
            var changedKeys = listFilteredWithMongoUniqueID.Select(x => x.BusinessKey).ToHashSet();
            // Unchanged records are upserted too, only to carry the new transaction id, so the
            // deferred cleanup does not delete them; they get no queue rows.
            var unchangedItems = list.Where(x => !changedKeys.Contains(x.BusinessKey)).ToList();
            if (unchangedItems.Count > 0)
            {
                var unchangedCollectionName = await _mongoRepository.GetCollectionName<T>();
                for (int i = 0; i < (unchangedItems.Count + 999) / 1000; i++)
                {
                    var chunk = unchangedItems.Skip(i * 1000).Take(1000).ToList();
                    await _mongoRepository.BulkUpsertDocumentsAsync(unchangedCollectionName, chunk, x => new { x.BusinessKey, x.SourceProjectMethodBindingId });
                }
            }

            // Bu binding'in başka TransactionID'li eski kayıtlarının silinmesi, full sync bitiminde çalışmak üzere işaretlenir.
            var cleanupCollectionName = await _mongoRepository.GetCollectionName<T>();
            // The id values are copied into locals that the deferred lambda captures.
            var runTransactionId = transactionId;
            var bindingId = sourceProjectMethodBindingId;
            // The delete removes this binding's documents whose TransactionId differs from this
            // run's; it only runs when FinalizeFullDataSyncAsync is called, and
            // DiscardFullDataSync drops it.
            FullSyncCleanupGuard.Mark(bindingId, typeof(T).Name,
                async () => await _mongoRepository.DeleteDocumentsAsync<T>(cleanupCollectionName,
                    q => q.SourceProjectMethodBindingId == bindingId && q.TransactionId != runTransactionId));
        }

        public async Task InsertExecutionResultsAsync(List<ExecutionResult> results)
        {
            // Null or empty input is a no-op.
            if (results == null || results.Count == 0)
                return;

            await _ExecutionResultDatabase.BulkAdd(results);
        }

        /// <summary>
        /// Maps a source binding id to the transaction id that won full sync, so later calls in the
        /// same run are granted without checking the cache again.
        /// </summary>
        private static readonly ConcurrentDictionary<int, string> _claimedFullSyncRuns = new();
        /// <summary>
        /// Serializes the read-modify-write of the shared cache dictionary within this process.
        /// </summary>
        private static readonly Lock _fullSyncFlagLock = new();

        /// <summary>Binding için üstlenilen full sync kaydını kaldırır ve işaretlenmiş temizleme işini çalıştırır.</summary>
        public static Task FinalizeFullDataSyncAsync(int sourceProjectMethodBindingId)
        {
            // The claim is removed before cleanup runs, so the next run for this binding must pass
            // the cache gate again.
            _claimedFullSyncRuns.TryRemove(sourceProjectMethodBindingId, out _);
            return FullSyncCleanupGuard.RunAndClearAsync(sourceProjectMethodBindingId);
        }

        /// <summary>Binding için üstlenilen full sync kaydını kaldırır ve işaretlenmiş temizleme işini çalıştırmadan iptal eder.</summary>
        public static void DiscardFullDataSync(int sourceProjectMethodBindingId)
        {
            _claimedFullSyncRuns.TryRemove(sourceProjectMethodBindingId, out _);
            // Drops the claim and the marked cleanup without deleting any documents.
            FullSyncCleanupGuard.Discard(sourceProjectMethodBindingId);
        }

        /// <summary>Binding için full data sync'in çalışıp çalışmayacağına karar verir.
        /// Bu TransactionID binding için zaten üstlenildiyse aynen döner. Aksi halde Redis'teki işaretin süresi
        /// dolmuşsa (ya da hiç yoksa) işaret 1 gün sonrasına kurulur, TransactionID üstlenilir ve döner;
        /// süre dolmamışsa null döner.</summary>
        private string? ShouldRunFullDataSync(int sourceProjectMethodBindingId, string? currentTransactionId)
        {
            var currentTime = DateTime.UtcNow;
            // Re-entry with the already claimed transaction id returns at once, so every entity
            // type synced in one run gets the same id.
            if (!string.IsNullOrEmpty(currentTransactionId) && _claimedFullSyncRuns.TryGetValue(sourceProjectMethodBindingId, out var claimed) && claimed == currentTransactionId)
            {
                return currentTransactionId;
            }

            // One shared dictionary keyed by source binding id holds the next allowed full-sync
            // time for every binding. It is read and written back whole, so the read and the write
            // are made under one lock, and no call drops another binding's new entry.
            using var flagScope = _fullSyncFlagLock.EnterScope();
            // A missing cache entry starts a new empty dictionary, so the first binding ever seen
            // is granted.
            if (!_redisCacheService.TryGetValue("LogoTigerFullDataSyncSetting", out Dictionary<int, DateTime> lastFlagDict))
            {
                lastFlagDict = new Dictionary<int, DateTime>();
            }

            var nextAllowedFullSyncTime = currentTime.AddDays(1);

            // For example, with no entry or a stored time at or before now, the entry is set to
            // now plus one day and the id is granted; a different transaction within those 24
            // hours finds a later time and gets null.
            if (!lastFlagDict.TryGetValue(sourceProjectMethodBindingId, out DateTime lastFlag) || lastFlag <= currentTime)
            {
                lastFlagDict[sourceProjectMethodBindingId] = nextAllowedFullSyncTime;
                _redisCacheService.Set("LogoTigerFullDataSyncSetting", lastFlagDict);
                // A null or empty transaction id is not recorded as a claim, and that same value
                // is returned.
                if (!string.IsNullOrEmpty(currentTransactionId))
                    _claimedFullSyncRuns[sourceProjectMethodBindingId] = currentTransactionId;
                return currentTransactionId;
            }

            return null;
        }

        /// <summary>
        /// Cursor'da kalınan QueueID'den sonraki kuyruk satırlarını, BusinessKey başına en son satır olacak şekilde sayfalı çeker.
        /// </summary>
        private async Task<List<SourceQueue>> GetSourceQueueItemsAsync(
          int sourceProjectMethodBindingId,
          int targetProjectMethodBindingId,
          int projectMethodId,
          MongoEntityTypeEnum entityName,
          QueueContextType contextType,
          int? projectMethodBindingCallbackId,
          int skip = 0,
          int take = 100)
        {
            var cursor = (await _TargetCursorDatabase.GetFilter(x =>
                x.SourceProjectMethodBindingId == sourceProjectMethodBindingId &&
                x.TargetProjectMethodBindingId == targetProjectMethodBindingId &&
                x.ProjectMethodID == projectMethodId &&
                x.EntityName == entityName &&
                x.ContextType == contextType &&
                x.ProjectMethodBindingCallbackID == projectMethodBindingCallbackId)).FirstOrDefault();

            // With no cursor row the reader starts from QueueID 0, so the whole queue for this key
            // is eligible.
            var lastProcessedQueueId = cursor?.LastProcessedQueueId ?? 0;

            // A callback id selects rows with that callback; without one, only rows with a NULL
            // callback are read, so the two streams never mix.
            if (projectMethodBindingCallbackId.HasValue)
            {
                // The inner query keeps the highest QueueID per BusinessKey above the cursor, and
                // the join returns that full row; for example key K at QueueIDs 5 and 9 with
                // cursor 3 yields only row 9. Enums are passed as their names, as text, and
                // OFFSET/FETCH pages the result in QueueID order.
                return await _SourceQueueDatabase.FromSqlRawAsync(@"
                SELECT q.*
                FROM ""SourceQueues"" q
                INNER JOIN (
                    SELECT ""BusinessKey"", MAX(""QueueID"") AS ""MaxQueueID""
                    FROM ""SourceQueues""
                    WHERE ""SourceProjectMethodBindingId"" = {0}
                      AND ""EntityName""     = {1}
                      AND ""ContextType""    = {2}
                      AND ""ProjectMethodBindingCallbackID"" = {6}
                      AND ""QueueID""        > {3}
                    GROUP BY ""BusinessKey""
                ) latest ON q.""QueueID"" = latest.""MaxQueueID""
                ORDER BY q.""QueueID""
                OFFSET {4} ROWS FETCH NEXT {5} ROWS ONLY",
                sourceProjectMethodBindingId,
                entityName.ToString(),
                contextType.ToString(),
                lastProcessedQueueId,
                skip,
                take,
                projectMethodBindingCallbackId.Value);
            }

            return await _SourceQueueDatabase.FromSqlRawAsync(@"
                SELECT q.*
                FROM ""SourceQueues"" q
                INNER JOIN (
                    SELECT ""BusinessKey"", MAX(""QueueID"") AS ""MaxQueueID""
                    FROM ""SourceQueues""
                    WHERE ""SourceProjectMethodBindingId"" = {0}
                      AND ""EntityName""     = {1}
                      AND ""ContextType""    = {2}
                      AND ""ProjectMethodBindingCallbackID"" IS NULL
                      AND ""QueueID""        > {3}
                    GROUP BY ""BusinessKey""
                ) latest ON q.""QueueID"" = latest.""MaxQueueID""
                ORDER BY q.""QueueID""
                OFFSET {4} ROWS FETCH NEXT {5} ROWS ONLY",
            sourceProjectMethodBindingId,
            entityName.ToString(),
            contextType.ToString(),
            lastProcessedQueueId,
            skip,
            take);
        }

        /// <summary>
        /// Loads this binding's Mongo documents for the queued keys and copies the queue row's id,
        /// entity, context, operation and context data onto each one; queue rows with no stored
        /// document produce no item.
        /// </summary>
        private async Task<List<T>> LoadMongoEntitiesFromQueuesAsync<T>(
            List<SourceQueue> sourceQueues, int sourceProjectMethodBindingId) where T : BaseEntityMongo
        {
            var keys = sourceQueues.Select(q => q.BusinessKey).ToHashSet();
            if (keys.Count == 0) return [];

            // ToDictionary throws on duplicate keys; the queue reader returns one row per
            // BusinessKey, so each key is unique here.
            var queueByBusinessKey = sourceQueues.ToDictionary(q => q.BusinessKey, q => q);
            var collectionName = await _mongoRepository.GetCollectionName<T>();

            var mongoItems = await _mongoRepository.GetAsync<T>(
                collectionName,
                x => keys.Contains(x.BusinessKey) && x.SourceProjectMethodBindingId == sourceProjectMethodBindingId);

            foreach (var item in mongoItems)
            {
                var q = queueByBusinessKey[item.BusinessKey];
                item.QueueID = q.QueueID;
                item.EntityName = q.EntityName;
                item.ContextType = q.ContextType;
                item.OperationType = q.OperationType;
                item.ContextData = q.ContextData;
            }

            return mongoItems.ToList();
        }

        /// <summary>
        /// Kayıtları ayırır: checklist'te zaten gönderilmiş insert'ler, log'da 3 veya daha fazla kez
        /// yeniden denenmiş olanlar ve bağlı olduğu ürünü hedefe henüz gönderilmemiş olanlar elenir;
        /// kalanlar gönderilecekler listesine girer.
        /// </summary>
        private async Task<FilterResult<T>> FilterForSendingAsync<T>(List<T> items, int projectMethodId,
            int sourceProjectMethodBindingId, int targetProjectMethodBindingId, int? targetId = null)
            where T : BaseEntityMongo
        {
            var result = new FilterResult<T>();
            // Null or empty input gives an empty result with no queries.
            if (items == null || items.Count == 0) return result;
            var modelType = typeof(T).Name;
            using var scope = EngineContext.Current.Resolve<IServiceScopeFactory>().CreateScope();
            var checkListDb = scope.ServiceProvider.GetRequiredService<IQueryRepository<CheckList>>();
            var checkListLogDb = scope.ServiceProvider.GetRequiredService<IQueryRepository<CheckListLog>>();

            // Only Insert items are checked against the checklist; updates always pass this first
            // step.
            var insertKeys = items.Where(x => x.OperationType == QueueOperationType.Insert)
                                 .Select(x => x.BusinessKey).ToHashSet();
            var allKeys = items.Select(x => x.BusinessKey).ToHashSet();

            var eliminatedByCheckList = new HashSet<string>();
            if (insertKeys.Count > 0)
            {
                // A non-resend checklist row for the same method, both bindings and model type
                // means the insert was already sent to this target.
                var alreadySent = await checkListDb.Table
                    .Where(x => x.ProjectMethodID == projectMethodId &&
                                x.SourceProjectMethodBindingId == sourceProjectMethodBindingId &&
                                x.TargetProjectMethodBindingId == targetProjectMethodBindingId &&
                                x.ModelType == modelType &&
                                x.ResendState == false &&
                                insertKeys.Contains(x.UniqueID))
                    .Select(x => x.UniqueID)
                    .ToListAsync();
                eliminatedByCheckList = alreadySent.ToHashSet();
            }

            // Log tablosunda ResendState=false ve ResendCount >= 3 olan kayıtlar elenir.
            var maxRetried = await checkListLogDb.Table
                .Where(x => x.ProjectMethodID == projectMethodId &&
                            x.SourceProjectMethodBindingId == sourceProjectMethodBindingId &&
                            x.TargetProjectMethodBindingId == targetProjectMethodBindingId &&
                            x.ModelType == modelType &&
                            x.IsCallback == false &&
                            x.ResendState == false &&
                            x.ResendCount >= 3 &&
                            allKeys.Contains(x.UniqueID))
                .Select(x => x.UniqueID)
                .ToListAsync();
            var eliminatedByLog = maxRetried.ToHashSet();

            // Ürüne bağımlı (IProductDependent) entity'lerde, ürün kodu bu hedef için checklist'te
            // "Product" olarak kayıtlı değilse kayıt bağımlılık bekleyenlere alınır.
            var waitingForDependencyProductCodes = new HashSet<string>();
            // The dependency check applies only when T implements IProductDependent.
            if (typeof(IProductDependent).IsAssignableFrom(typeof(T)))
            {
                // Without a target id the check is skipped and every such item can reach ToSend.
                if (targetId is null)
                {
                    Log.Logger.Warning("{ModelType} IProductDependent uyguluyor ama targetId verilmedi; ürün bağımlılık kontrolü atlandı. Hedef sistem henüz gönderilmemiş bir ürüne ait kayıt görebilir.", modelType);
                }
                else
                {
                    // Items already eliminated are left out, and items with an empty product code
                    // never wait.
                    var candidateProductCodes = items
                        .Where(x => !eliminatedByCheckList.Contains(x.BusinessKey) && !eliminatedByLog.Contains(x.BusinessKey))
                        .Cast<IProductDependent>()
                        .Select(x => x.ProductCode)
                        .Where(pc => !string.IsNullOrEmpty(pc))
                        .ToHashSet();

                    if (candidateProductCodes.Count > 0)
                    {
                        // A product counts as sent when any CheckList row of model type Product
                        // for this TargetID has the code as its UniqueID, whatever its method or
                        // bindings.
                        var sentProductCodes = await checkListDb.Table
                            .Where(x => x.ModelType == "Product" && x.TargetID == targetId.Value && candidateProductCodes.Contains(x.UniqueID))
                            .Select(x => x.UniqueID)
                            .Distinct()
                            .ToListAsync();
                        var sentSet = sentProductCodes.ToHashSet();
                        waitingForDependencyProductCodes = candidateProductCodes.Where(pc => !sentSet.Contains(pc)).ToHashSet();
                    }
                }
            }

            // The order sets precedence: checklist, then log, then dependency, then send, so each
            // item lands in exactly one list.
            foreach (var item in items)
            {
                if (eliminatedByCheckList.Contains(item.BusinessKey))
                    result.EliminatedByCheckList.Add(item);
                else if (eliminatedByLog.Contains(item.BusinessKey))
                    result.EliminatedByCheckListLog.Add(item);
                else if (item is IProductDependent pd && waitingForDependencyProductCodes.Contains(pd.ProductCode))
                    result.WaitingForDependency.Add(item);
                else
                    result.ToSend.Add(item);
            }

            return result;
        }

        private async Task InsertSourceQueueAsync(List<SourceQueue> sourceQueues)
        {
            // Null or empty input is a no-op.
            if (sourceQueues == null || sourceQueues.Count == 0)
                return;

            await _SourceQueueDatabase.BulkAdd(sourceQueues);
        }
        #endregion Functions End
    }
}

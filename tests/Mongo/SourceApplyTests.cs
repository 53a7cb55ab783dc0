/*
 * Runs the source helper's apply step on the real application host and checks the results through
 * each binding's queue rows and stored Mongo documents. The tests cover which items are queued as
 * inserts or updates, how resend marks and shared business keys behave, and when full-sync cleanup
 * runs. Each test uses its own binding number, offset from a random base chosen once per run. All
 * tests share one set of condition rows, seeded on first use. Results are reduced to short strings
 * so that each assertion compares a whole list at once.
 */
using EntityModel.Internal;
using LorlaNor.Core;
using LorlaNor.Core.Domain.Internal.Enums;
using LorlaNor.Core.Domain.Mongo;
using LorlaNor.Core.Domain.Mongo.Entities;
using LorlaNor.Core.Helper;
using LorlaNor.Core.Infrastructure.Mongo;
using LorlaNor.Services.Misc;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace LorlaNor.Tests.Mongo;

/// <summary>
/// The apply step writes this document type. The tests set Installment to "3" on every item and
/// never set Note, so any Note in the results comes from the apply step. The asserted "pm" matches
/// the condition row for method 7070 with installment "3".
/// </summary>
public class MgItem : BaseEntityMongo
{
    public string Installment { get; set; }
    public string Note { get; set; }
}

[Collection("App")]
public class SourceApplyTests
{
    // The stand-in and Redis outlive a test run, so bindings (and the keys made from them) are new each run.
    private static readonly int Bind = Random.Shared.Next(1_000_000, 1_000_000_000);
    /// <summary>
    /// Holds the task of the one-time condition insert. Because the field is static, every test
    /// instance in the class shares it, so the rows are inserted once per run and later calls only
    /// await the finished task.
    /// </summary>
    private static Task _conditions;
    private readonly AppFixture _fixture;

    public SourceApplyTests(AppFixture fixture) => _fixture = fixture;

    /// <summary>Applies items "key=hash" for the binding, then returns its queue ("key:Op") and stored documents ("key=hash note txn").</summary>
    private Task<(List<string> Queue, List<string> Docs)> Apply(int binding, string txn, params string[] items) => Apply(binding, binding, txn, items);

    /// <summary>The same, with the keys made from another binding's number.</summary>
    private async Task<(List<string> Queue, List<string> Docs)> Apply(int binding, int keyOf, string txn, string[] items)
    {
        // The ??= operator starts the insert only on the first call. The rows give method 7070 a
        // Note of "pm" for installment "3", and give method 7071 a different note with no
        // installment.
        await (_conditions ??= _fixture.Sql("""INSERT INTO "ErpConditions" ("ProjectMethodID","FieldKey","FieldValue","Installment") VALUES (7070,'Note','pm','3'),(7071,'Note','other',NULL)"""));
        using var scope = _fixture.App.Services.CreateScope();
        // The first character of each item string is the key suffix, and everything from index 2
        // on is the hash, so "b=2" becomes key "{keyOf}b" with hash "2". Building keys from keyOf
        // lets one binding write keys that another binding also uses.
        var list = items.Select(i => new MgItem { BusinessKey = $"{keyOf}{i[0]}", Hash = i[2..], SourceProjectMethodBindingId = binding, Installment = "3" }).ToList();
        // The boolean argument is true exactly when a txn is given, so passing a transaction id
        // also switches on that flag.
        await scope.ServiceProvider.GetRequiredService<ISourceHelper>().ApplySourceToMongoAsync(binding, 7070, txn, txn != null,
            MongoEntityTypeEnum.Order, QueueContextType.Normal, null, null, sourceData: list);
        var queue = scope.ServiceProvider.GetRequiredService<IQueryRepository<SourceQueue>>().Table
            .Where(q => q.SourceProjectMethodBindingId == binding).OrderBy(q => q.QueueID).ToList();
        var docs = await scope.ServiceProvider.GetRequiredService<IMongoRepository>().GetAsync<MgItem>("MgItem", d => d.SourceProjectMethodBindingId == binding);
        // Queue entries keep their QueueID order, while documents are sorted. TrimEnd drops
        // trailing spaces when a document has no transaction id, so the result reads "a=1 pm" and
        // not "a=1 pm ".
        return (queue.Select(q => $"{q.BusinessKey[^1]}:{q.OperationType}").ToList(),
            docs.Select(d => $"{d.BusinessKey[^1]}={d.Hash} {d.Note} {d.TransactionId}".TrimEnd()).Order().ToList());
    }

    [Fact]
    public async Task Apply_queues_first_batch_as_inserts_then_only_the_changed_and_new_items()
    {
        // On a fresh binding the first apply queues both items as inserts.
        var (queue, docs) = await Apply(Bind, null, "a=1", "b=1");
        Assert.Equal(["a:Insert", "b:Insert"], queue);
        Assert.Equal(["a=1 pm", "b=1 pm"], docs);

        (queue, docs) = await Apply(Bind, null, "a=1", "b=2", "c=1");
        // The queue is cumulative: the first run's two inserts stay. "c" is new, so it is an
        // insert. "b" changed hash from 1 to 2, so it is an update. "a" has the same hash and adds
        // nothing.
        Assert.Equal(["a:Insert", "b:Insert", "c:Insert", "b:Update"], queue);
        Assert.Equal(["a=1 pm", "b=2 pm", "c=1 pm"], docs);
    }

    [Fact]
    public async Task Bindings_that_share_a_business_key_keep_a_document_each()
    {
        // x and y are different bindings, but y's items build their keys from x's number, so both
        // bindings hold the key "{x}p".
        int x = Bind + 4, y = Bind + 5;
        await Apply(x, null, "p=1");
        // Only y's document comes back, because Apply filters documents by binding.
        Assert.Equal(["p=2 pm"], (await Apply(y, x, null, ["p=2"])).Docs);

        // Reapplying x with an unchanged hash queues nothing new and leaves x's document at hash
        // 1, so y's write with hash 2 did not replace it.
        var (queue, docs) = await Apply(x, null, "p=1");
        Assert.Equal(["p:Insert"], queue);
        Assert.Equal(["p=1 pm"], docs);
    }

    [Fact]
    public async Task Apply_requeues_unchanged_items_marked_for_resend()
    {
        var b = Bind + 1;
        await Apply(b, null, "a=1", "b=1", "c=1");
        // Marks "a" for resend through a checklist row and "b" through a checklist-log row with an
        // Update operation. In both rows UniqueID is the item's business key.
        await _fixture.Sql($"""
            INSERT INTO "CheckLists" ("ProjectMethodID","SourceProjectMethodBindingId","TargetProjectMethodBindingId","TargetID","CreatedAt","UniqueID","ModelType","ResendState") VALUES (7070,{b},1,1,now(),'{b}a','MgItem',true);
            INSERT INTO "CheckListLogs" ("ProjectMethodID","SourceProjectMethodBindingId","TargetProjectMethodBindingId","ModelType","UniqueID","OperationType","IsCallback","ResendState","ResendCount") VALUES (7070,{b},1,'MgItem','{b}b',{(int)QueueOperationType.Update},false,true,0)
            """);

        var (queue, _) = await Apply(b, null, "a=1", "b=1", "c=1");
        // All three hashes are unchanged, yet "a" is queued again as Insert and "b" as Update,
        // matching the kind of row that marked each. "c" has no mark and is not requeued.
        Assert.Equal(["a:Insert", "b:Insert", "c:Insert", "a:Insert", "b:Update"], queue);
    }

    [Fact]
    public async Task Claimed_full_sync_cleanup_runs_on_finalize_and_not_after_discard()
    {
        int kept = Bind + 2, cleaned = Bind + 3;
        // The cleaned binding first holds a and b with no transaction. The second apply runs under
        // T1 with only b.
        await Apply(cleaned, null, "a=1", "b=1");
        var (_, docs) = await Apply(cleaned, "T1", "b=1");
        Assert.Equal(["a=1 pm", "b=1 pm T1"], docs);
        // Finalizing the claimed full sync removes "a", which was absent from the T1 batch.
        await SourceHelper.FinalizeFullDataSyncAsync(cleaned);
        // Applying with no items serves here only as a read of the stored documents.
        Assert.Equal(["b=1 pm T1"], (await Apply(cleaned, null)).Docs);

        await Apply(kept, null, "a=1");
        await Apply(kept, "T2", "b=1");
        // Discarding drops the pending cleanup, so the finalize that follows removes nothing.
        SourceHelper.DiscardFullDataSync(kept);
        await SourceHelper.FinalizeFullDataSyncAsync(kept);
        // Within a day of the last claim a full sync is not claimed again, so nothing is marked.
        await Apply(kept, "T3", "b=1");
        await SourceHelper.FinalizeFullDataSyncAsync(kept);
        // "a" survives, and "b" keeps T2 as its transaction even though the T3 apply included b
        // with the same hash.
        Assert.Equal(["a=1 pm", "b=1 pm T2"], (await Apply(kept, null)).Docs);
    }

    [Fact]
    public async Task Execution_results_are_inserted()
    {
        using var scope = _fixture.App.Services.CreateScope();
        // Counting before and after, instead of asserting a fixed count, keeps the test
        // independent of rows left by other runs.
        var before = (long)await _fixture.Scalar("""SELECT count(*) FROM "ExecutionResults" """);
        await scope.ServiceProvider.GetRequiredService<ISourceHelper>().InsertExecutionResultsAsync([new ExecutionResult(), new ExecutionResult()]);
        Assert.Equal(before + 2, (long)await _fixture.Scalar("""SELECT count(*) FROM "ExecutionResults" """));
    }
}

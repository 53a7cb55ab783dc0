/*
 * Checks how reading a binding's source queue sorts items into five buckets: to send, held back by
 * a checklist row, held back by a checklist log, waiting on a product, and waiting close to
 * expiry. Each test seeds checklist, log or cursor rows through SQL, applies items through Read,
 * and compares a one-line summary of each bucket's keys. MgLine depends on a product through
 * ProductCode. A product counts as present when a 'Product' checklist row for the same target has
 * that code as its UniqueID. Two further tests cover the latest checklist date and the list of ids
 * marked for resend.
 */
using System.Globalization;
using LorlaNor.Core.Domain.Internal.Enums;
using LorlaNor.Core.Domain.Mongo;
using LorlaNor.Core.Domain.Mongo.Entities;
using LorlaNor.Core.Helper;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace LorlaNor.Tests.Mongo;

public class MgLine : BaseEntityMongo, IProductDependent
{
    public string ProductCode { get; set; }
}

[Collection("App")]
public class SourceQueueReadTests
{
    /// <summary>
    /// Pm is the project method and TargetBinding the target binding. Target is the target id used
    /// both when seeding rows and when reading.
    /// </summary>
    private const int Pm = 7080, TargetBinding = 5, Target = 7089;
    private const string CheckLists = """INSERT INTO "CheckLists" ("ProjectMethodID","SourceProjectMethodBindingId","TargetProjectMethodBindingId","TargetID","CreatedAt","UniqueID","ModelType","ResendState") VALUES """;
    private const string Logs = """INSERT INTO "CheckListLogs" ("ProjectMethodID","SourceProjectMethodBindingId","TargetProjectMethodBindingId","ModelType","UniqueID","OperationType","IsCallback","ResendState","ResendCount") VALUES """;
    /// <summary>
    /// A random base per run keeps keys and rows from earlier runs from colliding. Each test adds
    /// its own offset to it.
    /// </summary>
    private static readonly int Bind = Random.Shared.Next(1_000_000, 1_000_000_000);
    private readonly AppFixture _fixture;

    public SourceQueueReadTests(AppFixture fixture) => _fixture = fixture;

    /// <summary>Applies items "key:productCode" (hashed as written) for the binding, then reads its queue and names the keys of each bucket.</summary>
    private async Task<string> Read(int binding, string items = "", QueueOperationType? op = null, int? target = Target, QueueContextType context = QueueContextType.Normal)
    {
        using var scope = _fixture.App.Services.CreateScope();
        var helper = scope.ServiceProvider.GetRequiredService<ISourceHelper>();
        // Items are split on spaces. The character before ':' is the key suffix, the text after
        // ':' is ProductCode, and the whole item is the hash, so "c:Z" has a different hash from
        // "c:" and reads as a changed item.
        var list = items.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(i => new MgLine { BusinessKey = $"{binding}{i[0]}", Hash = i, SourceProjectMethodBindingId = binding, ProductCode = i[2..] }).ToList();
        // When op is given it goes to the apply step; the second read in the rules test passes
        // Update.
        await helper.ApplySourceToMongoAsync(binding, Pm, null, false, MongoEntityTypeEnum.Order, context, op, null, sourceData: list);
        // target defaults to Target, and passing null reads without a target id.
        var r = await helper.GetFilteredMongoFromSourceQueueAsync<MgLine>(binding, TargetBinding, Pm, MongoEntityTypeEnum.Order, context, targetId: target);
        // Each bucket prints its key suffixes sorted and joined, so a bucket holding e and c
        // prints "ce" whatever order the read returned.
        string Keys(List<MgLine> l) => string.Concat(l.Select(x => x.BusinessKey[^1]).Order());
        return $"send:{Keys(r.ToSend)} list:{Keys(r.EliminatedByCheckList)} log:{Keys(r.EliminatedByCheckListLog)} wait:{Keys(r.WaitingForDependency)} warn:{Keys(r.AboutToExpireDependencyWaits)}";
    }

    [Fact]
    public async Task Queue_read_sorts_items_into_send_checklist_log_and_waiting()
    {
        int b = Bind;
        await _fixture.Sql($"""
            {CheckLists}({Pm},{b},{TargetBinding},{Target},now(),'{b}a','MgLine',false),(0,0,0,{Target},now(),'P{b}','Product',false);
            {Logs}({Pm},{b},{TargetBinding},'MgLine','{b}b',0,false,false,3)
            """);
        // "a" is held by its checklist row and "b" by its log row. "c"'s product P{b} has a
        // checklist row, so c is sent. "d"'s product Q{b} has none, so d waits. "e" has an empty
        // product code and is sent.
        Assert.Equal("send:ce list:a log:b wait:d warn:", await Read(b, $"a:X b:X c:P{b} d:Q{b} e:"));
    }

    [Fact]
    public async Task Queue_read_rules_for_resend_marks_retries_updates_targets_and_cursor()
    {
        int b = Bind + 1;
        await _fixture.Sql($"""
            {CheckLists}({Pm},{b},{TargetBinding},{Target},now(),'{b}a','MgLine',true),({Pm},{b},{TargetBinding},{Target},now(),'{b}c','MgLine',false),(0,0,0,{Target + 1},now(),'P{b}','Product',false);
            {Logs}({Pm},{b},{TargetBinding},'MgLine','{b}b',0,false,false,2),({Pm},{b},{TargetBinding},'MgLine','{b}c',0,false,false,3),({Pm},{b},{TargetBinding},'MgLine','{b}d',0,true,false,5)
            """);
        // A resend mark, two retries and a callback log do not eliminate; the checklist goes before the log;
        // a product sent to another target does not count.
        Assert.Equal("send:abd list:c log: wait:e warn:", await Read(b, $"a: b: c: d: e:P{b}"));
        // Only the newest row of a key is read, and the checklist holds back inserts only.
        Assert.Equal("send:abd list: log:c wait:e warn:", await Read(b, "c:Z", QueueOperationType.Update));
        // Without a target id, e no longer waits on its product and is sent.
        Assert.Equal("send:abde list: log:c wait: warn:", await Read(b, target: null));
        // The FullDataSync context reads apart from Normal. Only g, applied under that context,
        // appears, and its missing product Q does not make it wait.
        Assert.Equal("send:g list: log: wait: warn:", await Read(b, "g:Q", context: QueueContextType.FullDataSync));

        // The cursor records the highest queue id written so far for this binding, target, method,
        // entity and context.
        await _fixture.Sql($"""
            INSERT INTO "TargetCursors" ("SourceProjectMethodBindingId","TargetProjectMethodBindingId","ProjectMethodID","EntityName","ContextType","LastProcessedQueueId")
            SELECT {b},{TargetBinding},{Pm},'Order','Normal',max("QueueID") FROM "SourceQueues" WHERE "SourceProjectMethodBindingId"={b}
            """);
        // After the cursor is set, only the newly applied f is read, and every earlier row,
        // including the one at the cursor id, is skipped.
        Assert.Equal("send:f list: log: wait: warn:", await Read(b, "f:"));
    }

    [Fact]
    public async Task Dependency_waits_warn_from_three_days_and_leave_the_queue_at_five()
    {
        int b = Bind + 2;
        // No 'P' product is checklisted here, so all four items wait.
        Assert.Equal("send: list: log: wait:abcd warn:", await Read(b, "a:P b:P c:P d:P"));
        // The ages in days fall on both sides of the 3-day warning mark and the 5-day expiry mark.
        // The explicit format and invariant culture make the SQL timestamp literal come out the
        // same on any machine.
        var ages = new[] { ('a', 2.9), ('b', 3.1), ('c', 4.9), ('d', 5.1) }
            .Select(x => $"('{b}{x.Item1}', timestamp '{DateTime.Now.AddDays(-x.Item2).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)}')");
        await _fixture.Sql($"""UPDATE "SourceQueues" q SET "CreatedAt" = v.t FROM (VALUES {string.Join(",", ages)}) v(k, t) WHERE q."BusinessKey" = v.k""");

        // "a", at 2.9 days, only waits. "b" and "c", between 3 and 5 days, both wait and warn.
        // "d", past 5 days, is in neither list.
        Assert.Equal("send: list: log: wait:abc warn:bc", await Read(b));
        // The read deleted d's queue row, leaving three of the four.
        Assert.Equal(3L, await _fixture.Scalar($"""SELECT count(*) FROM "SourceQueues" WHERE "SourceProjectMethodBindingId" = {b}"""));

        // A page that drops an expired row does not make the next page pass over an unread one.
        int p = Bind + 5;
        await Read(p, "a:P b:P c:P");
        // Only "a" is aged past expiry, so the first page of two holds a and b.
        await _fixture.Sql($"""UPDATE "SourceQueues" SET "CreatedAt" = now() - interval '6 days' WHERE "BusinessKey" = '{p}a'""");
        using var scope = _fixture.App.Services.CreateScope();
        var helper = scope.ServiceProvider.GetRequiredService<ISourceHelper>();
        Task<FilterResult<MgLine>> Page(int skip) => helper.GetFilteredMongoFromSourceQueueAsync<MgLine>(p, TargetBinding, Pm, MongoEntityTypeEnum.Order, QueueContextType.Normal, skip: skip, take: 2, targetId: Target);
        // Page 0 drops the expired "a" and keeps "b" waiting. If the next skip counted rows after
        // that removal, skip 2 would start past "c"; instead page 2 returns c.
        Assert.Equal($"{p}b", Assert.Single((await Page(0)).WaitingForDependency).BusinessKey);
        Assert.Equal($"{p}c", Assert.Single((await Page(2)).WaitingForDependency).BusinessKey);
    }

    [Fact]
    public async Task Checklist_date_is_the_latest_first_send_per_item_or_the_latest_row_of_a_binding()
    {
        int b = Bind + 3;
        // Binding b has rows for item x dated January 1 and January 6. Binding b+1 has item y
        // dated January 4.
        await _fixture.Sql($"{CheckLists}(7081,{b},1,1,'2024-01-01','x','M',false),(7081,{b},1,1,'2024-01-06','x','M',false),(7081,{b + 1},1,1,'2024-01-04','y','M',false)");
        using var scope = _fixture.App.Services.CreateScope();
        var helper = scope.ServiceProvider.GetRequiredService<ISourceHelper>();
        // Across the project method, each item gives its earliest date (x January 1, y January 4),
        // and the latest of those, January 4, is returned.
        Assert.Equal(new DateTime(2024, 1, 4), await helper.GetMaxCheckListCreatedAt(7081));
        // Filtered by binding, the result is that binding's latest row, January 6, not its first
        // send.
        Assert.Equal(new DateTime(2024, 1, 6), await helper.GetMaxCheckListCreatedAt(7081, b));
        // A binding with no rows gives null.
        Assert.Null(await helper.GetMaxCheckListCreatedAt(7081, b + 2));
    }

    [Fact]
    public async Task Resend_marked_checklist_ids_are_listed_once()
    {
        int b = Bind + 4;
        // "x" is marked twice, on two target bindings. "y" is unmarked. "z" is marked on another
        // binding.
        await _fixture.Sql($"{CheckLists}(7082,{b},1,1,now(),'x','M',true),(7082,{b},2,1,now(),'x','M',true),(7082,{b},1,1,now(),'y','M',false),(7082,{b + 1},1,1,now(),'z','M',true)");
        using var scope = _fixture.App.Services.CreateScope();
        var helper = scope.ServiceProvider.GetRequiredService<ISourceHelper>();
        // Without a binding, both marked ids come back, with x only once. Their order is not
        // fixed, hence the sort.
        Assert.Equal(["x", "z"], (await helper.GetResendStateUniqueIdList(7082)).Order());
        // With the binding given, only x remains.
        Assert.Equal(["x"], await helper.GetResendStateUniqueIdList(7082, b));
    }
}

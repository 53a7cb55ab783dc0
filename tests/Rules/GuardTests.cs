/*
 * Unit-tests two static guards that work without any app scope. The dependency-wait cursor guard
 * keeps the lowest waiting queue id reported in the current read pass for each key. The full-sync
 * cleanup guard stores one cleanup per id and entity name until the cleanups are run or discarded.
 */
using LorlaNor.Core.Domain.Internal.Enums;
using LorlaNor.Core.Domain.Mongo;
using LorlaNor.Services.Misc;
using Xunit;

namespace LorlaNor.Tests.Rules;

public class GuardTests
{
    [Fact]
    public void Wait_floor_only_goes_down_within_a_read_pass()
    {
        // The key joins the five arguments in order with '|', with the enums written by name.
        var key = DependencyWaitCursorGuard.BuildKey(91, 1, 2, MongoEntityTypeEnum.Order, QueueContextType.Normal);
        Assert.Equal("91|1|2|Order|Normal", key);

        DependencyWaitCursorGuard.BeginReadPass(key);
        Assert.False(DependencyWaitCursorGuard.TryGetFloor(key, out _));
        // Reporting 40, then 25, then 30 leaves the floor at 25, the lowest value.
        foreach (var id in new long[] { 40, 25, 30 })
            DependencyWaitCursorGuard.ReportWaiting(key, id);
        Assert.True(DependencyWaitCursorGuard.TryGetFloor(key, out var floor));
        Assert.Equal(25, floor);

        // Starting a new pass clears the floor again.
        DependencyWaitCursorGuard.BeginReadPass(key);
        Assert.False(DependencyWaitCursorGuard.TryGetFloor(key, out _));
    }

    [Fact]
    public async Task Cleanups_run_once_per_entity_even_after_a_failure_and_discard_drops_them()
    {
        var ran = new List<string>();
        FullSyncCleanupGuard.Mark(9101, "A", () => { ran.Add("A old"); return Task.CompletedTask; });
        // A second Mark for the same entity replaces the first, so "A old" never runs.
        FullSyncCleanupGuard.Mark(9101, "A", () => { ran.Add("A"); return Task.CompletedTask; });
        FullSyncCleanupGuard.Mark(9101, "B", () => throw new InvalidOperationException());
        FullSyncCleanupGuard.Mark(9101, "C", () => { ran.Add("C"); return Task.CompletedTask; });
        FullSyncCleanupGuard.Mark(9102, "A", () => { ran.Add("discarded"); return Task.CompletedTask; });

        await FullSyncCleanupGuard.RunAndClearAsync(9101);
        // B's exception does not stop C, and the second run for 9101 finds nothing left, so each
        // cleanup runs once.
        await FullSyncCleanupGuard.RunAndClearAsync(9101);
        // Discarding drops 9102's cleanup, so the run after it does nothing.
        FullSyncCleanupGuard.Discard(9102);
        await FullSyncCleanupGuard.RunAndClearAsync(9102);

        Assert.Equal(new[] { "A", "C" }, ran.OrderBy(x => x));
    }
}

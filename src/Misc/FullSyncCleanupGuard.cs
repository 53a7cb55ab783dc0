/*
 * Stores cleanup callbacks per binding id, one per entity key with later marks replacing earlier
 * ones, until RunAndClearAsync takes the whole set and awaits each in turn or Discard drops it
 * unrun.
 */
using System.Collections.Concurrent;
using Serilog;

namespace LorlaNor.Services.Misc;

internal static class FullSyncCleanupGuard
{
    private static readonly ConcurrentDictionary<int, ConcurrentDictionary<string, Func<Task>>> _pending = new();

    internal static void Mark(int sourceProjectMethodBindingId, string entityKey, Func<Task> cleanup)
        => _pending.GetOrAdd(sourceProjectMethodBindingId, _ => new())
                   .AddOrUpdate(entityKey, cleanup, (_, __) => cleanup);

    internal static async Task RunAndClearAsync(int sourceProjectMethodBindingId)
    {
        // Taking the set out before running means a repeat call for the same id finds nothing and
        // returns.
        if (!_pending.TryRemove(sourceProjectMethodBindingId, out var cleanups)) return;
        foreach (var cleanup in cleanups.Values)
        {
            // A failing callback is logged and the loop goes on to the next.
            try { await cleanup(); }
            catch (Exception ex) { Log.Logger.Error(ex, "Tam senkron temizliği başarısız. SourceProjectMethodBindingId: {BindingId}", sourceProjectMethodBindingId); }
        }
    }

    internal static void Discard(int sourceProjectMethodBindingId) => _pending.TryRemove(sourceProjectMethodBindingId, out _);
}

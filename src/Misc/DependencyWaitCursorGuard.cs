using System.Collections.Concurrent;
using LorlaNor.Core.Domain.Internal.Enums;
using LorlaNor.Core.Domain.Mongo;

namespace LorlaNor.Services.Misc;

/// <summary>
/// Keeps the lowest waiting queue id per dependency key, process wide and shared across threads.
/// </summary>
internal static class DependencyWaitCursorGuard
{
    // Okuma penceresi başladığında (BeginReadPass) o anahtarın floor state'ini sıfırlar;
    // her "hala Waiting" bildirimi (ReportWaiting) floor'u yalnız küçültür.
    // Key format: project-method × source × target × entityType × contextType.
    private static readonly ConcurrentDictionary<string, long> _floors = new();
    // Queue rows deleted since the pass began; later pages' offsets are that many rows lower.
    private static readonly ConcurrentDictionary<string, int> _deleted = new();

    internal static string BuildKey(
        int projectMethodId,
        int sourceBindingId,
        int targetBindingId,
        MongoEntityTypeEnum entityName,
        QueueContextType contextType)
        => $"{projectMethodId}|{sourceBindingId}|{targetBindingId}|{entityName}|{contextType}";

    /// <summary>
    /// Clears the floor so a new read pass starts with no floor until something reports waiting,
    /// and no deleted rows.
    /// </summary>
    internal static void BeginReadPass(string key)
    {
        _floors.TryRemove(key, out _);
        _deleted.TryRemove(key, out _);
    }

    internal static void ReportDeleted(string key, int count)
        => _deleted.AddOrUpdate(key, count, (_, current) => current + count);

    internal static int DeletedInPass(string key)
        => _deleted.TryGetValue(key, out var count) ? count : 0;

    /// <summary>
    /// First report sets the floor; later ones only lower it, e.g. reports 40 then 25 then 30 leave
    /// 25.
    /// </summary>
    internal static void ReportWaiting(string key, long minWaitingQueueId)
        => _floors.AddOrUpdate(key, minWaitingQueueId, (_, current) => Math.Min(current, minWaitingQueueId));

    /// <summary>
    /// False means nothing reported waiting since the last pass began.
    /// </summary>
    internal static bool TryGetFloor(string key, out long floor)
        => _floors.TryGetValue(key, out floor);
}

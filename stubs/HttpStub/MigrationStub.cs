// HttpStub migration part: a stand-in for the other servers of the system (management, worker, identity,
// legacy auth, another container's API, the migration server), used by the scripts and tests because those
// servers can't be had here; the management part refuses everything so the program's activation stays in force.
//
// The product's central migration server (client src/Misc/MigrationApplyOrchestratorService.cs, Newtonsoft,
// PascalCase). Holds the pending rows it is given and drops the ones reported applied.
//   POST api/v1/Migration/PendingState {ClientCode, DbContextName, InitialLastCaptureId, MaxRows}
//     -> {TotalRows, LastCaptureId, ServerHeadCaptureId, Items:[{CaptureStateId, OperationType, TableName,
//         KeyColumn, KeyValue, CurrentValues, CreatedAtCaptureId}]}
//     Items: held rows by CaptureStateId ascending, at most MaxRows (all when MaxRows <= 0); TotalRows = items
//     returned; LastCaptureId = highest returned (InitialLastCaptureId when none); ServerHeadCaptureId =
//     highest held (0 when none). InitialLastCaptureId only echoes in GET /_stub/pending, it filters nothing.
//   POST api/v1/Migration/State/Apply {ClientCode, DbContextName, ServerHeadCaptureId, AppliedItems:[...]}
//     -> 200 {Removed, Remaining}; held rows whose CaptureStateId is reported are dropped.
// Stand-in-only: POST /_stub/pending (JSON array of items; CaptureStateId assigned when absent),
// GET /_stub/pending (held rows + last request), GET /_stub/applied (reports received), DELETE /_stub/pending
// (clears rows, reports and the id counter). Assigned ids continue after the highest id seen so far.
using System.Text.Json.Nodes;

namespace HttpStub;

static class MigrationStub
{
    sealed class Item
    {
        public long CaptureStateId { get; set; }
        public string OperationType { get; set; }
        public string TableName { get; set; }
        public string KeyColumn { get; set; }
        public string KeyValue { get; set; }
        public JsonObject CurrentValues { get; set; }
        public long? CreatedAtCaptureId { get; set; }
    }

    sealed class PendingRequest
    {
        public string ClientCode { get; set; }
        public string DbContextName { get; set; }
        public long InitialLastCaptureId { get; set; }
        public int MaxRows { get; set; }
    }

    sealed class ApplyReport
    {
        public DateTime ReceivedAt { get; set; }
        public string ClientCode { get; set; }
        public string DbContextName { get; set; }
        public long ServerHeadCaptureId { get; set; }
        public List<Item> AppliedItems { get; set; } = new();
    }

    static readonly SortedDictionary<long, Item> Held = new();
    static readonly List<ApplyReport> Applied = new();
    static PendingRequest _lastRequest;
    static long _lastAssigned;
    static readonly object Gate = new();

    public static void Map(RouteGroupBuilder g)
    {
        g.MapPost("/api/v1/Migration/PendingState", (PendingRequest request) =>
        {
            lock (Gate)
            {
                _lastRequest = request;
                var items = Held.Values.Take(request.MaxRows > 0 ? request.MaxRows : int.MaxValue).ToList();
                return Results.Json(new
                {
                    TotalRows = items.Count,
                    LastCaptureId = items.Count > 0 ? items[^1].CaptureStateId : request.InitialLastCaptureId,
                    ServerHeadCaptureId = Held.Count > 0 ? Held.Keys.Max() : 0L,
                    Items = items,
                });
            }
        });
        g.MapPost("/api/v1/Migration/State/Apply", (ApplyReport report) =>
        {
            lock (Gate)
            {
                report.ReceivedAt = DateTime.UtcNow;
                report.AppliedItems ??= new List<Item>();
                Applied.Add(report);
                var removed = report.AppliedItems.Count(i => Held.Remove(i.CaptureStateId));
                return Results.Json(new { Removed = removed, Remaining = Held.Count });
            }
        });

        g.MapPost("/_stub/pending", (List<Item> items) =>
        {
            if (items == null || items.Any(i => i == null)) return Stub.Error(400, "Body must be a JSON array of items.");
            lock (Gate)
            {
                var clash = items.Where(i => i.CaptureStateId > 0).GroupBy(i => i.CaptureStateId)
                    .FirstOrDefault(grp => grp.Count() > 1 || Held.ContainsKey(grp.Key));
                if (clash != null) return Stub.Error(409, $"CaptureStateId {clash.Key} is already held.");
                _lastAssigned = Math.Max(_lastAssigned, items.Select(i => i.CaptureStateId).DefaultIfEmpty(0).Max());
                foreach (var item in items)
                {
                    if (item.CaptureStateId <= 0) item.CaptureStateId = ++_lastAssigned;
                    Held[item.CaptureStateId] = item;
                }
                return Results.Json(new { Added = items.Count, Held = Held.Count, CaptureStateIds = items.Select(i => i.CaptureStateId) });
            }
        });
        g.MapGet("/_stub/pending", () => { lock (Gate) return Results.Json(new { Held = Held.Values.ToList(), LastRequest = _lastRequest }); });
        g.MapGet("/_stub/applied", () => { lock (Gate) return Results.Json(Applied.ToList()); });
        g.MapDelete("/_stub/pending", () =>
        {
            lock (Gate) { Held.Clear(); Applied.Clear(); _lastRequest = null; _lastAssigned = 0; }
            return Results.Json(new { Cleared = true });
        });
    }
}

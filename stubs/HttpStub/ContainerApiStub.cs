// HttpStub container part: a stand-in for the other servers of the system (management, worker, identity,
// legacy auth, another container's API, the migration server), used by the scripts and tests because those
// servers can't be had here; the management part refuses everything so the program's activation stays in force.
//
// Another container's API (client src/ContainerService.cs, Newtonsoft into a caller-chosen TRoot):
//   GET /{EntityName}?Limit=&Page=[&Filters=][&IsMigrate=true]
//     -> { "Data": [...], "TotalCount": n, "Page": p, "Limit": l, "IsMigrate": b, "Query": "?raw" }
//     TotalCount counts the matches before paging; Page is 1-based; Limit defaults to 1000.
//     Filters: "Field=value" clauses joined by ';', all must hold. Field names and values compare
//     ignoring case; a value is matched against the field's JSON text (strings unquoted, 12, true, null).
//   GET /SystemMigrate/ValidationSnapshot?include_total_count=true
//     -> { "Entities": { "<EntityName>": count, ... }, "TotalCount": n (only when asked) }
// Stand-in-only: POST /_stub/entities/{EntityName} (JSON array, appended).
using System.Text.Json.Nodes;

namespace HttpStub;

static class ContainerApiStub
{
    static readonly Dictionary<string, List<JsonNode>> Entities = new(StringComparer.OrdinalIgnoreCase);
    static readonly object Gate = new();

    public static void Map(RouteGroupBuilder g)
    {
        g.MapPost("/_stub/entities/{entityName}", async (string entityName, HttpRequest req) =>
        {
            var (node, err) = await Stub.ReadJson(req);
            if (err != null) return err;
            if (node is not JsonArray items) return Stub.Error(400, "Body must be a JSON array of entities.");
            lock (Gate)
            {
                if (!Entities.TryGetValue(entityName, out var list)) Entities[entityName] = list = new List<JsonNode>();
                list.AddRange(items.Select(i => i?.DeepClone()));
                return Results.Json(new { EntityName = entityName, Added = items.Count, Count = list.Count });
            }
        });

        g.MapGet("/SystemMigrate/ValidationSnapshot", (bool? include_total_count) =>
        {
            lock (Gate)
            {
                var counts = Entities.OrderBy(e => e.Key, StringComparer.Ordinal).ToDictionary(e => e.Key, e => e.Value.Count);
                return include_total_count == true
                    ? Results.Json(new { Entities = counts, TotalCount = counts.Values.Sum() })
                    : Results.Json(new { Entities = counts });
            }
        });

        g.MapGet("/{entityName}", (string entityName, int? limit, int? page, string filters, bool? isMigrate, HttpRequest req) =>
        {
            int l = limit ?? 1000, p = page ?? 1;
            if (l < 1 || p < 1) return Stub.Error(400, "Limit and Page must be at least 1.");
            var clauses = new List<(string Field, string Value)>();
            foreach (var clause in (filters ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var eq = clause.IndexOf('=');
                if (eq <= 0) return Stub.Error(400, $"Filter clause '{clause}' is not Field=value.");
                clauses.Add((clause[..eq].Trim(), clause[(eq + 1)..].Trim()));
            }
            lock (Gate)
            {
                var all = Entities.TryGetValue(entityName, out var list) ? list : new List<JsonNode>();
                var matches = all.Where(e => clauses.All(c => Matches(e, c.Field, c.Value))).ToList();
                return Results.Json(new
                {
                    Data = new JsonArray(matches.Skip((p - 1) * l).Take(l).Select(e => e?.DeepClone()).ToArray()),
                    TotalCount = matches.Count,
                    Page = p,
                    Limit = l,
                    IsMigrate = isMigrate == true,
                    Query = req.QueryString.Value,
                });
            }
        });
    }

    static bool Matches(JsonNode entity, string field, string value)
    {
        if (entity is not JsonObject obj) return false;
        foreach (var (key, v) in obj)
            if (key.Equals(field, StringComparison.OrdinalIgnoreCase))
                return string.Equals(Stub.Text(v) ?? "null", value, StringComparison.OrdinalIgnoreCase);
        return false;
    }
}

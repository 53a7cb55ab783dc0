// MongoStub: a stand-in for a MongoDB server, used by the scripts and tests of this project
// because no MongoDB server can be installed on this machine. It is NOT a MongoDB implementation:
// it answers only the small part of the wire protocol the project's client code uses.
//
// This file: the in-memory databases and the database commands (every answer is computed from what is stored).
using System.Collections.Concurrent;
using MongoDB.Bson;

namespace MongoStub;

/// <summary>Per-connection state.</summary>
public sealed class Conn(int id)
{
    public int Id { get; } = id;
    public bool Authenticated { get; set; }
}

sealed class Collection
{
    public readonly List<BsonDocument> Docs = [];
    public readonly Dictionary<BsonValue, BsonDocument> ById = new(new IdComparer());
    public readonly List<BsonDocument> Indexes = [new BsonDocument { { "v", 2 }, { "key", new BsonDocument("_id", 1) }, { "name", "_id_" } }];

    public void Add(BsonDocument d) { Docs.Add(d); ById[d["_id"]] = d; }

    public void Remove(ICollection<BsonDocument> gone)
    {
        var set = new HashSet<BsonDocument>(gone, ReferenceEqualityComparer.Instance);
        Docs.RemoveAll(set.Contains);
        foreach (var d in gone) ById.Remove(d["_id"]);
    }

    sealed class IdComparer : IEqualityComparer<BsonValue>
    {
        public bool Equals(BsonValue a, BsonValue b) => Query.Same(a, b);
        public int GetHashCode(BsonValue v) => v.IsNumeric ? v.ToDouble().GetHashCode()
            : v.BsonType is BsonType.Document or BsonType.Array ? (int)v.BsonType : v.ToString().GetHashCode();
    }
}

sealed record Cursor(string Ns, Queue<BsonDocument> Rest);

public sealed class Server(string user, string password)
{
    const int MaxBson = 16 * 1024 * 1024;
    static readonly HashSet<string> NoAuthNeeded = ["hello", "isMaster", "ismaster", "saslStart", "saslContinue", "ping", "buildInfo", "buildinfo", "endSessions"];

    readonly object gate = new(); // guards every database and collection
    readonly Dictionary<string, Dictionary<string, Collection>> dbs = [];
    readonly ConcurrentDictionary<long, Cursor> cursors = new();
    long lastCursorId;

    public BsonDocument Run(Conn conn, string db, BsonDocument cmd)
    {
        string name = cmd.ElementCount > 0 ? cmd.GetElement(0).Name : "";
        try
        {
            if (!conn.Authenticated && !NoAuthNeeded.Contains(name))
                throw new MongoError(13, "Unauthorized", $"Command {name} requires authentication");
            return name switch
            {
                "hello" or "isMaster" or "ismaster" => Hello(conn, name != "hello"),
                "ping" or "endSessions" => Ok(),
                "buildInfo" or "buildinfo" => Ok(new BsonDocument { { "version", "7.0.0" }, { "versionArray", new BsonArray { 7, 0, 0, 0 } }, { "maxBsonObjectSize", MaxBson } }),
                "saslStart" => SaslStart(conn, db, cmd),
                "saslContinue" => throw new MongoError(17, "ProtocolError", "No SASL session state found"),
                "find" => Find(db, cmd),
                "getMore" => GetMore(cmd),
                "killCursors" => KillCursors(cmd),
                "insert" => Insert(db, cmd),
                "update" => Update(db, cmd),
                "delete" => Delete(db, cmd),
                "count" => Count(db, cmd),
                "aggregate" => Aggregate(db, cmd),
                "create" => Create(db, cmd),
                "drop" => Drop(db, cmd),
                "dropDatabase" => DropDatabase(db),
                "listCollections" => ListCollections(db, cmd),
                "listDatabases" => ListDatabases(),
                "createIndexes" => CreateIndexes(db, cmd),
                "listIndexes" => ListIndexes(db, cmd),
                _ => throw new MongoError(59, "CommandNotFound", $"no such command: '{name}'"),
            };
        }
        catch (MongoError e) { return Error(e); }
        catch (Exception e) when (e is InvalidCastException or KeyNotFoundException or ArgumentException or FormatException)
        {
            return Error(new MongoError(14, "TypeMismatch", $"{name}: malformed command ({e.Message})"));
        }
    }

    static BsonDocument Ok(BsonDocument fields = null) { var d = fields ?? []; d["ok"] = 1.0; return d; }
    static BsonDocument Error(MongoError e) => new() { { "ok", 0.0 }, { "errmsg", e.Message }, { "code", e.Code }, { "codeName", e.CodeName } };
    static BsonDocument WriteError(int index, MongoError e) => new() { { "index", index }, { "code", e.Code }, { "codeName", e.CodeName }, { "errmsg", e.Message } };

    BsonDocument Hello(Conn conn, bool legacy) => Ok(new BsonDocument
    {
        { "helloOk", true },
        { legacy ? "ismaster" : "isWritablePrimary", true },
        { "maxBsonObjectSize", MaxBson },
        { "maxMessageSizeBytes", 48_000_000 },
        { "maxWriteBatchSize", 100_000 },
        { "localTime", new BsonDateTime(DateTime.UtcNow) },
        { "logicalSessionTimeoutMinutes", 30 },
        { "connectionId", conn.Id },
        { "minWireVersion", 0 },
        { "maxWireVersion", 21 },
        { "readOnly", false },
    });

    BsonDocument SaslStart(Conn conn, string db, BsonDocument cmd)
    {
        string mechanism = cmd.GetValue("mechanism", "").AsString;
        if (mechanism != "PLAIN") throw new MongoError(334, "MechanismUnavailable", $"Received authentication for mechanism {mechanism} which is not enabled (this stand-in only knows PLAIN)");
        if (db != "$external") throw new MongoError(2, "BadValue", "PLAIN authentication must use the $external database (authSource=$external)");
        // PLAIN payload (RFC 4616): authzid \0 authcid \0 password
        var parts = System.Text.Encoding.UTF8.GetString(cmd["payload"].AsByteArray).Split('\0');
        if (parts.Length != 3 || parts[1] != user || parts[2] != password)
            throw new MongoError(18, "AuthenticationFailed", "Authentication failed.");
        conn.Authenticated = true;
        return Ok(new BsonDocument { { "conversationId", 1 }, { "done", true }, { "payload", new BsonBinaryData([]) } });
    }

    // ---- storage helpers (call with gate held) ----

    Collection Coll(string db, string name, bool create)
    {
        if (!dbs.TryGetValue(db, out var colls)) { if (!create) return null; dbs[db] = colls = []; }
        if (!colls.TryGetValue(name, out var c) && create) colls[name] = c = new Collection();
        return c;
    }

    static List<BsonDocument> Select(Collection c, BsonDocument filter, bool firstOnly)
    {
        if (c == null) return [];
        if (filter.ElementCount == 1 && filter.GetElement(0).Name == "_id" && filter[0] is not BsonDocument and not BsonRegularExpression and not BsonArray)
            return c.ById.TryGetValue(filter[0], out var hit) ? [hit] : [];
        var found = c.Docs.Where(d => Query.Matches(d, filter));
        return (firstOnly ? found.Take(1) : found).ToList();
    }

    static void IdFirst(BsonDocument d, BsonValue id)
    {
        d.Remove("_id");
        d.InsertAt(0, new BsonElement("_id", id));
    }

    static MongoError DuplicateKey(string ns, BsonValue id) =>
        new(11000, "DuplicateKey", $"E11000 duplicate key error collection: {ns} index: _id_ dup key: {{ _id: {id} }}");

    static BsonDocument Filter(BsonDocument cmd, string field) => cmd.GetValue(field, null) as BsonDocument ?? [];

    // ---- cursors ----

    static BsonArray Take(Queue<BsonDocument> q, int max)
    {
        var batch = new BsonArray();
        long bytes = 0;
        while (q.Count > 0 && batch.Count < max)
        {
            int size = q.Peek().ToBson().Length;
            if (batch.Count > 0 && bytes + size > MaxBson) break;
            bytes += size;
            batch.Add(q.Dequeue());
        }
        return batch;
    }

    BsonDocument CursorReply(string ns, IEnumerable<BsonDocument> docs, BsonValue batchSize, bool singleBatch = false)
    {
        var rest = new Queue<BsonDocument>(docs);
        var batch = Take(rest, batchSize == null || batchSize.IsBsonNull ? 101 : batchSize.ToInt32());
        long id = 0;
        if (rest.Count > 0 && !singleBatch) cursors[id = Interlocked.Increment(ref lastCursorId)] = new Cursor(ns, rest);
        return Ok(new BsonDocument("cursor", new BsonDocument { { "firstBatch", batch }, { "id", id }, { "ns", ns } }));
    }

    BsonDocument GetMore(BsonDocument cmd)
    {
        long id = cmd[0].ToInt64();
        if (!cursors.TryGetValue(id, out var c)) throw new MongoError(43, "CursorNotFound", $"cursor id {id} not found");
        int size = cmd.GetValue("batchSize", 0).ToInt32();
        BsonArray batch;
        lock (c)
        {
            batch = Take(c.Rest, size > 0 ? size : int.MaxValue);
            if (c.Rest.Count == 0) { cursors.TryRemove(id, out _); id = 0; }
        }
        return Ok(new BsonDocument("cursor", new BsonDocument { { "nextBatch", batch }, { "id", id }, { "ns", c.Ns } }));
    }

    BsonDocument KillCursors(BsonDocument cmd)
    {
        BsonArray killed = [], notFound = [];
        foreach (var id in cmd["cursors"].AsBsonArray)
            (cursors.TryRemove(id.ToInt64(), out _) ? killed : notFound).Add(id);
        return Ok(new BsonDocument { { "cursorsKilled", killed }, { "cursorsNotFound", notFound }, { "cursorsAlive", new BsonArray() }, { "cursorsUnknown", new BsonArray() } });
    }

    // ---- reads ----

    List<BsonDocument> Read(string db, string coll, BsonDocument filter, BsonDocument sort, int skip, long limit)
    {
        List<BsonDocument> docs;
        lock (gate) docs = Select(Coll(db, coll, false), filter, false).Select(d => d.DeepClone().AsBsonDocument).ToList();
        Query.Sort(docs, sort);
        var result = docs.Skip(Math.Max(skip, 0));
        return (limit > 0 ? result.Take((int)Math.Min(limit, int.MaxValue)) : result).ToList();
    }

    BsonDocument Find(string db, BsonDocument cmd)
    {
        string coll = cmd[0].AsString;
        long limit = cmd.GetValue("limit", 0).ToInt64();
        var docs = Read(db, coll, Filter(cmd, "filter"), Filter(cmd, "sort"), cmd.GetValue("skip", 0).ToInt32(), Math.Abs(limit));
        bool single = limit < 0 || cmd.GetValue("singleBatch", false).ToBoolean();
        var projection = Filter(cmd, "projection");
        return CursorReply($"{db}.{coll}", docs.Select(d => Query.Project(d, projection)), cmd.GetValue("batchSize", null), single);
    }

    BsonDocument Count(string db, BsonDocument cmd)
    {
        var docs = Read(db, cmd[0].AsString, Filter(cmd, "query"), null, cmd.GetValue("skip", 0).ToInt32(), Math.Abs(cmd.GetValue("limit", 0).ToInt64()));
        return Ok(new BsonDocument("n", docs.Count));
    }

    /// <summary>aggregate with the simple stages count-style helpers use: $match, $sort, $skip, $limit, $project, $count, $group.</summary>
    BsonDocument Aggregate(string db, BsonDocument cmd)
    {
        string coll = cmd[0].AsString;
        var docs = Read(db, coll, [], null, 0, 0);
        foreach (var stage in cmd["pipeline"].AsBsonArray.Select(s => s.AsBsonDocument.GetElement(0)))
        {
            docs = stage.Name switch
            {
                "$match" => docs.Where(d => Query.Matches(d, stage.Value.AsBsonDocument)).ToList(),
                "$sort" => SortCopy(docs, stage.Value.AsBsonDocument),
                "$skip" => docs.Skip(stage.Value.ToInt32()).ToList(),
                "$limit" => docs.Take(stage.Value.ToInt32()).ToList(),
                "$project" => docs.Select(d => Query.Project(d, stage.Value.AsBsonDocument)).ToList(),
                "$count" => docs.Count == 0 ? [] : [new BsonDocument(stage.Value.AsString, docs.Count)],
                "$group" => Group(docs, stage.Value.AsBsonDocument),
                _ => throw new MongoError(40324, "Location40324", $"Unrecognized pipeline stage name: '{stage.Name}' (not supported by this stand-in)"),
            };
        }
        return CursorReply($"{db}.{coll}", docs, Filter(cmd, "cursor").GetValue("batchSize", null));
    }

    static List<BsonDocument> SortCopy(List<BsonDocument> docs, BsonDocument sort) { Query.Sort(docs, sort); return docs; }

    static BsonValue Eval(BsonDocument d, BsonValue expr) =>
        expr is BsonString s && s.Value.StartsWith('$') ? Query.GetPath(d, s.Value[1..]) ?? BsonNull.Value : expr;

    static List<BsonDocument> Group(List<BsonDocument> docs, BsonDocument spec)
    {
        var groups = new List<(BsonValue Key, List<BsonDocument> Docs)>();
        foreach (var d in docs)
        {
            var key = Eval(d, spec["_id"]);
            int i = groups.FindIndex(g => Query.Same(g.Key, key));
            if (i < 0) groups.Add((key, [d])); else groups[i].Docs.Add(d);
        }
        return groups.Select(g =>
        {
            var outDoc = new BsonDocument("_id", g.Key);
            foreach (var acc in spec.Where(e => e.Name != "_id"))
            {
                var (op, arg) = (acc.Value.AsBsonDocument.GetElement(0).Name, acc.Value.AsBsonDocument[0]);
                var values = g.Docs.Select(d => Eval(d, arg)).ToList();
                outDoc[acc.Name] = op switch
                {
                    "$sum" => values.Where(v => v.IsNumeric).Aggregate((BsonValue)0, (a, v) => a.IsInt32 && v.IsInt32 ? a.AsInt32 + v.AsInt32 : (BsonValue)(a.ToDouble() + v.ToDouble())),
                    "$min" => values.Min(Comparer<BsonValue>.Create(Query.Compare)),
                    "$max" => values.Max(Comparer<BsonValue>.Create(Query.Compare)),
                    "$first" => values[0],
                    "$last" => values[^1],
                    "$push" => new BsonArray(values),
                    _ => throw new MongoError(15952, "Location15952", $"unknown group operator '{op}' (not supported by this stand-in)"),
                };
            }
            return outDoc;
        }).ToList();
    }

    // ---- writes ----

    BsonDocument Insert(string db, BsonDocument cmd)
    {
        string coll = cmd[0].AsString;
        bool ordered = cmd.GetValue("ordered", true).ToBoolean();
        var docs = cmd["documents"].AsBsonArray;
        int n = 0;
        var errors = new BsonArray();
        lock (gate)
        {
            var c = Coll(db, coll, true);
            for (int i = 0; i < docs.Count; i++)
            {
                var d = docs[i].DeepClone().AsBsonDocument;
                IdFirst(d, d.GetValue("_id", null) ?? ObjectId.GenerateNewId());
                if (c.ById.ContainsKey(d["_id"]))
                {
                    errors.Add(WriteError(i, DuplicateKey($"{db}.{coll}", d["_id"])));
                    if (ordered) break;
                    continue;
                }
                c.Add(d);
                n++;
            }
        }
        var reply = Ok(new BsonDocument("n", n));
        if (errors.Count > 0) reply["writeErrors"] = errors;
        return reply;
    }

    BsonDocument Update(string db, BsonDocument cmd)
    {
        string coll = cmd[0].AsString, ns = $"{db}.{coll}";
        bool ordered = cmd.GetValue("ordered", true).ToBoolean();
        var statements = cmd["updates"].AsBsonArray;
        int n = 0, modified = 0;
        BsonArray upserted = [], errors = [];
        lock (gate)
        {
            var c = Coll(db, coll, true);
            for (int i = 0; i < statements.Count; i++)
            {
                try
                {
                    var st = statements[i].AsBsonDocument;
                    var q = Filter(st, "q");
                    if (st["u"] is not BsonDocument u) throw new MongoError(9, "FailedToParse", "pipeline-style updates are not supported by this stand-in");
                    bool multi = st.GetValue("multi", false).ToBoolean(), upsert = st.GetValue("upsert", false).ToBoolean();
                    bool operators = Query.IsOperatorUpdate(u);
                    if (multi && !operators) throw new MongoError(9, "FailedToParse", "multi update is not supported for replacement-style update");
                    var matches = Select(c, q, !multi);
                    if (matches.Count == 0 && upsert)
                    {
                        var doc = operators ? Query.SeedFromFilter(q) : u.DeepClone().AsBsonDocument;
                        if (operators) Query.ApplyOperators(doc, u, inserting: true);
                        IdFirst(doc, doc.GetValue("_id", null) ?? Query.SeedFromFilter(q).GetValue("_id", null) ?? ObjectId.GenerateNewId());
                        if (c.ById.ContainsKey(doc["_id"])) throw DuplicateKey(ns, doc["_id"]);
                        c.Add(doc);
                        n++;
                        upserted.Add(new BsonDocument { { "index", i }, { "_id", doc["_id"] } });
                    }
                    foreach (var m in matches)
                    {
                        var next = (operators ? m : u).DeepClone().AsBsonDocument;
                        if (operators) Query.ApplyOperators(next, u, inserting: false);
                        if (next.TryGetValue("_id", out var newId) && !Query.Same(newId, m["_id"]))
                            throw new MongoError(66, "ImmutableField", "Performing an update on the path '_id' would modify the immutable field '_id'");
                        IdFirst(next, m["_id"]);
                        n++;
                        if (next.ToBson().AsSpan().SequenceEqual(m.ToBson())) continue;
                        m.Clear();
                        m.AddRange(next);
                        modified++;
                    }
                }
                catch (MongoError e)
                {
                    errors.Add(WriteError(i, e));
                    if (ordered) break;
                }
            }
        }
        var reply = Ok(new BsonDocument { { "n", n }, { "nModified", modified } });
        if (upserted.Count > 0) reply["upserted"] = upserted;
        if (errors.Count > 0) reply["writeErrors"] = errors;
        return reply;
    }

    BsonDocument Delete(string db, BsonDocument cmd)
    {
        bool ordered = cmd.GetValue("ordered", true).ToBoolean();
        var statements = cmd["deletes"].AsBsonArray;
        int n = 0;
        var errors = new BsonArray();
        lock (gate)
        {
            var c = Coll(db, cmd[0].AsString, false);
            for (int i = 0; i < statements.Count; i++)
            {
                try
                {
                    var st = statements[i].AsBsonDocument;
                    var gone = Select(c, Filter(st, "q"), st.GetValue("limit", 0).ToInt32() == 1);
                    c?.Remove(gone);
                    n += gone.Count;
                }
                catch (MongoError e)
                {
                    errors.Add(WriteError(i, e));
                    if (ordered) break;
                }
            }
        }
        var reply = Ok(new BsonDocument("n", n));
        if (errors.Count > 0) reply["writeErrors"] = errors;
        return reply;
    }

    // ---- databases, collections, indexes (index specs are remembered, not used) ----

    BsonDocument Create(string db, BsonDocument cmd)
    {
        lock (gate)
        {
            if (Coll(db, cmd[0].AsString, false) != null) throw new MongoError(48, "NamespaceExists", $"Collection {db}.{cmd[0]} already exists.");
            Coll(db, cmd[0].AsString, true);
        }
        return Ok();
    }

    BsonDocument Drop(string db, BsonDocument cmd)
    {
        lock (gate)
        {
            var c = Coll(db, cmd[0].AsString, false);
            if (c != null) dbs[db].Remove(cmd[0].AsString);
            return Ok(new BsonDocument { { "nIndexesWas", c?.Indexes.Count ?? 0 }, { "ns", $"{db}.{cmd[0]}" } });
        }
    }

    BsonDocument DropDatabase(string db)
    {
        lock (gate) dbs.Remove(db);
        return Ok(new BsonDocument("dropped", db));
    }

    BsonDocument ListCollections(string db, BsonDocument cmd)
    {
        List<BsonDocument> infos;
        lock (gate)
            infos = (dbs.TryGetValue(db, out var colls) ? colls.Keys : Enumerable.Empty<string>()).Order()
                .Select(name => new BsonDocument { { "name", name }, { "type", "collection" }, { "options", new BsonDocument() }, { "info", new BsonDocument("readOnly", false) } })
                .Where(info => Query.Matches(info, Filter(cmd, "filter"))).ToList();
        return CursorReply($"{db}.$cmd.listCollections", infos, Filter(cmd, "cursor").GetValue("batchSize", null));
    }

    BsonDocument ListDatabases()
    {
        lock (gate)
            return Ok(new BsonDocument { { "databases", new BsonArray(dbs.Keys.Order().Select(name => new BsonDocument { { "name", name }, { "sizeOnDisk", 0L }, { "empty", dbs[name].Values.All(c => c.Docs.Count == 0) } })) }, { "totalSize", 0L } });
    }

    BsonDocument CreateIndexes(string db, BsonDocument cmd)
    {
        lock (gate)
        {
            bool existed = Coll(db, cmd[0].AsString, false) != null;
            var c = Coll(db, cmd[0].AsString, true);
            int before = c.Indexes.Count;
            foreach (var spec in cmd["indexes"].AsBsonArray.Select(s => s.AsBsonDocument))
                if (!c.Indexes.Any(x => x["name"] == spec["name"])) c.Indexes.Add(new BsonDocument("v", 2).AddRange(spec));
            return Ok(new BsonDocument { { "createdCollectionAutomatically", !existed }, { "numIndexesBefore", before }, { "numIndexesAfter", c.Indexes.Count } });
        }
    }

    BsonDocument ListIndexes(string db, BsonDocument cmd)
    {
        List<BsonDocument> specs;
        lock (gate)
            specs = Coll(db, cmd[0].AsString, false)?.Indexes.Select(x => x.DeepClone().AsBsonDocument).ToList()
                ?? throw new MongoError(26, "NamespaceNotFound", $"ns does not exist: {db}.{cmd[0]}");
        return CursorReply($"{db}.{cmd[0]}", specs, Filter(cmd, "cursor").GetValue("batchSize", null));
    }
}

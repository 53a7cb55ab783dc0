// MongoStub: a stand-in for a MongoDB server, used by the scripts and tests of this project
// because no MongoDB server can be installed on this machine. It is NOT a MongoDB implementation:
// it answers only the small part of the wire protocol the project's client code uses.
//
// This file: the in-memory databases and the commands of the driver's handshake and of the program's calls
// (find, replace-style upserts, delete); every answer is computed from what is stored.
using System.Collections.Concurrent;
using MongoDB.Bson;

namespace MongoStub;

/// <summary>Per-connection state.</summary>
public sealed class Conn(int id)
{
    public int Id { get; } = id;
    public bool Authenticated { get; set; }
}

sealed record Cursor(string Ns, Queue<BsonDocument> Rest);

public sealed class Server(string user, string password)
{
    const int MaxBson = 16 * 1024 * 1024;
    static readonly HashSet<string> NoAuthNeeded = ["hello", "isMaster", "ismaster", "saslStart", "endSessions"];

    readonly object gate = new(); // guards every collection
    readonly Dictionary<string, List<BsonDocument>> collections = []; // by "db.collection"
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
                "endSessions" => Ok(),
                "saslStart" => SaslStart(conn, db, cmd),
                "find" => Find(db, cmd),
                "getMore" => GetMore(cmd),
                "killCursors" => KillCursors(cmd),
                "update" => Update(db, cmd),
                "delete" => Delete(db, cmd),
                _ => throw new MongoError(59, "CommandNotFound", $"no such command: '{name}' (not supported by this stand-in)"),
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

    // Call with gate held.
    List<BsonDocument> Coll(string ns)
    {
        if (!collections.TryGetValue(ns, out var c)) collections[ns] = c = [];
        return c;
    }

    static BsonDocument Filter(BsonDocument cmd, string field) => cmd.GetValue(field, null) as BsonDocument ?? [];

    // ---- reads and cursors ----

    BsonDocument Find(string db, BsonDocument cmd)
    {
        foreach (var option in new[] { "sort", "projection", "skip", "limit", "singleBatch" })
            if (cmd.Contains(option)) throw new MongoError(2, "BadValue", $"find option '{option}' is not supported by this stand-in");
        string ns = $"{db}.{cmd[0].AsString}";
        var filter = Filter(cmd, "filter");
        List<BsonDocument> docs;
        lock (gate) docs = Coll(ns).Where(d => Query.Matches(d, filter)).Select(d => d.DeepClone().AsBsonDocument).ToList();
        var rest = new Queue<BsonDocument>(docs);
        var batch = Take(rest, cmd.GetValue("batchSize", 101).ToInt32());
        long id = 0;
        if (rest.Count > 0) cursors[id = Interlocked.Increment(ref lastCursorId)] = new Cursor(ns, rest);
        return Ok(new BsonDocument("cursor", new BsonDocument { { "firstBatch", batch }, { "id", id }, { "ns", ns } }));
    }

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

    // ---- writes: each statement of a batch in order; an ordered batch stops at its first error ----

    BsonDocument Write(BsonDocument cmd, string statements, Func<BsonDocument, int, int> run)
    {
        bool ordered = cmd.GetValue("ordered", true).ToBoolean();
        int n = 0;
        var errors = new BsonArray();
        var list = cmd[statements].AsBsonArray;
        lock (gate)
            for (int i = 0; i < list.Count; i++)
            {
                try { n += run(list[i].AsBsonDocument, i); }
                catch (MongoError e)
                {
                    errors.Add(new BsonDocument { { "index", i }, { "code", e.Code }, { "codeName", e.CodeName }, { "errmsg", e.Message } });
                    if (ordered) break;
                }
            }
        var reply = Ok(new BsonDocument("n", n));
        if (errors.Count > 0) reply["writeErrors"] = errors;
        return reply;
    }

    /// <summary>Replacement-style updates (ReplaceOne): the stored _id is kept; an upsert gets a new one.</summary>
    BsonDocument Update(string db, BsonDocument cmd)
    {
        string ns = $"{db}.{cmd[0].AsString}";
        int modified = 0;
        BsonArray upserted = [];
        var reply = Write(cmd, "updates", (st, i) =>
        {
            var docs = Coll(ns);
            if (st["u"] is not BsonDocument u || IsOperatorUpdate(u) || st.GetValue("multi", false).ToBoolean())
                throw new MongoError(9, "FailedToParse", "only replacement-style updates of one document are supported by this stand-in");
            var (next, q) = (u.DeepClone().AsBsonDocument, Filter(st, "q"));
            var match = docs.FirstOrDefault(d => Query.Matches(d, q));
            if (match == null)
            {
                if (!st.GetValue("upsert", false).ToBoolean()) return 0;
                IdFirst(next, next.GetValue("_id", null) ?? ObjectId.GenerateNewId());
                if (docs.Any(d => Query.Same(d["_id"], next["_id"])))
                    throw new MongoError(11000, "DuplicateKey", $"E11000 duplicate key error collection: {ns} index: _id_ dup key: {{ _id: {next["_id"]} }}");
                docs.Add(next);
                upserted.Add(new BsonDocument { { "index", i }, { "_id", next["_id"] } });
                return 1;
            }
            if (next.TryGetValue("_id", out var newId) && !Query.Same(newId, match["_id"]))
                throw new MongoError(66, "ImmutableField", "Performing an update on the path '_id' would modify the immutable field '_id'");
            IdFirst(next, match["_id"]);
            if (!next.Equals(match)) { match.Clear(); match.AddRange(next); modified++; }
            return 1;
        });
        reply["nModified"] = modified;
        if (upserted.Count > 0) reply["upserted"] = upserted;
        return reply;
    }

    static bool IsOperatorUpdate(BsonDocument u) => u.ElementCount > 0 && u.GetElement(0).Name.StartsWith('$');

    static void IdFirst(BsonDocument d, BsonValue id)
    {
        d.Remove("_id");
        d.InsertAt(0, new BsonElement("_id", id));
    }

    BsonDocument Delete(string db, BsonDocument cmd)
    {
        string ns = $"{db}.{cmd[0].AsString}";
        return Write(cmd, "deletes", (st, _) =>
        {
            var docs = Coll(ns);
            var q = Filter(st, "q");
            var gone = docs.Where(d => Query.Matches(d, q)).Take(st.GetValue("limit", 0).ToInt32() == 1 ? 1 : int.MaxValue).ToList();
            docs.RemoveAll(d => gone.Any(g => ReferenceEquals(g, d)));
            return gone.Count;
        });
    }
}

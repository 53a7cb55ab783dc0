// MongoStub: a stand-in for a MongoDB server, used by the scripts and tests of this project
// because no MongoDB server can be installed on this machine. It is NOT a MongoDB implementation:
// it answers only the small part of the wire protocol the project's client code uses.
//
// This file: start-up and the wire protocol (message header, OP_MSG, legacy OP_QUERY -> OP_REPLY).
//
// Usage: MongoStub [port=27018] [user=lorlanor] [password=lorlanor-pass]
// Clients connect with authSource=$external&authMechanism=PLAIN. Set MONGOSTUB_LOG=1 to log every command name, =2 for whole commands.
using System.Net;
using System.Net.Sockets;
using System.Text;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoStub;

// Accepts loopback connections and serves each on its own task, which reads framed messages, turns
// OP_MSG or legacy OP_QUERY into a database and a command, runs it on the one shared Server and
// answers each request, except an OP_MSG that sets moreToCome.
int port = args.Length > 0 ? int.Parse(args[0]) : 27018;
var server = new Server(args.Length > 1 ? args[1] : "lorlanor", args.Length > 2 ? args[2] : "lorlanor-pass");
bool log = Environment.GetEnvironmentVariable("MONGOSTUB_LOG") is "1" or "2";

var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"MongoStub (stand-in, not MongoDB) listening on 127.0.0.1:{port}");
int lastConnId = 0;
while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    client.NoDelay = true;
    var conn = new Conn(Interlocked.Increment(ref lastConnId));
    _ = Task.Run(() => Wire.Serve(client, conn, server, log));
}

static class Wire
{
    const int OpReply = 1, OpQuery = 2004, OpMsg = 2013;
    const uint ChecksumPresent = 1, MoreToCome = 2;
    static int lastRequestId;
    static readonly bool Verbose = Environment.GetEnvironmentVariable("MONGOSTUB_LOG") == "2";

    public static async Task Serve(TcpClient client, Conn conn, Server server, bool log)
    {
        using var _ = client;
        var stream = client.GetStream();
        var header = new byte[16];
        try
        {
            while (true)
            {
                await stream.ReadExactlyAsync(header);
                int length = BitConverter.ToInt32(header, 0), requestId = BitConverter.ToInt32(header, 4), opCode = BitConverter.ToInt32(header, 12);
                if (length < 16 || length > 64 * 1024 * 1024) return;
                var body = new byte[length - 16];
                await stream.ReadExactlyAsync(body);

                byte[] reply;
                if (opCode == OpMsg)
                {
                    var (db, cmd, flags) = ParseMsg(body);
                    var answer = Execute(server, conn, db, cmd, log);
                    if ((flags & MoreToCome) != 0) continue; // unacknowledged: client expects no reply
                    reply = Frame(OpMsg, requestId, w => { w.Write(0u); w.Write((byte)0); w.Write(answer.ToBson()); });
                }
                else if (opCode == OpQuery)
                {
                    var (db, cmd) = ParseQuery(body);
                    var answer = Execute(server, conn, db, cmd, log);
                    reply = Frame(OpReply, requestId, w => { w.Write(0); w.Write(0L); w.Write(0); w.Write(1); w.Write(answer.ToBson()); });
                }
                else
                {
                    // A MongoDB server accepts OP_COMPRESSED, but this stub drops the connection
                    // on any opcode other than OP_MSG and OP_QUERY, so clients must keep
                    // compression off.
                    Console.Error.WriteLine($"connection {conn.Id}: unsupported opCode {opCode} (compression must be off); closing");
                    return;
                }
                await stream.WriteAsync(reply);
            }
        }
        catch (Exception e) when (e is EndOfStreamException or IOException or ObjectDisposedException) { }
        catch (Exception e) { Console.Error.WriteLine($"connection {conn.Id}: {e}"); }
    }

    static BsonDocument Execute(Server server, Conn conn, string db, BsonDocument cmd, bool log)
    {
        var answer = server.Run(conn, db, cmd);
        if (log) Console.WriteLine($"[{conn.Id}] {db} {(Verbose ? cmd.ToJson() : cmd.GetElement(0).Name)} -> {(answer["ok"].ToDouble() == 1 ? "ok" : answer["errmsg"].AsString)}");
        return answer;
    }

    static BsonDocument ReadDoc(byte[] buf, ref int pos)
    {
        int len = BitConverter.ToInt32(buf, pos);
        var doc = BsonSerializer.Deserialize<BsonDocument>(buf.AsSpan(pos, len).ToArray());
        pos += len;
        return doc;
    }

    static string ReadCString(byte[] buf, ref int pos)
    {
        int end = Array.IndexOf(buf, (byte)0, pos);
        var s = Encoding.UTF8.GetString(buf, pos, end - pos);
        pos = end + 1;
        return s;
    }

    /// <summary>OP_MSG: flagBits, then sections: kind 0 = the command body, kind 1 = a named document sequence.</summary>
    static (string Db, BsonDocument Cmd, uint Flags) ParseMsg(byte[] body)
    {
        uint flags = BitConverter.ToUInt32(body, 0);
        // A checksum that is present is only stepped over here and never checked, whereas a
        // MongoDB server validates it.
        int pos = 4, end = body.Length - ((flags & ChecksumPresent) != 0 ? 4 : 0);
        BsonDocument cmd = null;
        var sequences = new List<(string, BsonArray)>();
        while (pos < end)
        {
            byte kind = body[pos++];
            if (kind == 0) cmd = ReadDoc(body, ref pos);
            else if (kind == 1)
            {
                int sectionEnd = pos + BitConverter.ToInt32(body, pos);
                pos += 4;
                var name = ReadCString(body, ref pos);
                var docs = new BsonArray();
                while (pos < sectionEnd) docs.Add(ReadDoc(body, ref pos));
                sequences.Add((name, docs));
            }
            else throw new InvalidDataException($"unknown OP_MSG section kind {kind}");
        }
        foreach (var (name, docs) in sequences) cmd[name] = docs;
        return (cmd.GetValue("$db", "admin").AsString, cmd, flags);
    }

    /// <summary>Legacy OP_QUERY, only used for commands on "db.$cmd" (the driver's first handshake).</summary>
    static (string Db, BsonDocument Cmd) ParseQuery(byte[] body)
    {
        int pos = 4; // flags
        var fullName = ReadCString(body, ref pos);
        pos += 8; // numberToSkip, numberToReturn
        var query = ReadDoc(body, ref pos);
        if (query.ElementCount > 0 && query.GetElement(0).Name is "$query" or "query") query = query[0].AsBsonDocument; // wrapped form
        return (fullName.Split('.')[0], query);
    }

    static byte[] Frame(int opCode, int responseTo, Action<BinaryWriter> writeBody)
    {
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        w.Write(0); w.Write(Interlocked.Increment(ref lastRequestId)); w.Write(responseTo); w.Write(opCode);
        writeBody(w);
        w.Flush();
        var bytes = ms.ToArray();
        BitConverter.GetBytes(bytes.Length).CopyTo(bytes, 0);
        return bytes;
    }
}

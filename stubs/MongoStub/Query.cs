// MongoStub: a stand-in for a MongoDB server, used by the scripts and tests of this project
// because no MongoDB server can be installed on this machine. It is NOT a MongoDB implementation:
// it answers only the small part of the wire protocol the project's client code uses.
//
// This file: matching the query filters the driver sends for the program's calls.
using System.Runtime.CompilerServices;
using MongoDB.Bson;

namespace MongoStub;

/// <summary>A command failure, sent back as { ok: 0, errmsg, code, codeName }.</summary>
public sealed class MongoError(int code, string codeName, string message) : Exception(message)
{
    public int Code { get; } = code;
    public string CodeName { get; } = codeName;
}

public static class Query
{
    /// <summary>Equal BSON values; numbers compare across int32/int64/double.</summary>
    public static bool Same(BsonValue a, BsonValue b) => a.IsNumeric && b.IsNumeric ? a.ToDouble() == b.ToDouble() : a.Equals(b);

    static readonly IEqualityComparer<BsonValue> Equality = EqualityComparer<BsonValue>.Create(Same);

    static bool IsOperator(BsonValue v) => v is BsonDocument d && d.ElementCount > 0 && d.GetElement(0).Name.StartsWith('$');

    static MongoError Unsupported(string what) => new(2, "BadValue", $"unknown operator: {what} (not supported by this stand-in)");

    /// <summary>Top-level fields (a missing one reads as null) with equality, $eq, $ne or $in; $and; $expr.</summary>
    public static bool Matches(BsonDocument doc, BsonDocument filter) => filter.All(e => e.Name switch
    {
        "$and" => e.Value.AsBsonArray.All(f => Matches(doc, f.AsBsonDocument)),
        "$expr" => Eval(doc, e.Value, []).ToBoolean(),
        _ when e.Name.StartsWith('$') => throw Unsupported(e.Name),
        _ => Condition(doc.GetValue(e.Name, BsonNull.Value), e.Value),
    });

    static bool Condition(BsonValue value, BsonValue condition) => !IsOperator(condition)
        ? Same(value, condition)
        : condition.AsBsonDocument.All(op => op.Name switch
        {
            "$eq" => Same(value, op.Value),
            "$ne" => !Same(value, op.Value),
            "$in" => op.Value.AsBsonArray.Any(v => Same(value, v)),
            _ => throw Unsupported(op.Name),
        });

    /// <summary>The aggregation expressions the driver writes for Contains over a projected list: $in, $map, $arrayElemAt.</summary>
    static BsonValue Eval(BsonDocument doc, BsonValue expr, Dictionary<string, BsonValue> vars)
    {
        if (expr is BsonString s && s.Value.StartsWith("$$")) return vars[s.Value[2..]];
        if (expr is BsonString f && f.Value.StartsWith('$')) return doc.GetValue(f.Value[1..], BsonNull.Value);
        if (expr is BsonArray a) return new BsonArray(a.Select(x => Eval(doc, x, vars)));
        if (!IsOperator(expr)) return expr;
        var (op, arg) = (expr.AsBsonDocument.GetElement(0).Name, expr.AsBsonDocument[0]);
        return op switch
        {
            "$in" => (BsonBoolean)Eval(doc, arg[1], vars).AsBsonArray.Contains(Eval(doc, arg[0], vars), Equality),
            "$arrayElemAt" => Eval(doc, arg[0], vars).AsBsonArray[Eval(doc, arg[1], vars).ToInt32()],
            // A map that reads no field (the driver's list of keys) is the same for every document: worked out once.
            "$map" => Fixed(expr, arg["as"].AsString) ? Maps.GetValue(expr, _ => Map(doc, arg, vars)) : Map(doc, arg, vars),
            _ => throw Unsupported(op),
        };
    }

    static readonly ConditionalWeakTable<BsonValue, BsonValue> Maps = new();

    static BsonValue Map(BsonDocument doc, BsonValue arg, Dictionary<string, BsonValue> vars) => new BsonArray(
        Eval(doc, arg["input"], vars).AsBsonArray.Select(x => { vars[arg["as"].AsString] = x; return Eval(doc, arg["in"], vars); }));

    /// <summary>True when expr reads no field and no variable but its own.</summary>
    static bool Fixed(BsonValue expr, string own) => expr switch
    {
        BsonString s => !s.Value.StartsWith('$') || s.Value == "$$" + own,
        BsonArray a => a.All(x => Fixed(x, own)),
        BsonDocument d => d.Values.All(x => Fixed(x, own)),
        _ => true,
    };
}

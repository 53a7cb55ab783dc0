// MongoStub: a stand-in for a MongoDB server, used by the scripts and tests of this project
// because no MongoDB server can be installed on this machine. It is NOT a MongoDB implementation:
// it answers only the small part of the wire protocol the project's client code uses.
//
// This file: comparing BSON values, matching query filters, applying update documents, sorting.
using System.Text.RegularExpressions;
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
    // ---- comparison (BSON sort order; numbers compare across int32/int64/double/decimal) ----

    static int Rank(BsonValue v) => v == null ? 2 : v.BsonType switch
    {
        BsonType.MinKey => 1,
        BsonType.Null or BsonType.Undefined => 2,
        BsonType.Int32 or BsonType.Int64 or BsonType.Double or BsonType.Decimal128 => 3,
        BsonType.String or BsonType.Symbol => 4,
        BsonType.Document => 5,
        BsonType.Array => 6,
        BsonType.Binary => 7,
        BsonType.ObjectId => 8,
        BsonType.Boolean => 9,
        BsonType.DateTime => 10,
        BsonType.Timestamp => 11,
        BsonType.RegularExpression => 12,
        BsonType.MaxKey => 14,
        _ => 13,
    };

    static string Str(BsonValue v) => v is BsonString s ? s.Value : v.ToString();

    /// <summary>Total order over BSON values; a C# null stands for a missing field (sorts like null).</summary>
    public static int Compare(BsonValue a, BsonValue b)
    {
        int ra = Rank(a), rb = Rank(b);
        if (ra != rb) return ra.CompareTo(rb);
        switch (ra)
        {
            case 3:
                if (a.BsonType is BsonType.Int32 or BsonType.Int64 && b.BsonType is BsonType.Int32 or BsonType.Int64)
                    return a.ToInt64().CompareTo(b.ToInt64());
                return a.ToDouble().CompareTo(b.ToDouble());
            case 4: return string.CompareOrdinal(Str(a), Str(b));
            case 5:
            {
                var (da, db) = (a.AsBsonDocument, b.AsBsonDocument);
                for (int i = 0; i < Math.Min(da.ElementCount, db.ElementCount); i++)
                {
                    var (ea, eb) = (da.GetElement(i), db.GetElement(i));
                    int c = Compare(ea.Value, eb.Value);
                    if (c == 0) c = string.CompareOrdinal(ea.Name, eb.Name);
                    if (c != 0) return c;
                }
                return da.ElementCount.CompareTo(db.ElementCount);
            }
            case 6:
            {
                var (xa, xb) = (a.AsBsonArray, b.AsBsonArray);
                for (int i = 0; i < Math.Min(xa.Count, xb.Count); i++)
                {
                    int c = Compare(xa[i], xb[i]);
                    if (c != 0) return c;
                }
                return xa.Count.CompareTo(xb.Count);
            }
            case 7:
            {
                var (ba, bb) = (a.AsBsonBinaryData, b.AsBsonBinaryData);
                int c = ba.Bytes.Length.CompareTo(bb.Bytes.Length);
                if (c == 0) c = ((int)ba.SubType).CompareTo((int)bb.SubType);
                return c != 0 ? c : ba.Bytes.AsSpan().SequenceCompareTo(bb.Bytes);
            }
            case 8: return a.AsObjectId.CompareTo(b.AsObjectId);
            case 9: return a.AsBoolean.CompareTo(b.AsBoolean);
            case 10: return a.AsBsonDateTime.MillisecondsSinceEpoch.CompareTo(b.AsBsonDateTime.MillisecondsSinceEpoch);
            case 11: return a.AsBsonTimestamp.Value.CompareTo(b.AsBsonTimestamp.Value);
            case 12: return string.CompareOrdinal(a.ToString(), b.ToString());
            default: return 0;
        }
    }

    public static bool Same(BsonValue a, BsonValue b) => Compare(a, b) == 0;

    // ---- reading values by dotted path ----

    /// <summary>All values a dotted path reaches (walks into arrays of documents, and numeric indexes).</summary>
    public static List<BsonValue> Resolve(BsonDocument doc, string path)
    {
        var found = new List<BsonValue>();
        Walk(doc, path.Split('.'), 0, found);
        return found;
    }

    static void Walk(BsonValue cur, string[] parts, int i, List<BsonValue> found)
    {
        if (i == parts.Length) { found.Add(cur); return; }
        if (cur is BsonDocument d)
        {
            if (d.TryGetValue(parts[i], out var v)) Walk(v, parts, i + 1, found);
        }
        else if (cur is BsonArray a)
        {
            if (int.TryParse(parts[i], out int idx) && idx >= 0 && idx < a.Count) Walk(a[idx], parts, i + 1, found);
            foreach (var el in a)
                if (el is BsonDocument) Walk(el, parts, i, found);
        }
    }

    // ---- filters ----

    static bool IsOperatorDoc(BsonValue v) =>
        v is BsonDocument d && d.ElementCount > 0 && d.GetElement(0).Name.StartsWith('$');

    public static bool Matches(BsonDocument doc, BsonDocument filter)
    {
        foreach (var e in filter)
        {
            bool ok = e.Name switch
            {
                "$and" => e.Value.AsBsonArray.All(f => Matches(doc, f.AsBsonDocument)),
                "$or" => e.Value.AsBsonArray.Any(f => Matches(doc, f.AsBsonDocument)),
                "$nor" => !e.Value.AsBsonArray.Any(f => Matches(doc, f.AsBsonDocument)),
                "$comment" => true,
                _ when e.Name.StartsWith('$') => throw new MongoError(2, "BadValue", $"unknown top level operator: {e.Name}"),
                _ => MatchCondition(Resolve(doc, e.Name), e.Value),
            };
            if (!ok) return false;
        }
        return true;
    }

    /// <summary>True if p holds for the value or, for an array, for one of its elements. No values = missing field.</summary>
    static bool AnyValue(List<BsonValue> values, Func<BsonValue, bool> p)
    {
        if (values.Count == 0) return p(null);
        return values.Any(v => p(v) || (v is BsonArray a && a.Any(p)));
    }

    static bool Equal(BsonValue v, BsonValue arg) => arg is BsonRegularExpression rx
        ? v is BsonString s && RegexOf(rx.Pattern, rx.Options).IsMatch(s.Value) || v is BsonRegularExpression && Same(v, arg)
        : Same(v, arg);

    static Regex RegexOf(string pattern, string options)
    {
        var o = RegexOptions.None;
        foreach (char c in options ?? "")
            o |= c switch { 'i' => RegexOptions.IgnoreCase, 'm' => RegexOptions.Multiline, 's' => RegexOptions.Singleline, 'x' => RegexOptions.IgnorePatternWhitespace, _ => 0 };
        return new Regex(pattern, o);
    }

    static bool Ordered(BsonValue v, BsonValue arg, Func<int, bool> ok) =>
        Rank(v) == Rank(arg) && ok(Compare(v, arg)); // like the server: $gt etc. never compare across types

    static bool MatchCondition(List<BsonValue> values, BsonValue cond)
    {
        if (!IsOperatorDoc(cond)) return AnyValue(values, v => Equal(v, cond));
        var ops = cond.AsBsonDocument;
        foreach (var op in ops)
        {
            var arg = op.Value;
            bool ok = op.Name switch
            {
                "$eq" => AnyValue(values, v => Same(v, arg)),
                "$ne" => !AnyValue(values, v => Same(v, arg)),
                "$in" => arg.AsBsonArray.Any(a => AnyValue(values, v => Equal(v, a))),
                "$nin" => !arg.AsBsonArray.Any(a => AnyValue(values, v => Equal(v, a))),
                "$gt" => AnyValue(values, v => Ordered(v, arg, c => c > 0)),
                "$gte" => AnyValue(values, v => Ordered(v, arg, c => c >= 0)),
                "$lt" => AnyValue(values, v => Ordered(v, arg, c => c < 0)),
                "$lte" => AnyValue(values, v => Ordered(v, arg, c => c <= 0)),
                "$exists" => values.Count > 0 == arg.ToBoolean(),
                "$not" => !MatchCondition(values, arg),
                "$all" => arg.AsBsonArray.All(a => AnyValue(values, v => Equal(v, a))),
                "$size" => values.Any(v => v is BsonArray a && a.Count == arg.ToInt32()),
                "$elemMatch" => values.Any(v => v is BsonArray a && a.Any(el => IsOperatorDoc(arg)
                    ? MatchCondition([el], arg)
                    : el is BsonDocument ed && Matches(ed, arg.AsBsonDocument))),
                "$regex" => AnyValue(values, v => v is BsonString s && RegexOf(
                    arg is BsonRegularExpression r ? r.Pattern : arg.AsString,
                    ops.GetValue("$options", arg is BsonRegularExpression r2 ? r2.Options : "").AsString).IsMatch(s.Value)),
                "$options" => true,
                _ => throw new MongoError(2, "BadValue", $"unknown operator: {op.Name}"),
            };
            if (!ok) return false;
        }
        return true;
    }

    // ---- sort ----

    public static void Sort(List<BsonDocument> docs, BsonDocument sort)
    {
        if (sort == null || sort.ElementCount == 0) return;
        var keyed = docs.Select((d, i) => (d, i)).ToList();
        keyed.Sort((x, y) =>
        {
            foreach (var s in sort)
            {
                int c = Compare(Resolve(x.d, s.Name).FirstOrDefault(), Resolve(y.d, s.Name).FirstOrDefault());
                if (c != 0) return s.Value.ToInt32() < 0 ? -c : c;
            }
            return x.i.CompareTo(y.i); // stable
        });
        docs.Clear();
        docs.AddRange(keyed.Select(k => k.d));
    }

    // ---- projection (the driver sends one for Find(...).Project(...) and expects it applied) ----

    static bool IsFlag(BsonValue v) => v.IsBoolean || v.IsNumeric;

    public static BsonDocument Project(BsonDocument doc, BsonDocument projection)
    {
        if (projection == null || projection.ElementCount == 0) return doc;
        var idSpec = projection.GetValue("_id", null);
        var rest = projection.Where(e => e.Name != "_id").ToList();
        bool excluding = rest.All(e => IsFlag(e.Value) && !e.Value.ToBoolean())
            && (rest.Count > 0 || idSpec != null && IsFlag(idSpec) && !idSpec.ToBoolean());
        if (excluding)
        {
            var copy = doc.DeepClone().AsBsonDocument;
            foreach (var e in projection) UnsetPath(copy, e.Name);
            return copy;
        }
        if (rest.Any(e => IsFlag(e.Value) && !e.Value.ToBoolean()))
            throw new MongoError(31254, "Location31254", "Cannot do exclusion in inclusion projection");
        var includes = rest.Where(e => IsFlag(e.Value)).Select(e => e.Name).ToList();
        if (idSpec == null || IsFlag(idSpec) && idSpec.ToBoolean()) includes.Add("_id");
        var result = Include(doc, includes);
        foreach (var e in projection.Where(e => !IsFlag(e.Value)))
        {
            var value = e.Value is BsonString s && s.Value.StartsWith('$') ? GetPath(doc, s.Value[1..])
                : e.Value is BsonDocument d && d.Contains("$literal") ? d["$literal"]
                : throw new MongoError(2, "BadValue", $"projection of '{e.Name}': only 1/0, \"$field\" and $literal are supported by this stand-in");
            if (value != null) SetPath(result, e.Name, value.DeepClone());
        }
        return result;
    }

    static BsonDocument Include(BsonDocument doc, List<string> paths)
    {
        var result = new BsonDocument();
        foreach (var el in doc)
        {
            if (paths.Contains(el.Name)) { result.Add(el.Name, el.Value.DeepClone()); continue; }
            var sub = paths.Where(p => p.StartsWith(el.Name + ".")).Select(p => p[(el.Name.Length + 1)..]).ToList();
            if (sub.Count == 0) continue;
            if (el.Value is BsonDocument d) result.Add(el.Name, Include(d, sub));
            else if (el.Value is BsonArray a) result.Add(el.Name, new BsonArray(a.OfType<BsonDocument>().Select(x => Include(x, sub))));
        }
        return result;
    }

    // ---- updates ----

    public static bool IsOperatorUpdate(BsonDocument u) => IsOperatorDoc(u);

    /// <summary>The fields an upsert starts from: the equality conditions of the filter.</summary>
    public static BsonDocument SeedFromFilter(BsonDocument filter, BsonDocument seed = null)
    {
        seed ??= new BsonDocument();
        foreach (var e in filter)
        {
            if (e.Name == "$and") { foreach (var f in e.Value.AsBsonArray) SeedFromFilter(f.AsBsonDocument, seed); }
            else if (e.Name.StartsWith('$')) continue;
            else if (!IsOperatorDoc(e.Value)) { if (e.Value is not BsonRegularExpression) SetPath(seed, e.Name, e.Value.DeepClone()); }
            else if (e.Value.AsBsonDocument.TryGetValue("$eq", out var eq)) SetPath(seed, e.Name, eq.DeepClone());
        }
        return seed;
    }

    public static void ApplyOperators(BsonDocument doc, BsonDocument update, bool inserting)
    {
        foreach (var op in update)
        {
            if (op.Value is not BsonDocument fields) throw new MongoError(9, "FailedToParse", $"Modifiers operate on fields but we found type {op.Value.BsonType} instead.");
            foreach (var f in fields)
            {
                var current = GetPath(doc, f.Name);
                switch (op.Name)
                {
                    case "$set": SetPath(doc, f.Name, f.Value.DeepClone()); break;
                    case "$setOnInsert": if (inserting) SetPath(doc, f.Name, f.Value.DeepClone()); break;
                    case "$unset": UnsetPath(doc, f.Name); break;
                    case "$inc":
                        if (current != null && !current.IsNumeric) throw new MongoError(14, "TypeMismatch", $"Cannot apply $inc to a value of non-numeric type. {{_id: {doc.GetValue("_id", BsonNull.Value)}}} has the field '{f.Name}' of non-numeric type {current.BsonType}");
                        SetPath(doc, f.Name, Add(current ?? new BsonInt32(0), f.Value)); break;
                    case "$push":
                    case "$addToSet":
                        if (current != null && current is not BsonArray) throw new MongoError(2, "BadValue", $"The field '{f.Name}' must be an array but is of type {current.BsonType}");
                        var arr = (BsonArray)current ?? new BsonArray();
                        var items = f.Value is BsonDocument each && each.Contains("$each") ? each["$each"].AsBsonArray : new BsonArray { f.Value };
                        foreach (var item in items)
                            if (op.Name == "$push" || !arr.Any(x => Same(x, item))) arr.Add(item.DeepClone());
                        SetPath(doc, f.Name, arr); break;
                    case "$pull":
                        if (current is BsonArray pa)
                            SetPath(doc, f.Name, new BsonArray(pa.Where(x => !(IsOperatorDoc(f.Value) ? MatchCondition([x], f.Value)
                                : f.Value is BsonDocument pd && x is BsonDocument xd ? Matches(xd, pd) : Equal(x, f.Value)))));
                        break;
                    default: throw new MongoError(9, "FailedToParse", $"Unknown modifier: {op.Name}. Expected a valid update modifier or pipeline-style update specified as an array");
                }
            }
        }
    }

    static BsonValue Add(BsonValue a, BsonValue b)
    {
        if (a.BsonType == BsonType.Int32 && b.BsonType == BsonType.Int32)
        {
            long sum = (long)a.AsInt32 + b.AsInt32;
            return sum is >= int.MinValue and <= int.MaxValue ? new BsonInt32((int)sum) : new BsonInt64(sum);
        }
        if (a.BsonType is BsonType.Int32 or BsonType.Int64 && b.BsonType is BsonType.Int32 or BsonType.Int64)
            return new BsonInt64(a.ToInt64() + b.ToInt64());
        if (a.BsonType == BsonType.Decimal128 || b.BsonType == BsonType.Decimal128)
            return new BsonDecimal128(a.ToDecimal() + b.ToDecimal());
        return new BsonDouble(a.ToDouble() + b.ToDouble());
    }

    public static BsonValue GetPath(BsonDocument doc, string path)
    {
        BsonValue cur = doc;
        foreach (var part in path.Split('.'))
        {
            if (cur is BsonDocument d && d.TryGetValue(part, out var v)) cur = v;
            else if (cur is BsonArray a && int.TryParse(part, out int i) && i >= 0 && i < a.Count) cur = a[i];
            else return null;
        }
        return cur;
    }

    public static void SetPath(BsonDocument doc, string path, BsonValue value)
    {
        var parts = path.Split('.');
        BsonValue cur = doc;
        for (int i = 0; i < parts.Length; i++)
        {
            bool last = i == parts.Length - 1;
            if (cur is BsonDocument d)
            {
                if (last) { d[parts[i]] = value; return; }
                if (!d.TryGetValue(parts[i], out var next) || next.IsBsonNull) d[parts[i]] = next = new BsonDocument();
                cur = next;
            }
            else if (cur is BsonArray a && int.TryParse(parts[i], out int idx) && idx >= 0)
            {
                while (a.Count <= idx) a.Add(BsonNull.Value);
                if (last) { a[idx] = value; return; }
                if (a[idx].IsBsonNull) a[idx] = new BsonDocument();
                cur = a[idx];
            }
            else throw new MongoError(28, "PathNotViable", $"Cannot create field '{parts[i]}' in element {{{parts[i - 1]}: {cur}}}");
        }
    }

    static void UnsetPath(BsonDocument doc, string path)
    {
        int dot = path.LastIndexOf('.');
        var parent = dot < 0 ? doc : GetPath(doc, path[..dot]);
        var name = path[(dot + 1)..];
        if (parent is BsonDocument pd) pd.Remove(name);
        else if (parent is BsonArray pa && int.TryParse(name, out int i) && i >= 0 && i < pa.Count) pa[i] = BsonNull.Value;
    }
}

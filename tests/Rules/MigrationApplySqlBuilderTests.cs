/*
 * Pins the SQL that MigrationApplySqlBuilder writes from a JSON row and a table schema: an upsert
 * on the chosen key, an update by key and a delete by key. Each value is bound as a named
 * parameter cast to its column type, and the builder returns null when no command can be built.
 */
using LorlaNor.Core.Infrastructure.Migrations;
using LorlaNor.Services.Misc;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LorlaNor.Tests.Rules;

public class MigrationApplySqlBuilderTests
{
    private readonly MigrationApplySqlBuilder _builder = new();

    /// <summary>
    /// The geometry column is the one the builder turns away: Shape is skipped on insert, and as a
    /// key it makes update return null and delete report unsupported.
    /// </summary>
    private static readonly TableSchemaInfo Schema = new()
    {
        PrimaryKeyColumn = "ItemID",
        Columns = new[] { ("ItemID", "int4"), ("GlobalID", "uuid"), ("Name", "text"), ("Shape", "geometry") }
            .ToDictionary(c => c.Item1, c => new ColumnMetadata { ColumnName = c.Item1, UdtName = c.Item2 })
    };

    [Fact]
    public void Insert_upserts_on_the_key_without_the_primary_key_and_skips_unknown_columns()
    {
        var row = JObject.Parse("{\"ItemID\":7,\"GlobalID\":\"0b5f5cde-6c1e-4a8c-9a53-6b1f2f8a3e01\",\"Name\":\"A\",\"Shape\":\"x\",\"Ghost\":1}");

        var cmd = _builder.BuildInsert("Item", "GlobalID", row, Schema, out var skipped);

        // With GlobalID as key, the primary key ItemID is dropped and the key column is inserted
        // but kept out of SET. Skipped columns keep row order, Shape before Ghost.
        Assert.Equal("INSERT INTO \"Item\" (\"GlobalID\", \"Name\") VALUES (@p_GlobalID::uuid, @p_Name::text) " +
                     "ON CONFLICT (\"GlobalID\") DO UPDATE SET \"Name\" = EXCLUDED.\"Name\"", cmd.Sql);
        Assert.Equal(new[] { "Shape", "Ghost" }, skipped);
        Assert.Equal("A", cmd.Parameters["p_Name"]);
        // A row with no key value gives null, and a row holding only the key has nothing to
        // update, so the conflict clause becomes DO NOTHING.
        Assert.Null(_builder.BuildInsert("Item", "GlobalID", JObject.Parse("{\"Name\":\"A\"}"), Schema, out _));
        Assert.EndsWith("DO NOTHING", _builder.BuildInsert("Item", "GlobalID", JObject.Parse("{\"GlobalID\":\"0b5f5cde-6c1e-4a8c-9a53-6b1f2f8a3e01\"}"), Schema, out _).Sql);
        // When the primary key is itself the conflict key it is inserted, and its int4 type is
        // written as the integer cast.
        Assert.Equal("INSERT INTO \"Item\" (\"ItemID\", \"Name\") VALUES (@p_ItemID::integer, @p_Name::text) " +
                     "ON CONFLICT (\"ItemID\") DO UPDATE SET \"Name\" = EXCLUDED.\"Name\"",
            _builder.BuildInsert("Item", "ItemID", JObject.Parse("{\"ItemID\":7,\"Name\":\"A\"}"), Schema, out _)?.Sql);
    }

    [Fact]
    public void Update_sets_changed_columns_by_key_and_needs_a_known_key_and_a_column()
    {
        // The key and the primary key both stay out of SET, a JSON null is bound as DBNull, and
        // the key value goes to @key with the key column's cast.
        var cmd = _builder.BuildUpdate("Item", "GlobalID", "k", JObject.Parse("{\"GlobalID\":\"k\",\"ItemID\":3,\"Name\":null}"), Schema, out var skipped);

        Assert.Equal("UPDATE \"Item\" SET \"Name\" = @p_Name::text WHERE \"GlobalID\" = @key::uuid", cmd.Sql);
        Assert.Equal(DBNull.Value, cmd.Parameters["p_Name"]);
        Assert.Equal("k", cmd.Parameters["key"]);
        Assert.Empty(skipped);
        Assert.Null(_builder.BuildUpdate("Item", "Shape", "k", JObject.Parse("{\"Name\":\"B\"}"), Schema, out _));
        Assert.Null(_builder.BuildUpdate("Item", "GlobalID", "k", JObject.Parse("{\"Ghost\":1}"), Schema, out _));
    }

    [Fact]
    public void Delete_by_key_says_why_it_cannot_be_built()
    {
        Assert.Equal("DELETE FROM \"Item\" WHERE \"GlobalID\" = @key::uuid", _builder.BuildDelete("Item", "GlobalID", "k", Schema, out var none).Sql);
        Assert.Null(none);
        Assert.Null(_builder.BuildDelete("Item", "Shape", "k", Schema, out var unsupported));
        Assert.Contains("unsupported", unsupported);
        Assert.Null(_builder.BuildDelete("Item", "Ghost", "k", Schema, out var missing));
        Assert.Contains("not found", missing);
    }
}

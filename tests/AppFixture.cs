using LorlaNor.Data;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using Xunit;

namespace LorlaNor.Tests;

/// <summary>
/// The program as Program.cs composes and starts it, on a fresh PostgreSQL database, the Redis and the
/// stand-ins that scripts/services.sh starts, and the sample plug-in that scripts/test.sh builds into
/// run/test-sources. One instance for all tests: the program keeps process-wide state.
/// </summary>
public sealed class AppFixture : IAsyncLifetime
{
    // Another test database and port can be given, so two checkouts can run their tests at once.
    public static readonly string Database = Environment.GetEnvironmentVariable("LORLANOR_TEST_DB") ?? "lorlanor_test";
    public static readonly string Url = "http://127.0.0.1:" + (Environment.GetEnvironmentVariable("LORLANOR_TEST_PORT") ?? "5190");
    public static readonly string Root = FindRoot();
    public static readonly string SourcePath = Path.Combine(Root, "run", "test-sources");
    public static readonly string TempPath = Path.Combine(Root, "run", "test-temp");

    public WebApplication App { get; private set; }

    public static string ConnectionString(string database) =>
        $"Host=127.0.0.1;Port=5432;Database={database};Username=lorlanor;Password=lorlanor";

    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(TempPath);
        App = Program.Build(Args(Database));
        await RecreateDatabaseAsync(Database);
        Program.Start(App);
        await App.StartAsync();
    }

    public static string[] Args(string database) => new[]
    {
        $"--Urls={Url}",
        $"--DbConfig:ConnectionStringInternal={ConnectionString(database)}",
        $"--ApiConfig:SourcePath={SourcePath}",
        $"--ApiConfig:TempPath={TempPath}",
        "--Logging:LogLevel:Default=Warning"
    };

    public static async Task RecreateDatabaseAsync(string database)
    {
        await using var connection = new NpgsqlConnection(ConnectionString("postgres"));
        await connection.OpenAsync();
        await new NpgsqlCommand($"DROP DATABASE IF EXISTS {database} WITH (FORCE)", connection).ExecuteNonQueryAsync();
        await new NpgsqlCommand($"CREATE DATABASE {database}", connection).ExecuteNonQueryAsync();
    }

    /// <summary>Runs SQL on the test database.</summary>
    public async Task<int> Sql(string sql)
    {
        await using var connection = new NpgsqlConnection(ConnectionString(Database));
        await connection.OpenAsync();
        return await new NpgsqlCommand(sql, connection).ExecuteNonQueryAsync();
    }

    public async Task<object> Scalar(string sql)
    {
        await using var connection = new NpgsqlConnection(ConnectionString(Database));
        await connection.OpenAsync();
        return await new NpgsqlCommand(sql, connection).ExecuteScalarAsync();
    }

    public async Task DisposeAsync()
    {
        await App.StopAsync();
        await App.DisposeAsync();
    }

    private static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !Directory.Exists(Path.Combine(dir.FullName, "stubs")))
            dir = dir.Parent;
        return dir!.FullName;
    }
}

[CollectionDefinition("App")]
public class AppCollection : ICollectionFixture<AppFixture>
{
}

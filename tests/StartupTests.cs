/*
 * Checks the running app from outside: the health path, a database NOTIFY relayed to a websocket,
 * and settings loaded from two tables into registered singletons. It also checks that the start
 * script restarts once an ApiKey setting is written and ends with a non-zero exit.
 */
using System.Diagnostics;
using System.Net.WebSockets;
using System.Text;
using LorlaNor.Core.Configuration;
using LorlaNor.Services;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace LorlaNor.Tests;

/// <summary>An app-setting group kept in the "Settings" table.</summary>
public class General : ISystemSetting
{
    public string ApiKey { get; set; }
    /// <summary>
    /// A Settings row in group General with the key retrycount in lower case still fills this
    /// property.
    /// </summary>
    public int? RetryCount { get; set; }
}

[Collection("App")]
public class StartupTests
{
    private readonly AppFixture _fixture;

    public StartupTests(AppFixture fixture) => _fixture = fixture;

    [Fact]
    public async Task Health_path_answers_with_the_four_checks()
    {
        using var client = new HttpClient();
        var body = await client.GetStringAsync(AppFixture.Url + "/health");
        // Each check name must appear in quotes in the body.
        foreach (var check in new[] { "Api", "Disc", "Dns", "Worker" })
            Assert.Contains($"\"{check}\"", body);
    }

    [Fact]
    public async Task Notify_on_the_database_reaches_a_connected_websocket()
    {
        using var socket = new ClientWebSocket();
        // Swapping http for ws gives the websocket URL, and the short delay gives the server time
        // to register the socket before the NOTIFY.
        await socket.ConnectAsync(new Uri(AppFixture.Url.Replace("http", "ws") + "/ws"), CancellationToken.None);
        await Task.Delay(300);
        await _fixture.Sql("NOTIFY datachange, 'row 42 changed'");

        // A single receive into 1024 bytes with a ten-second limit, so the payload must arrive in
        // the first message.
        var buffer = new byte[1024];
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        var received = await socket.ReceiveAsync(buffer, timeout.Token);
        Assert.Contains("row 42 changed", Encoding.UTF8.GetString(buffer, 0, received.Count));
    }

    [Fact]
    public async Task Loading_settings_fills_the_registered_singletons_from_both_tables()
    {
        await _fixture.Sql("""
            INSERT INTO "Settings" ("GroupKey", "Key", "Value") VALUES ('General', 'retrycount', '3');
            INSERT INTO "SystemSettings" ("SettingGroupKey", "SettingKey", "SettingValue") VALUES ('SampleSourceSetting', 'PageSize', '25');
            """);

        _fixture.App.LoadSettings();

        Assert.Equal(3, _fixture.App.Services.GetRequiredService<General>().RetryCount);
        var sampleSetting = _fixture.App.Services.GetRequiredService(
            Type.GetType("LorlaNor.Source.Sample.SampleSourceSetting, LorlaNor.Source.Sample", true));
        // The SystemSettings text 25 must reach the plug-in's setting as the integer 25.
        Assert.Equal(25, sampleSetting.GetType().GetProperty("PageSize").GetValue(sampleSetting));
        await _fixture.Sql("""DELETE FROM "Settings"; DELETE FROM "SystemSettings";""");
    }

    [Fact]
    public async Task The_start_script_runs_restricted_restarts_when_a_key_is_written_and_ends_when_the_key_is_refused()
    {
        // A separate database and URL keep this run apart from the shared app. The URL's last
        // character becomes 1, so a URL ending in port 5000 would become 5001.
        var database = AppFixture.Database + "_key";
        await AppFixture.RecreateDatabaseAsync(database);
        var url = AppFixture.Url[..^1] + "1";
        var args = AppFixture.Args(database).Select(a => a.Replace(AppFixture.Url, url));
        // start.sh gets the app arguments after --, and both output streams are captured.
        var start = new ProcessStartInfo("bash", new[] { Path.Combine(AppFixture.Root, "scripts", "start.sh"), "--" }.Concat(args))
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        using var process = Process.Start(start)!;
        var output = new StringBuilder();
        // The handlers fire on other threads, so both appends and reads share one lock.
        process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        string Output() { lock (output) return output.ToString(); }

        using var client = new HttpClient();
        // Polls health every 500 ms, at most 240 times, until it answers or the script exits.
        for (var i = 0; i < 240 && !process.HasExited; i++)
        {
            await Task.Delay(500);
            if ((await Try(() => client.GetAsync(url + "/health")))?.IsSuccessStatusCode == true)
                break;
        }
        // The captured output is the failure message, so the log shows whenever the expected line
        // is missing.
        Assert.True(Output().Contains("General / ApiKey ayarı bulunamadı"), Output());

        await using (var connection = new Npgsql.NpgsqlConnection(AppFixture.ConnectionString(database)))
        {
            await connection.OpenAsync();
            await new Npgsql.NpgsqlCommand("""INSERT INTO "Settings" ("GroupKey", "Key", "Value") VALUES ('General', 'ApiKey', 'any-key')""", connection).ExecuteNonQueryAsync();
        }

        // The key is polled once a minute; the clean stop is followed by a start that the refused key fails.
        using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(4));
        // If the script is still running after four minutes, the wait throws and the finally block
        // kills the process tree.
        try { await process.WaitForExitAsync(timeout.Token); }
        finally { if (!process.HasExited) process.Kill(true); }
        Assert.NotEqual(0, process.ExitCode);
        Assert.Contains("ApiKey veritabanında tespit edildi", Output());
        Assert.Contains("Error retrieving container information.", Output());
    }

    /// <summary>
    /// Turns a refused connection into null so the poll keeps going while the app is not yet
    /// listening.
    /// </summary>
    private static async Task<HttpResponseMessage> Try(Func<Task<HttpResponseMessage>> call)
    {
        try { return await call(); }
        catch (HttpRequestException) { return null; }
    }
}

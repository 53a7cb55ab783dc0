using System.Net.WebSockets;
using System.Text;
using EntityModel.Internal;
using LorlaNor.Core;
using LorlaNor.Services.Settings;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace LorlaNor.Tests;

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
        foreach (var check in new[] { "Api", "Disc", "Dns", "Worker" })
            Assert.Contains($"\"{check}\"", body);
    }

    [Fact]
    public async Task Notify_on_the_database_reaches_a_connected_websocket()
    {
        using var socket = new ClientWebSocket();
        await socket.ConnectAsync(new Uri(AppFixture.Url.Replace("http", "ws") + "/ws"), CancellationToken.None);
        await Task.Delay(300);
        await _fixture.Sql("NOTIFY datachange, 'row 42 changed'");

        var buffer = new byte[1024];
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        var received = await socket.ReceiveAsync(buffer, timeout.Token);
        Assert.Contains("row 42 changed", Encoding.UTF8.GetString(buffer, 0, received.Count));
    }
}

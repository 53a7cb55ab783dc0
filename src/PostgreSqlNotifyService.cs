/*
 * Listens on a dedicated PostgreSQL connection for notifications on the datachange channel and
 * relays each payload as a text message to the open WebSockets registered in WsConnectionManager.
 * The Npgsql notification handler only pushes payloads into an unbounded in-memory channel. A
 * separate consumer task started in ExecuteAsync drains that channel and does the network sends,
 * so sending never runs inside the listener's wait. ExecuteAsync reopens the listener after any
 * failure with a 5-second pause, and on shutdown completes the channel and waits for the consumer
 * to finish.
 */
using System.Data;
using System.Text;
using System.Threading.Channels;
using Microsoft.Extensions.Hosting;
using Npgsql;
using Serilog;
using LorlaNor.Core.Configuration;

namespace LorlaNor.Services
{
    /// <summary>
    /// PostgreSQL LISTEN/NOTIFY bildirimlerini (datachange kanalı) dinleyip
    /// bağlı WebSocket istemcilerine ileten servis.
    /// </summary>
    public class PostgreSqlNotifyService : BackgroundService
    {
        private readonly DbConfig _dbConfig;
        private readonly WsConnectionManager _wsConnectionManager;
        private readonly Channel<string> _notifyChannel;
        private readonly string _connectionString;

        public PostgreSqlNotifyService(DbConfig dbConfig, WsConnectionManager wsConnectionManager)
        {
            _dbConfig = dbConfig;
            _wsConnectionManager = wsConnectionManager;
            // Unbounded, so the handler's TryWrite never waits and fails only once the writer has
            // been completed.
            _notifyChannel = Channel.CreateUnbounded<string>();

            // Disabling pooling gives the listener its own physical connection. Timeout and
            // CommandTimeout of 0 remove connect and command time limits. Keepalives every 15
            // seconds plus TCP keepalive help a dead link surface as a closed or broken state that
            // RunListenLoopAsync turns into a reconnect.
            var connectionStringBuilder = new NpgsqlConnectionStringBuilder(_dbConfig.ConnectionStringInternal)
            {
                Pooling = false,
                Timeout = 0,
                CommandTimeout = 0,
                KeepAlive = 15,
                TcpKeepAlive = true
            };
            _connectionString = connectionStringBuilder.ConnectionString;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // Started before the first listen attempt and not awaited until the retry loop ends,
            // so it is already draining when notifications arrive.
            var consumerTask = ProcessNotificationsAsync(stoppingToken);

            while (!stoppingToken.IsCancellationRequested)
            {
                // Only cancellation caused by shutdown exits the loop. Any other exception,
                // including an unrelated OperationCanceledException, is logged and retried.
                try
                {
                    await RunListenLoopAsync(stoppingToken);
                }
                catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception ex)
                {
                    Log.Logger.Error(ex, "PostgreSqlNotifyService listen loop crashed, retrying in 5s: {ExceptionDetail}", ex.ToString());
                    // The delay observes the token, so a shutdown during backoff exits at once
                    // instead of waiting out the 5 seconds.
                    try { await Task.Delay(TimeSpan.FromSeconds(5), stoppingToken); } catch (OperationCanceledException) { break; }
                }
            }

            // Completing the writer lets ReadAllAsync finish after buffered payloads are read.
            // TryComplete does not throw if the writer is already complete.
            _notifyChannel.Writer.TryComplete();
            await consumerTask;
        }

        private async Task RunListenLoopAsync(CancellationToken stoppingToken)
        {
            // Each attempt opens a fresh connection that is disposed when the method returns or
            // throws, so the Notification subscription goes away with it.
            await using var connection = new NpgsqlConnection(_connectionString);
            await connection.OpenAsync(stoppingToken);

            // Subscribed before LISTEN runs, so no notification is raised without a handler.
            connection.Notification += ConnectionOnNotification;

            await using (var cmd = new NpgsqlCommand("LISTEN datachange", connection))
            {
                await cmd.ExecuteNonQueryAsync(stoppingToken);
            }

            Log.Logger.Information("PostgreSqlNotifyService: LISTEN datachange başladı");

            while (!stoppingToken.IsCancellationRequested)
            {
                // Throwing hands control back to ExecuteAsync, which logs, waits 5 seconds and
                // opens a new connection.
                if (connection.State == ConnectionState.Closed || connection.State == ConnectionState.Broken)
                {
                    throw new InvalidOperationException($"PostgreSQL connection state: {connection.State}, yeniden bağlanılacak.");
                }

                try
                {
                    // Returns when a notification arrives, raising Notification on this call, or
                    // after 30 seconds. The timeout makes the loop recheck the connection state
                    // and cancellation regularly.
                    await connection.WaitAsync(TimeSpan.FromSeconds(30), stoppingToken);
                }
                catch (TimeoutException)
                {
                    // Normal; birazdan döngü başında connection state kontrol edilir.
                }
            }
        }

        private void ConnectionOnNotification(object sender, NpgsqlNotificationEventArgs e)
        {
            // An empty or null payload becomes "Changed", so a bare NOTIFY datachange still
            // reaches clients as the text "Changed".
            var payload = string.IsNullOrEmpty(e.Payload) ? "Changed" : e.Payload;
            if (!_notifyChannel.Writer.TryWrite(payload))
            {
                Log.Logger.Warning("PostgreSqlNotifyService: notification kanalına yazılamadı");
            }
        }

        private async Task ProcessNotificationsAsync(CancellationToken stoppingToken)
        {
            try
            {
                // Ends when the channel is completed and empty. If the token fires first it throws
                // instead, and the outer catch absorbs that.
                await foreach (var payload in _notifyChannel.Reader.ReadAllAsync(stoppingToken))
                {
                    try
                    {
                        // Encoded once per payload and the same bytes are reused for every socket.
                        var bytes = Encoding.UTF8.GetBytes(payload);
                        foreach (var socketPair in _wsConnectionManager._sockets)
                        {
                            var ws = socketPair.Value;
                            // Sockets that are not open are skipped here but left in the
                            // dictionary.
                            if (ws.State != System.Net.WebSockets.WebSocketState.Open) continue;
                            try
                            {
                                await ws.SendAsync(
                                    new ArraySegment<byte>(bytes),
                                    System.Net.WebSockets.WebSocketMessageType.Text,
                                    true,
                                    stoppingToken);
                            }
                            catch (Exception exSend)
                            {
                                // A failed send is logged and the loop moves on to the next
                                // socket, so one bad client does not stop delivery to the rest.
                                Log.Logger.Error(exSend, "PostgreSqlNotifyService: websocket send hatası");
                            }
                        }
                    }
                    catch (Exception exMsg)
                    {
                        Log.Logger.Error(exMsg, "PostgreSqlNotifyService: bildirim işlenemedi, payload atlandı");
                    }
                }
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
            }
        }
    }
}

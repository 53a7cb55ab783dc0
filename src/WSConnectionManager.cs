/*
 * Keeps live WebSockets in a thread-safe dictionary keyed by a new GUID string, and supports
 * adding, closing and broadcasting. Every close path goes through CloseSocketAsync, which attempts
 * a close handshake, swallows its errors, and then removes and disposes the socket. BroadcastAsync
 * sends a text message to open sockets and closes any that fail with a WebSocketException or are
 * not open.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Net.WebSockets;
using System.Text;

namespace LorlaNor.Services
{
    public class WsConnectionManager
    {
        public ConcurrentDictionary<string, WebSocket> _sockets { get; private set; }

        public WsConnectionManager()
        {
            _sockets = new ConcurrentDictionary<string, WebSocket>();
        }

        public string AddSocket(WebSocket socket)
        {
            // A random GUID makes a duplicate key practically impossible, so a failed TryAdd is
            // treated as an error.
            string id = Guid.NewGuid().ToString();

            if (_sockets.TryAdd(id, socket))
                return id;
            else
                throw new Exception("ConnectionsManager->AddSocket: Failed to add a new WebSocket");
        }

        public async Task CloseAllConnectionsAsync()
        {
            // ToList takes a snapshot because CloseSocketAsync removes entries during the loop.
            foreach (var item in _sockets.ToList())
                await CloseSocketAsync(item.Key, item.Value);
        }

        public async Task CloseAsync(WebSocket socket, WebSocketCloseStatus closeStatus, string closeDescription, CancellationToken cancellationToken, string id)
        {
            // Only a socket still registered under id is closed. An unknown or already removed id
            // does nothing.
            if (_sockets.TryRemove(id, out var existingSocket))
                await CloseSocketAsync(id, existingSocket, closeStatus, closeDescription, cancellationToken);
        }

        async Task CloseSocketAsync(string id, WebSocket socket, WebSocketCloseStatus closeStatus = WebSocketCloseStatus.NormalClosure, string description = null, CancellationToken cancellationToken = default)
        {
            try
            {
                // No close handshake is attempted on a socket already Closed or Aborted.
                if (socket.State != WebSocketState.Closed && socket.State != WebSocketState.Aborted)
                {
                    await socket.CloseAsync(closeStatus, description, cancellationToken);
                }
            }
            catch (Exception)
            {
                // Zaten kopmus socket'ler sessizce atlanir.
            }
            finally
            {
                // Runs even when the close throws, so the entry is always removed and the socket
                // disposed. TryRemove is harmless when CloseAsync already removed it.
                _sockets.TryRemove(id, out _);
                socket.Dispose();
            }
        }

        public async Task BroadcastAsync(string message)
        {
            var bytes = Encoding.UTF8.GetBytes(message);
            // Works on a snapshot, because failing or non-open sockets are removed from the
            // dictionary mid-loop.
            foreach (var pair in _sockets.ToList())
            {
                var socket = pair.Value;
                if (socket.State == WebSocketState.Open)
                {
                    try
                    {
                        await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None);
                    }
                    catch (WebSocketException)
                    {
                        // Only a WebSocketException drops the socket. Any other exception
                        // propagates to the caller.
                        await CloseSocketAsync(pair.Key, socket);
                    }
                }
                else
                {
                    await CloseSocketAsync(pair.Key, socket);
                }
            }
        }
    }
}

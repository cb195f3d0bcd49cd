/*
 * Relays the multiplayer game's UDP traffic through the website's dedicated WebSocket. The client
 * joins 127.0.0.1 on LocalPort; each datagram it sends becomes one binary message, and each binary
 * message from the website goes back as one datagram to the address that last sent.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;

namespace ReBlocksLauncher;

internal sealed class DedicatedConnection : IDisposable
{
    private readonly ClientWebSocket socket = new();
    private readonly UdpClient udp = new(new IPEndPoint(IPAddress.Loopback, 0));
    private readonly CancellationTokenSource stopping = new();
    private IPEndPoint? peer;

    public int LocalPort => ((IPEndPoint)udp.Client.LocalEndPoint).Port;

    /// <summary>
    /// Throws when the website refuses the token or cannot be reached; relaying then runs until
    /// Dispose.
    /// </summary>
    public async Task ConnectAsync(Uri site, string token)
    {
        UriBuilder address = new(new Uri(site, "api/launcher/dedicated"))
        {
            Scheme = site.Scheme == Uri.UriSchemeHttps ? "wss" : "ws",
        };
        socket.Options.SetRequestHeader("Authorization", "Bearer " + token);
        await socket.ConnectAsync(address.Uri, stopping.Token);
        _ = Task.Run(RelayFromClientAsync);
        _ = Task.Run(RelayFromServerAsync);
    }

    private async Task RelayFromClientAsync()
    {
        while (!stopping.IsCancellationRequested)
        {
            UdpReceiveResult datagram = await udp.ReceiveAsync();
            peer = datagram.RemoteEndPoint;
            await socket.SendAsync(new ArraySegment<byte>(datagram.Buffer),
                WebSocketMessageType.Binary, true, stopping.Token);
        }
    }

    private async Task RelayFromServerAsync()
    {
        byte[] buffer = new byte[65536];
        while (!stopping.IsCancellationRequested)
        {
            int length = 0;
            WebSocketReceiveResult message;
            do
            {
                message = await socket.ReceiveAsync(
                    new ArraySegment<byte>(buffer, length, buffer.Length - length), stopping.Token);
                length += message.Count;
            }
            while (!message.EndOfMessage);
            if (message.MessageType == WebSocketMessageType.Close) return;
            if (message.MessageType == WebSocketMessageType.Binary && peer is not null)
                await udp.SendAsync(buffer, length, peer);
        }
    }

    public void Dispose()
    {
        stopping.Cancel();
        udp.Close();
        socket.Dispose();
        stopping.Dispose();
    }
}

/*
 * A loopback TCP relay pairs each accepted connection with a new one to the server and copies
 * bytes both ways; Cut closes every open pair and, until Mend, closes new connections as soon as
 * they arrive.
 */
using System.Net;
using System.Net.Sockets;

namespace TaltaVel.Tests;

/// <summary>
/// The network between one party and the server: a TCP relay on 127.0.0.1 whose connections can be
/// cut, with new ones refused until it is mended.
/// </summary>
public sealed class CuttableLink : IDisposable
{
    /// <summary>
    /// Port 0 lets the system pick a free port, which the constructor reads back into Uri.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly Uri _server;
    private readonly List<TcpClient> _open = [];
    private volatile bool _cut;

    public CuttableLink(Uri server)
    {
        _server = server;
        _listener.Start();
        Uri = new Uri($"http://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}/");
        _ = AcceptAsync();
    }

    public Uri Uri { get; }

    public void Cut()
    {
        _cut = true;
        lock (_open)
        {
            _open.ForEach(c => c.Dispose());
            _open.Clear();
        }
    }

    public void Mend() => _cut = false;

    private async Task AcceptAsync()
    {
        while (true)
        {
            var client = await _listener.AcceptTcpClientAsync();
            if (_cut)
            {
                client.Dispose();
                continue;
            }
            var server = new TcpClient();
            await server.ConnectAsync(_server.Host, _server.Port);
            lock (_open) _open.AddRange([client, server]);
            // Whichever direction ends first, both sockets of the pair are disposed, so a close on
            // one side reaches the other.
            _ = Task.WhenAny(client.GetStream().CopyToAsync(server.GetStream()), server.GetStream().CopyToAsync(client.GetStream()))
                .ContinueWith(_ => { client.Dispose(); server.Dispose(); });
        }
    }

    public void Dispose()
    {
        _listener.Stop();
        Cut();
    }
}

// Stand-in backend for the QuadaLio client: the realtime TCP listener. Same frames as the client's
// TcpMessageClient (4-byte big-endian length + JSON, sealed by TcpFrameCodec): commands
// {id, cmd, data} get replies {id, code, message, data}; events go out as {event, data}.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using QuadaLio.Infrastructure.Realtime;

namespace QuadaLio.Server;

public sealed class Connection
{
    public readonly Channel<byte[]> Outbox = Channel.CreateUnbounded<byte[]>();
    public long UserId;
    public string Token = "", DeviceId = "";
    public readonly Dictionary<string, string> ChannelWatches = []; // subscription id -> channel id
    public TcpClient Client = null!;
}

public sealed class RealtimeHub
{
    private readonly ConcurrentDictionary<Connection, byte> _connections = new();
    private TcpListener? _listener;
    private CancellationTokenSource? _cts;
    public Store Store { get; set; } = null!;

    public int ConnectionCount => _connections.Count;

    public void Start(int port)
    {
        _cts = new CancellationTokenSource();
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        _ = AcceptLoopAsync(_listener, _cts.Token);
    }

    public void Stop()
    {
        _cts?.Cancel();
        _listener?.Stop();
        foreach (var connection in _connections.Keys) connection.Client.Dispose();
    }

    public bool IsOnline(long userId) => _connections.Keys.Any(c => c.UserId == userId);

    public void Push(long userId, string eventName, object data)
    {
        byte[]? frame = null;
        foreach (var connection in _connections.Keys.Where(c => c.UserId == userId))
        {
            frame ??= TcpFrameCodec.Encode(JsonSerializer.SerializeToUtf8Bytes(new { @event = eventName, data }, Api.Json));
            connection.Outbox.Writer.TryWrite(frame);
        }
    }

    /// <summary>Pushes a channel frame to every watch on the channel.</summary>
    public void PushChannel(string channelId, string eventName, Func<string, object> frameForSubscription)
    {
        foreach (var connection in _connections.Keys)
            foreach (var (subscription, cid) in connection.ChannelWatches.ToArray())
                if (cid == channelId)
                    Send(connection, eventName, frameForSubscription(subscription));
    }

    public void Send(Connection connection, string eventName, object data)
        => connection.Outbox.Writer.TryWrite(TcpFrameCodec.Encode(JsonSerializer.SerializeToUtf8Bytes(new { @event = eventName, data }, Api.Json)));

    public void Kick(string token, string reason, string message)
    {
        foreach (var connection in _connections.Keys.Where(c => c.Token == token))
        {
            connection.Outbox.Writer.TryWrite(TcpFrameCodec.Encode(JsonSerializer.SerializeToUtf8Bytes(
                new { @event = "auth.kicked", data = new { reason, message } }, Api.Json)));
            connection.Outbox.Writer.TryComplete();
        }
    }

    private async Task AcceptLoopAsync(TcpListener listener, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(token); }
            catch (Exception) { return; }
            _ = ServeAsync(new Connection { Client = client }, token);
        }
    }

    private async Task ServeAsync(Connection connection, CancellationToken token)
    {
        _connections[connection] = 0;
        var stream = connection.Client.GetStream();
        var writer = Task.Run(async () =>
        {
            await foreach (var frame in connection.Outbox.Reader.ReadAllAsync(token))
            {
                await stream.WriteAsync(frame, token);
                await stream.FlushAsync(token);
            }
            connection.Client.Client.Shutdown(SocketShutdown.Send);
        }, token);
        try
        {
            while (!token.IsCancellationRequested)
            {
                var payload = await TcpMessageClient.ReadFrameAsync(stream, token);
                if (payload is null) break;
                var frame = JsonNode.Parse(payload) as JsonObject;
                if (frame is null) continue;
                var id = frame["id"]?.GetValue<string>() ?? "";
                var command = frame["cmd"]?.GetValue<string>() ?? "";
                var data = frame["data"] as JsonObject ?? new JsonObject();
                object reply;
                try
                {
                    lock (Store.Gate)
                        reply = new { id, code = 0, message = "ok", data = RealtimeCommands.Handle(Store, connection, command, data) };
                }
                catch (ApiError error)
                {
                    reply = new { id, code = error.Code, message = error.Message, data = (object?)null };
                }
                connection.Outbox.Writer.TryWrite(TcpFrameCodec.Encode(JsonSerializer.SerializeToUtf8Bytes(reply, Api.Json)));
            }
        }
        catch (Exception) { }
        finally
        {
            _connections.TryRemove(connection, out _);
            connection.Outbox.Writer.TryComplete();
            connection.Client.Dispose();
            if (connection.UserId != 0 && !IsOnline(connection.UserId))
                lock (Store.Gate) Store.PresenceChanged(connection.UserId, false);
        }
    }
}

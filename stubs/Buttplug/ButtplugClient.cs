// Replacement for the Buttplug client package (not served by the registry): a small client of
// the Buttplug protocol, message version 3, over one WebSocket with System.Text.Json. Only the
// members that ToyPlayer calls.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

namespace Buttplug.Client;

/// <summary>
/// Where the server listens, e.g. ws://localhost:12345.
/// </summary>
public class ButtplugWebsocketConnector
{
    public ButtplugWebsocketConnector(Uri uri)
    {
        Uri = uri;
    }

    public Uri Uri { get; }
}

public class DeviceAddedEventArgs : EventArgs
{
    public DeviceAddedEventArgs(ButtplugClientDevice device)
    {
        Device = device;
    }

    public ButtplugClientDevice Device { get; }
}

public class DeviceRemovedEventArgs : EventArgs
{
    public DeviceRemovedEventArgs(ButtplugClientDevice device)
    {
        Device = device;
    }

    public ButtplugClientDevice Device { get; }
}

public class ButtplugClient
{
    private readonly string _name;
    private readonly ConcurrentDictionary<uint, TaskCompletionSource<(string Name, JsonObject Body)>> _pending = new();
    private readonly ConcurrentDictionary<uint, ButtplugClientDevice> _devices = new();
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private ClientWebSocket? _socket;
    private CancellationTokenSource? _pingCancellation;
    private int _lastId;
    private bool _disconnecting;

    public ButtplugClient(string name)
    {
        _name = name;
    }

    public event EventHandler<DeviceAddedEventArgs>? DeviceAdded;
    public event EventHandler<DeviceRemovedEventArgs>? DeviceRemoved;
    /// <summary>
    /// The server closed the connection; not raised by DisconnectAsync.
    /// </summary>
    public event EventHandler<EventArgs>? ServerDisconnect;

    /// <summary>
    /// Opens the socket, does the handshake and takes the server's device list (DeviceAdded for
    /// each device in it).
    /// </summary>
    public async Task ConnectAsync(ButtplugWebsocketConnector connector)
    {
        var socket = new ClientWebSocket();
        await socket.ConnectAsync(connector.Uri, CancellationToken.None);
        _socket = socket;
        _disconnecting = false;
        _ = Task.Run(() => ReceiveLoop(socket));

        var info = await SendAsync("RequestServerInfo", new JsonObject { ["ClientName"] = _name, ["MessageVersion"] = 3 });
        var maxPingTime = info["MaxPingTime"]?.GetValue<int>() ?? 0;
        if (maxPingTime > 0)
        {
            // The server drops a client that is silent for MaxPingTime ms, so a Ping goes out
            // at half that interval.
            _pingCancellation = new CancellationTokenSource();
            _ = PingLoop(maxPingTime / 2, _pingCancellation.Token);
        }

        var list = await SendAsync("RequestDeviceList", new JsonObject());
        foreach (var device in list["Devices"]?.AsArray() ?? new JsonArray())
        {
            AddDevice(device!.AsObject());
        }
    }

    public Task StartScanningAsync() => SendAsync("StartScanning", new JsonObject());

    public Task StopAllDevicesAsync() => SendAsync("StopAllDevices", new JsonObject());

    public async Task DisconnectAsync()
    {
        _disconnecting = true;
        _pingCancellation?.Cancel();
        if (_socket != null && _socket.State == WebSocketState.Open)
        {
            // The receive loop ends when the server answers the close.
            await _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
        }
        _devices.Clear();
    }

    /// <summary>
    /// Sends one message and waits for the reply that carries its Id; an Error reply throws.
    /// </summary>
    internal async Task<JsonObject> SendAsync(string messageName, JsonObject fields)
    {
        var socket = _socket ?? throw new InvalidOperationException("Not connected");
        var id = (uint)Interlocked.Increment(ref _lastId);
        fields["Id"] = id;
        var reply = new TaskCompletionSource<(string Name, JsonObject Body)>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pending[id] = reply;

        var frame = new JsonArray(new JsonObject { [messageName] = fields }).ToJsonString();
        await _sendLock.WaitAsync();
        try
        {
            await socket.SendAsync(Encoding.UTF8.GetBytes(frame), WebSocketMessageType.Text, true, CancellationToken.None);
        }
        catch
        {
            _pending.TryRemove(id, out _);
            throw;
        }
        finally
        {
            _sendLock.Release();
        }

        var (name, body) = await reply.Task;
        if (name == "Error")
        {
            throw new InvalidOperationException(body["ErrorMessage"]?.GetValue<string>() ?? "Buttplug error");
        }
        return body;
    }

    private async Task PingLoop(int intervalMs, CancellationToken token)
    {
        try
        {
            while (!token.IsCancellationRequested)
            {
                await Task.Delay(intervalMs, token);
                await SendAsync("Ping", new JsonObject());
            }
        }
        catch (Exception)
        {
            // Cancelled by DisconnectAsync, or the connection is gone.
        }
    }

    private async Task ReceiveLoop(ClientWebSocket socket)
    {
        var buffer = new byte[16 * 1024];
        var message = new MemoryStream();
        try
        {
            while (socket.State == WebSocketState.Open || socket.State == WebSocketState.CloseSent)
            {
                var result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    break;
                }
                message.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage)
                {
                    continue;
                }

                var text = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
                message.SetLength(0);
                foreach (var node in JsonNode.Parse(text)!.AsArray())
                {
                    var (name, value) = node!.AsObject().First();
                    Dispatch(name, value!.AsObject());
                }
            }
        }
        catch (Exception)
        {
            // The connection broke: handled below like a close.
        }

        foreach (var id in _pending.Keys)
        {
            if (_pending.TryRemove(id, out var waiting))
            {
                waiting.TrySetException(new InvalidOperationException("Connection closed"));
            }
        }
        _devices.Clear();
        if (!_disconnecting)
        {
            Raise(ServerDisconnect, EventArgs.Empty);
        }
    }

    private void Dispatch(string name, JsonObject body)
    {
        var id = body["Id"]?.GetValue<uint>() ?? 0;
        if (id != 0 && _pending.TryRemove(id, out var waiting))
        {
            waiting.TrySetResult((name, body));
            return;
        }

        // Id 0: events that the server sends on its own.
        if (name == "DeviceAdded")
        {
            AddDevice(body);
        }
        else if (name == "DeviceRemoved" && _devices.TryRemove(body["DeviceIndex"]!.GetValue<uint>(), out var removed))
        {
            Raise(DeviceRemoved, new DeviceRemovedEventArgs(removed));
        }
    }

    private void AddDevice(JsonObject info)
    {
        var device = new ButtplugClientDevice(this, info);
        // A device already known (from the list and again from a scan) is announced once.
        if (_devices.TryAdd(device.Index, device))
        {
            Raise(DeviceAdded, new DeviceAddedEventArgs(device));
        }
    }

    /// <summary>
    /// Calls each subscriber on its own: a subscriber's exception fails neither the call that
    /// raised the event nor the receive loop.
    /// </summary>
    private void Raise<T>(EventHandler<T>? handlers, T args)
    {
        if (handlers == null) return;
        foreach (EventHandler<T> handler in handlers.GetInvocationList())
        {
            try
            {
                handler(this, args);
            }
            catch (Exception)
            {
            }
        }
    }
}

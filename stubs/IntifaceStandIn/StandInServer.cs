// Stand-in for Intiface Central and the toys (not a rebuild of either): a Buttplug protocol
// server, message version 3, on http://localhost:PORT/ with four fixed devices that a scan
// finds. It answers the handshake, device list, scanning and device commands, prints every
// device command on one line and keeps them for tests to read.
using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

namespace IntifaceStandIn;

/// <summary>
/// A device command as it arrived: the message name (ScalarCmd, RotateCmd, LinearCmd,
/// StopDeviceCmd, StopAllDevices) and its fields.
/// </summary>
public record ReceivedCommand(string Name, JsonObject Body);

public sealed class StandInServer : IDisposable
{
    private static readonly string[] DeviceCommands = { "ScalarCmd", "RotateCmd", "LinearCmd", "StopDeviceCmd", "StopAllDevices" };

    private readonly HttpListener _listener = new();
    private readonly Action<string>? _log;
    private readonly List<ReceivedCommand> _commands = new();
    private readonly ConcurrentDictionary<WebSocket, bool> _sockets = new();

    public StandInServer(int port, Action<string>? log = null)
    {
        _listener.Prefixes.Add($"http://localhost:{port}/");
        _log = log;
    }

    /// <summary>
    /// Every device command received so far, in order.
    /// </summary>
    public IReadOnlyList<ReceivedCommand> Commands
    {
        get { lock (_commands) return _commands.ToList(); }
    }

    public void Start()
    {
        _listener.Start();
        _ = AcceptLoop();
    }

    public void Dispose()
    {
        foreach (var socket in _sockets.Keys)
        {
            socket.Abort();
        }
        _listener.Close();
    }

    /// <summary>
    /// 0: two-channel vibrator, 1: two-rotor rotator, 2: stroker, 3: two-channel oscillator.
    /// </summary>
    private static JsonObject[] Devices() => new[]
    {
        Device(0, "Stand-in Vibrator (2ch)", "ScalarCmd", 2, 20, "Vibrate"),
        Device(1, "Stand-in Rotator (2 rotors)", "RotateCmd", 2, 20, null),
        Device(2, "Stand-in Stroker", "LinearCmd", 1, 100, null),
        Device(3, "Stand-in Oscillator (2ch)", "ScalarCmd", 2, 20, "Oscillate")
    };

    private static JsonObject Device(uint index, string name, string command, int actuators, int steps, string? actuatorType)
    {
        var attributes = new JsonArray();
        for (int i = 0; i < actuators; i++)
        {
            var attribute = new JsonObject { ["FeatureDescriptor"] = "", ["StepCount"] = steps };
            if (actuatorType != null) attribute["ActuatorType"] = actuatorType;
            attributes.Add(attribute);
        }
        return new JsonObject
        {
            ["DeviceName"] = name,
            ["DeviceIndex"] = index,
            ["DeviceMessages"] = new JsonObject { [command] = attributes, ["StopDeviceCmd"] = new JsonObject() }
        };
    }

    private async Task AcceptLoop()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception)
            {
                return; // stopped
            }

            if (!context.Request.IsWebSocketRequest)
            {
                context.Response.StatusCode = 400;
                context.Response.Close();
                continue;
            }
            var webSocket = (await context.AcceptWebSocketAsync(null)).WebSocket;
            _ = Task.Run(() => Serve(webSocket));
        }
    }

    /// <summary>
    /// One client's connection. Each connection has its own scan: the device list holds the
    /// devices only after this client has scanned.
    /// </summary>
    private async Task Serve(WebSocket socket)
    {
        _sockets[socket] = true;
        bool scanned = false;
        var buffer = new byte[16 * 1024];
        var message = new MemoryStream();
        try
        {
            while (socket.State == WebSocketState.Open)
            {
                var result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                    break;
                }
                message.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage) continue;

                var text = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
                message.SetLength(0);
                foreach (var node in JsonNode.Parse(text)!.AsArray())
                {
                    var (name, value) = node!.AsObject().First();
                    var body = value!.AsObject();
                    var id = body["Id"]?.GetValue<uint>() ?? 0;
                    JsonObject reply;
                    bool scanStarted = false;
                    switch (name)
                    {
                        // A Buttplug server expects RequestServerInfo before any other message and
                        // compares the client's MessageVersion with its own, but this stub answers
                        // every message whether or not the handshake came first, and it never
                        // reads the client's ClientName or MessageVersion.
                        case "RequestServerInfo":
                            reply = Message("ServerInfo", new JsonObject
                            {
                                ["Id"] = id, ["ServerName"] = "Intiface stand-in", ["MessageVersion"] = 3, ["MaxPingTime"] = 0
                            });
                            break;
                        case "RequestDeviceList":
                            reply = Message("DeviceList", new JsonObject { ["Id"] = id, ["Devices"] = new JsonArray(scanned ? Devices() : Array.Empty<JsonObject>()) });
                            break;
                        case "StartScanning":
                            scanStarted = !scanned;
                            scanned = true;
                            reply = Ok(id);
                            break;
                        case "StopScanning":
                        case "Ping":
                            reply = Ok(id);
                            break;
                        default:
                            if (!DeviceCommands.Contains(name))
                            {
                                reply = Error(id, 3, $"Unknown message {name}");
                                break;
                            }
                            lock (_commands) _commands.Add(new ReceivedCommand(name, body));
                            _log?.Invoke($"{name} {body.ToJsonString()}");
                            var error = CheckDeviceCommand(name, body);
                            reply = error == null ? Ok(id) : Error(id, 4, error);
                            break;
                    }

                    await Send(socket, reply);
                    if (scanStarted)
                    {
                        foreach (var device in Devices())
                        {
                            device.Insert(0, "Id", 0);
                            await Send(socket, Message("DeviceAdded", device));
                        }
                    }
                }
            }
        }
        catch (Exception)
        {
            // The client went away.
        }
        _sockets.TryRemove(socket, out _);
    }

    /// <summary>
    /// Null when the command names a known device and, in each element, an actuator index that
    /// the device has for that command; otherwise the error text.
    /// </summary>
    private static string? CheckDeviceCommand(string name, JsonObject body)
    {
        if (name == "StopAllDevices") return null;
        var index = body["DeviceIndex"]?.GetValue<uint>() ?? uint.MaxValue;
        var device = Devices().FirstOrDefault(d => d["DeviceIndex"]!.GetValue<uint>() == index);
        if (device == null) return $"Unknown device {index}";
        if (name == "StopDeviceCmd") return null;

        var attributes = device["DeviceMessages"]![name] as JsonArray;
        var listName = name switch { "ScalarCmd" => "Scalars", "RotateCmd" => "Rotations", _ => "Vectors" };
        foreach (var item in body[listName]?.AsArray() ?? new JsonArray())
        {
            var actuator = item!["Index"]!.GetValue<int>();
            if (attributes == null || actuator < 0 || actuator >= attributes.Count)
            {
                return $"Device {index} has no {name} actuator {actuator}";
            }
        }
        return null;
    }

    private static JsonObject Message(string name, JsonObject fields) => new() { [name] = fields };

    private static JsonObject Ok(uint id) => Message("Ok", new JsonObject { ["Id"] = id });

    private static JsonObject Error(uint id, int code, string text) =>
        Message("Error", new JsonObject { ["Id"] = id, ["ErrorMessage"] = text, ["ErrorCode"] = code });

    private static async Task Send(WebSocket socket, JsonObject message)
    {
        var frame = new JsonArray(message).ToJsonString();
        await socket.SendAsync(Encoding.UTF8.GetBytes(frame), WebSocketMessageType.Text, true, CancellationToken.None);
    }
}

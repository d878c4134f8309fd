using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Buttplug.Client;
using IntifaceStandIn;
using ToyPlayer.Services;
using Xunit;

namespace ToyPlayer.Tests;

/// <summary>
/// The stand-in server on a free port, a ButtplugManager connected to it as the device window
/// connects it, and the test's own client for taking devices (as the device picker hands them).
/// </summary>
public sealed class StandInHarness : IAsyncDisposable
{
    public const uint Vibrator = 0, Rotator = 1, Stroker = 2;

    private readonly ButtplugClient _client = new("tests");
    private readonly Dictionary<uint, ButtplugClientDevice> _devices = new();

    private StandInHarness(int port)
    {
        Port = port;
        Server = new StandInServer(port);
        Server.Start();
    }

    public int Port { get; }
    public StandInServer Server { get; }
    public ButtplugManager Manager { get; } = new();

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static async Task<StandInHarness> StartAsync(bool connectManager = true)
    {
        var harness = new StandInHarness(FreePort());
        if (connectManager)
        {
            Assert.True(await harness.Manager.ConnectAsync($"ws://localhost:{harness.Port}"));
        }
        harness._client.DeviceAdded += (s, e) => { lock (harness._devices) harness._devices[e.Device.Index] = e.Device; };
        await harness._client.ConnectAsync(new ButtplugWebsocketConnector(new Uri($"ws://localhost:{harness.Port}")));
        await harness._client.StartScanningAsync();
        return harness;
    }

    /// <summary>
    /// Puts the stand-in's device into a slot as the program does.
    /// </summary>
    public async Task<ButtplugClientDevice> AssignAsync(int slot, uint deviceIndex)
    {
        var device = await Until(() => { lock (_devices) return _devices.GetValueOrDefault(deviceIndex); });
        Manager.AssignDeviceToSlot(slot, device);
        return device;
    }

    /// <summary>
    /// Waits until the stand-in has received `count` commands of that name; returns their fields.
    /// </summary>
    public Task<List<JsonObject>> Received(string name, int count) =>
        Until(() =>
        {
            var found = Server.Commands.Where(c => c.Name == name).Select(c => c.Body).ToList();
            return found.Count >= count ? found : null;
        });

    private static async Task<T> Until<T>(Func<T?> probe) where T : class
    {
        for (int i = 0; i < 500; i++)
        {
            if (probe() is T value) return value;
            await Task.Delay(10);
        }
        throw new TimeoutException("The stand-in did not get what was expected in 5 s");
    }

    public async ValueTask DisposeAsync()
    {
        await _client.DisconnectAsync();
        await Manager.DisconnectAsync();
        Server.Dispose();
    }
}

using Xunit;
using static ToyPlayer.Tests.StandInHarness;

namespace ToyPlayer.Tests;

public class ButtplugManagerTests
{
    [Fact]
    public async Task ConnectAsync_ReportsSuccessAndFailure()
    {
        await using var harness = await StartAsync(connectManager: false);
        Assert.True(await harness.Manager.ConnectAsync($"ws://localhost:{harness.Port}"));
        Assert.True(harness.Manager.IsConnected);
        Assert.Equal("接続成功", harness.Manager.StatusMessage);

        var nobody = new Services.ButtplugManager();
        Assert.False(await nobody.ConnectAsync($"ws://localhost:{FreePort()}"));
        Assert.False(nobody.IsConnected);
        Assert.StartsWith("接続失敗", nobody.StatusMessage);
    }

    [Fact]
    public async Task DisconnectAsync_ClearsSlotsAndConnection()
    {
        await using var harness = await StartAsync();
        // Two different slots are filled, so the check after disconnecting covers more than one
        // slot being cleared.
        await harness.AssignAsync(0, Vibrator);
        await harness.AssignAsync(3, Rotator);

        await harness.Manager.DisconnectAsync();

        Assert.All(harness.Manager.DeviceSlots, slot => Assert.Null(slot.Device));
        Assert.False(harness.Manager.IsConnected);
    }

    [Fact]
    public async Task AvailableDevicesWithEmpty_KeepsWrappersOfRemainingToys()
    {
        await using var harness = await StartAsync();
        var manager = harness.Manager;
        var rotator = await harness.AssignAsync(0, Rotator);
        var vibrator = await harness.AssignAsync(0, Vibrator);
        manager.AvailableDevices.Add(vibrator);
        // Only the vibrator has been added to AvailableDevices, so the list with the empty entry
        // is [empty, vibrator], and index 1 is the vibrator's wrapper.
        var chosen = manager.AvailableDevicesWithEmpty[1];

        // A picker whose chosen wrapper leaves its items writes null into its slot.
        manager.AvailableDevices.Add(rotator);
        // The same wrapper object must survive the list changing. A rebuilt wrapper would drop out
        // of a picker's items and clear that picker's slot.
        Assert.Same(chosen, manager.AvailableDevicesWithEmpty[1]);
        Assert.Same(rotator, manager.AvailableDevicesWithEmpty[2].Device);

        manager.AvailableDevices.Remove(rotator);
        Assert.Equal(new[] { null, vibrator }, manager.AvailableDevicesWithEmpty.Select(w => w.Device));
        Assert.Same(chosen, manager.AvailableDevicesWithEmpty[1]);
    }

    [Fact]
    public async Task TestDevice_ReversedChannel_DrivesTheOtherActuatorThenStops()
    {
        await using var harness = await StartAsync();
        await harness.AssignAsync(0, Vibrator);
        var slot = harness.Manager.DeviceSlots[0];
        slot.IsChannelReversed = true;
        var raised = new List<string?>();
        slot.PropertyChanged += (s, e) => raised.Add(e.PropertyName);

        // The test is deliberately not awaited yet, so CanTest and its PropertyChanged
        // notification can be seen while it runs.
        var test = harness.Manager.TestDevice(0, 0);
        // The test buttons are bound to CanTest: it must turn off, and say so, while a test runs.
        Assert.False(slot.CanTest);
        Assert.Contains(nameof(slot.CanTest), raised);
        await test;

        // With the channel reversed, the test drives actuator 1 at 0.5 and keeps actuator 0 at
        // 0.0, all in one ScalarCmd. It is followed by a StopDeviceCmd to the vibrator, and
        // CanTest is back on once the test has finished.
        var scalars = (await harness.Received("ScalarCmd", 1)).Single()["Scalars"]!.AsArray();
        Assert.Equal(2, scalars.Count);
        Assert.Equal(0.0, scalars.Single(s => (int)s!["Index"]! == 0)!["Scalar"]!.GetValue<double>());
        Assert.Equal(0.5, scalars.Single(s => (int)s!["Index"]! == 1)!["Scalar"]!.GetValue<double>());
        Assert.Equal(Vibrator, (await harness.Received("StopDeviceCmd", 1)).Single()["DeviceIndex"]!.GetValue<uint>());
        Assert.True(slot.CanTest);
    }

    [Fact]
    public async Task ControlDevice_OnRotator_TurnsTheRotorsWithRotateCmd()
    {
        await using var harness = await StartAsync();
        await harness.AssignAsync(1, Rotator);

        // With -1 as the channel argument, both rotors get 0.4. The rotator must be sent only
        // RotateCmd, never ScalarCmd.
        await harness.Manager.ControlDevice(1, -1, 0.4);

        var rotations = (await harness.Received("RotateCmd", 1)).Single()["Rotations"]!.AsArray();
        Assert.Equal(new[] { 0.4, 0.4 }, rotations.Select(r => r!["Speed"]!.GetValue<double>()));
        Assert.DoesNotContain(harness.Server.Commands, c => c.Name == "ScalarCmd");
    }
}

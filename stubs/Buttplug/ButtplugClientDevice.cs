// Replacement for the Buttplug client package (not served by the registry): a device as the
// server describes it, and the commands that ToyPlayer sends to it (Buttplug message version 3).
using System.Text.Json.Nodes;
using Buttplug.Core.Messages;

namespace Buttplug.Client;

/// <summary>
/// One actuator of a device: its Index in the device's command and its number of steps.
/// </summary>
public record ActuatorAttributes(uint Index, uint StepCount);

public class ButtplugClientDevice
{
    private readonly ButtplugClient _client;

    internal ButtplugClientDevice(ButtplugClient client, JsonObject info)
    {
        _client = client;
        Name = info["DeviceName"]?.GetValue<string>() ?? "";
        Index = info["DeviceIndex"]!.GetValue<uint>();
        var messages = info["DeviceMessages"]?.AsObject() ?? new JsonObject();
        VibrateAttributes = Attributes(messages, "ScalarCmd", nameof(ActuatorType.Vibrate));
        OscillateAttributes = Attributes(messages, "ScalarCmd", nameof(ActuatorType.Oscillate));
        RotateAttributes = Attributes(messages, "RotateCmd", null);
        LinearAttributes = Attributes(messages, "LinearCmd", null);
    }

    public string Name { get; }
    public uint Index { get; }
    public IReadOnlyList<ActuatorAttributes> VibrateAttributes { get; }
    public IReadOnlyList<ActuatorAttributes> RotateAttributes { get; }
    public IReadOnlyList<ActuatorAttributes> LinearAttributes { get; }
    public IReadOnlyList<ActuatorAttributes> OscillateAttributes { get; }

    /// <summary>
    /// The elements of one command's attribute array (of one ActuatorType, for ScalarCmd); an
    /// element's position in the array is its actuator Index.
    /// </summary>
    private static List<ActuatorAttributes> Attributes(JsonObject messages, string command, string? actuatorType)
    {
        var result = new List<ActuatorAttributes>();
        if (messages[command] is JsonArray array)
        {
            for (int i = 0; i < array.Count; i++)
            {
                if (actuatorType == null || array[i]?["ActuatorType"]?.GetValue<string>() == actuatorType)
                {
                    result.Add(new ActuatorAttributes((uint)i, array[i]?["StepCount"]?.GetValue<uint>() ?? 0));
                }
            }
        }
        return result;
    }

    public Task VibrateAsync(double speed) =>
        ScalarAsync(VibrateAttributes.Select(a => new ScalarCmd.ScalarSubcommand(a.Index, speed, ActuatorType.Vibrate)));

    public Task OscillateAsync(double speed) =>
        ScalarAsync(OscillateAttributes.Select(a => new ScalarCmd.ScalarSubcommand(a.Index, speed, ActuatorType.Oscillate)));

    public Task ScalarAsync(IEnumerable<ScalarCmd.ScalarSubcommand> scalars) =>
        Send("ScalarCmd", "Scalars", scalars.Select(s => new JsonObject
        {
            ["Index"] = s.Index,
            ["Scalar"] = s.Scalar,
            ["ActuatorType"] = s.ActuatorType.ToString()
        }));

    public Task RotateAsync(double speed, bool clockwise) =>
        RotateAsync(RotateAttributes.Select(_ => new RotateCmd.RotateCommand(speed, clockwise)));

    /// <summary>
    /// The i-th command goes to rotor i.
    /// </summary>
    public Task RotateAsync(IEnumerable<RotateCmd.RotateCommand> rotations) =>
        Send("RotateCmd", "Rotations", rotations.Select((r, i) => new JsonObject
        {
            ["Index"] = i,
            ["Speed"] = r.Speed,
            ["Clockwise"] = r.Clockwise
        }));

    public Task LinearAsync(uint duration, double position) =>
        LinearAsync(LinearAttributes.Select(_ => new LinearCmd.VectorCommand(position, duration)));

    /// <summary>
    /// The i-th vector goes to axis i.
    /// </summary>
    public Task LinearAsync(IEnumerable<LinearCmd.VectorCommand> vectors) =>
        Send("LinearCmd", "Vectors", vectors.Select((v, i) => new JsonObject
        {
            ["Index"] = i,
            ["Duration"] = v.Duration,
            ["Position"] = v.Position
        }));

    public Task Stop() => _client.SendAsync("StopDeviceCmd", new JsonObject { ["DeviceIndex"] = Index });

    private Task Send(string command, string listName, IEnumerable<JsonObject> items) =>
        _client.SendAsync(command, new JsonObject
        {
            ["DeviceIndex"] = Index,
            [listName] = new JsonArray(items.ToArray<JsonNode>())
        });
}

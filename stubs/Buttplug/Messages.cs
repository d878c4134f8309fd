// Replacement for the Buttplug client package's message types (the package is not served by
// the registry): only the actuator type and the three command records that ToyPlayer builds.
namespace Buttplug.Core.Messages;

/// <summary>
/// Actuator kind named in a ScalarCmd.
/// </summary>
public enum ActuatorType
{
    Vibrate,
    Rotate,
    Oscillate
}

public static class ScalarCmd
{
    /// <summary>
    /// One actuator's value (0.0-1.0) in a ScalarCmd.
    /// </summary>
    public record ScalarSubcommand(uint Index, double Scalar, ActuatorType ActuatorType);
}

public static class RotateCmd
{
    /// <summary>
    /// One rotor's speed (0.0-1.0) and direction; its place in the list is the rotor's index.
    /// </summary>
    public record RotateCommand(double Speed, bool Clockwise);
}

public static class LinearCmd
{
    /// <summary>
    /// One linear axis' target position (0.0-1.0) and travel time in ms; its place in the list
    /// is the axis' index.
    /// </summary>
    public record VectorCommand(double Position, uint Duration);
}

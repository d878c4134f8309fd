// Replacement for the Buttplug client package's message types (the package is not served by
// the registry): only the actuator type and the three command records that ToyPlayer builds.
namespace Buttplug.Core.Messages;

/// <summary>
/// ScalarCmd のアクチュエーター種別 / Actuator kind named in a ScalarCmd.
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
    public class ScalarSubcommand
    {
        public ScalarSubcommand(uint index, double scalar, ActuatorType actuatorType)
        {
            Index = index;
            Scalar = scalar;
            ActuatorType = actuatorType;
        }

        public uint Index { get; }
        public double Scalar { get; }
        public ActuatorType ActuatorType { get; }
    }
}

public static class RotateCmd
{
    /// <summary>
    /// One rotor's speed (0.0-1.0) and direction; its place in the list is the rotor's index.
    /// </summary>
    public class RotateCommand
    {
        public RotateCommand(double speed, bool clockwise)
        {
            Speed = speed;
            Clockwise = clockwise;
        }

        public double Speed { get; }
        public bool Clockwise { get; }
    }
}

public static class LinearCmd
{
    /// <summary>
    /// One linear axis' target position (0.0-1.0) and travel time in ms; its place in the list
    /// is the axis' index.
    /// </summary>
    public class VectorCommand
    {
        public VectorCommand(double position, uint duration)
        {
            Position = position;
            Duration = duration;
        }

        public double Position { get; }
        public uint Duration { get; }
    }
}

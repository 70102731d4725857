/*
 * Read-only steer value; the tests expect it to equal the NormalizedSteer command.
 */
namespace VehicleDynamics.AGX
{
    public interface ISteer
    {
        float CurrentSteer { get; }
    }
}

/*
 * Nine float commands and one bool that asks the articulation to auto-center. The example matches
 * command-line names against these properties, and the tests write them directly.
 */
namespace VehicleDynamics.AGX
{
    // What an operator's input writes and the grader's control step reads.
    public interface IGraderAGX
    {
        float NormalizedMoldboardTipSpeedCmd { get; set; }
        float NormalizedMoldboardSideShiftSpeedCmd { get; set; }
        float NormalizedCircleRotationSpeedCmd { get; set; }
        float NormalizedArticulationCmd { get; set; }
        float NormalizedSteer { get; set; }
        float NormalizedFrontWheelsLeanCmd { get; set; }
        float NormalizedLeftLiftCylinderCmd { get; set; }
        float NormalizedRightLiftCylinderCmd { get; set; }
        float NormalizedDrawbarShiftCmd { get; set; }
        bool NormalizedArticulationAutoCenterCmd { get; set; }
    }
}

/*
 * Tells whether the machine moves forward: true only while the driven wheel hinge turns faster
 * than 0.01, so standing still or reversing gives false.
 */
using AGXUnity;
using UnityEngine;

namespace VehicleDynamics.AGX
{
    public class DriveTrainAGX : MonoBehaviour
    {
        private const float ForwardSpeedThreshold = 0.01f;

        // The driven wheel hinge.
        [SerializeField] private Constraint _wheelHinge;

        public bool IsGoingForward()
        {
            return _wheelHinge.GetCurrentSpeed() > ForwardSpeedThreshold;
        }
    }
}

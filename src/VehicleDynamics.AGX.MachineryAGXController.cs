/*
 * Base for a machine whose joints follow operator commands on each physics step. Unity's Start
 * calls Init, which finds the DriveTrainAGX on the same object and has the subclass collect its
 * joint references. FixedUpdate then runs the subclass's SetConstraintsSpeed only while _init and
 * controllerEnabled are both true. EnableController switches the subclass between resetting its
 * joints to speed control and locking them where they stand. The helpers fetch primary
 * controllers, set speeds as command × mod × rpm factor, and test positions against ranges and
 * commands against the dead zone.
 */
using AGXUnity;
using UnityEngine;

namespace VehicleDynamics.AGX
{
    public abstract class MachineryAGXController : MonoBehaviour
    {
        /// <summary>
        /// A joint counts as at a range end when it is within 0.001 of it, in radians or metres.
        /// </summary>
        private const float RangeTolerance = 0.001f;
        private const float CommandDeadZone = 0.01f;

        [SerializeField] protected bool isTestScene;
        protected bool controllerEnabled;
        protected bool _init;

        // The engine-speed factor on every hydraulic speed.
        [SerializeField] protected float RPMmod = 1f;

        protected DriveTrainAGX _driveTrain;

        private void Start()
        {
            Init();
        }

        private void FixedUpdate()
        {
            if (_init && controllerEnabled)
                SetConstraintsSpeed();
        }

        /// <summary>
        /// _driveTrain is null if no DriveTrainAGX is on the same object. An override must call
        /// this method to get _driveTrain and the constraint references.
        /// </summary>
        public virtual void Init()
        {
            _driveTrain = GetComponent<DriveTrainAGX>();
            InitializeConstraintsReferences();
        }

        // The operator takes (true) or leaves (false) the controls.
        public void EnableController(bool value)
        {
            controllerEnabled = value;
            if (value)
                ControllerConstraintsReset();
            else
                LockConstraints();
        }

        protected abstract void InitializeConstraintsReferences();

        protected abstract void LockConstraints();

        protected abstract void SetConstraintsSpeed();

        protected abstract void ControllerConstraintsReset();

        protected TargetSpeedController GetTargetSpeedController(Constraint constraint)
        {
            return constraint.GetController<TargetSpeedController>(Constraint.ControllerType.Primary);
        }

        protected LockController GetLockController(Constraint constraint)
        {
            return constraint.GetController<LockController>(Constraint.ControllerType.Primary);
        }

        /// <summary>
        /// Returns null when the native joint is the other kind, because of the as cast.
        /// </summary>
        protected agx.Prismatic InitializeNativePrismatic(Constraint constraint)
        {
            return constraint.Native as agx.Prismatic;
        }

        protected agx.Hinge InitializeNativeHinge(Constraint constraint)
        {
            return constraint.Native as agx.Hinge;
        }

        protected void SetPrismaticSpeed(agx.Prismatic prismatic, TargetSpeedController speedController, float value, float mod, float rpmMod)
        {
            SetSpeed(speedController, value, mod, rpmMod);
        }

        protected void SetHingeSpeed(agx.Hinge hinge, TargetSpeedController speedController, float value, float mod, float rpmMod)
        {
            SetSpeed(speedController, value, mod, rpmMod);
        }

        /// <summary>
        /// Speed is value × mod × rpmMod. For example, a command of 0.5 on a joint with mod 6 at
        /// rpmMod 0.5 gives 1.5 per second. The lock controller is left as it is.
        /// </summary>
        private void SetSpeed(TargetSpeedController speedController, float value, float mod, float rpmMod)
        {
            speedController.Enable = true;
            speedController.Speed = value * mod * rpmMod;
        }

        /// <summary>
        /// Holds the joint where it is now: the speed drops to 0 and the lock takes the current
        /// position. Speed control itself stays enabled.
        /// </summary>
        protected void LockConstraint(Constraint constraint, TargetSpeedController speedController, LockController lockController)
        {
            speedController.Speed = 0;
            lockController.Position = constraint.GetCurrentAngle();
            lockController.Enable = true;
        }

        /// <summary>
        /// Returns early for a null constraint, through Unity's bool conversion. Otherwise it moves
        /// the joint from the lock to speed control at 0 with LockAtZeroSpeed, so the joint holds
        /// still until a command arrives.
        /// </summary>
        protected void ResetConstraint(Constraint constraint, TargetSpeedController speedController, LockController lockController)
        {
            if (!constraint)
                return;
            lockController.Enable = false;
            speedController.Enable = true;
            speedController.Speed = 0;
            speedController.LockAtZeroSpeed = true;
        }

        /// <summary>
        /// True only when the command pushes toward Max and the joint is within 0.001 of it. With
        /// Max 0.2, a command of 1 at 0.1995 counts, but a command of −1 there does not, so a
        /// command back into the range is never reported as at the end.
        /// </summary>
        protected bool IsConstraintOnMaxRange(Constraint constraint, float cmd, RangeController rangeController)
        {
            return cmd > 0 && constraint.GetCurrentAngle() >= rangeController.Range.Max - RangeTolerance;
        }

        protected bool IsConstraintOnMinRange(Constraint constraint, float cmd, RangeController rangeController)
        {
            return cmd < 0 && constraint.GetCurrentAngle() <= rangeController.Range.Min + RangeTolerance;
        }

        /// <summary>
        /// Strictly inside both ends by the same 0.001 margin, so a joint within 0.001 of either
        /// end is not in range.
        /// </summary>
        protected bool IsConstraintInRange(Constraint constraint, RangeController rangeController)
        {
            float angle = constraint.GetCurrentAngle();
            return angle > rangeController.Range.Min + RangeTolerance && angle < rangeController.Range.Max - RangeTolerance;
        }

        // 0 at the range's Min, 1 at its Max.
        protected float GetNormalizedValue(Constraint constraint, RangeController rangeController)
        {
            var range = rangeController.Range;
            // Not clamped: a range of −0.4 to 0.4 at 0.2 gives 0.75, and a position past an end
            // gives a value below 0 or above 1. Equal Min and Max divide by zero.
            return (constraint.GetCurrentAngle() - range.Min) / (range.Max - range.Min);
        }

        protected float GetHingeDegrees(Constraint constraint)
        {
            return constraint.GetCurrentAngle() * Mathf.Rad2Deg;
        }

        // A command counts once it is out of the dead zone around zero.
        protected bool HasValue(float value)
        {
            // 0.005 counts as no command, and −0.02 counts as one.
            return Mathf.Abs(value) > CommandDeadZone;
        }
    }
}

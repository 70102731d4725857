/*
 * Drives the jointed parts of a simulated grader (blade tip, side shift, circle rotation, frame
 * articulation, wheel steer and lean, lift cylinders, drawbar and the two blade-structure slides)
 * by switching each AGX constraint between a target-speed motor and a lock.
 * InitializeConstraintsReferences caches the speed, lock and range controllers and the native
 * joint for every assigned Constraint and then sets _init. After that, SetConstraintsSpeed turns
 * the Normalized...Cmd properties into a drive-or-lock decision per joint, and in test scenes
 * Update does the same from inspector sliders while controllerEnabled is false. Each Set method
 * clears the joint's lock and marks it active. Each Lock method is skipped while the lock is
 * already on, so the lock's Enable flag and the active flag stay paired.
 */
using Veltenex.AGXAddons;
using AGXUnity;
using UnityEngine;
using System;

namespace VehicleDynamics.AGX
{
    /// <summary>
    /// Every joint follows one pattern: a Constraint field, cached speed/lock/range controllers, a
    /// native joint, an active flag, a Set/Lock pair and a command-driven Set...Speed step. Adding
    /// a joint means extending each of these, plus LockConstraints, SetConstraintsSpeed and
    /// ControllerConstraintsReset, or it will not be driven, locked or reset.
    /// </summary>
    public class GraderController : MachineryAGXController, IGraderAGX, ISteer
    {
        /// <summary>
        /// Read only by Update in test scenes. When true, EnableAutoCenter runs after the
        /// articulation slider has set a speed, so centering wins. It turns the articulation speed
        /// controller off and holds the hinge at position 0 every frame.
        /// </summary>
        public bool autoCenterTest;

        #region TEST_VARIABLES

        /// <summary>
        /// Test-scene slider. Update drives the tip at this normalized speed when it is nonzero and
        /// locks the joint when it is exactly 0. The paired Normalized...Cmd property is the
        /// runtime command read by SetConstraintsSpeed, and the same split holds for the sliders
        /// and commands below.
        /// </summary>
        [SerializeField] 
        [Range(-1, 1)]
        private float _moldboardTip;
        public float NormalizedMoldboardTipSpeedCmd { get; set; }

        [SerializeField]
        [Range(-1, 1)]
        private float _moldboardSideShift;
        public float NormalizedMoldboardSideShiftSpeedCmd { get; set; }

        [SerializeField]
        [Range(-1, 1)]
        private float _circleRotation;
        public float NormalizedCircleRotationSpeedCmd { get; set; }

        /// <summary>
        /// Update passes this slider to SetArticulationRotation as a speed, so it rotates the
        /// articulation hinge rather than centering it. Centering in test scenes comes from
        /// autoCenterTest, and at runtime from NormalizedArticulationAutoCenterCmd.
        /// </summary>
        [SerializeField] 
        [Range(-1, 1)]
        private float _articulationAutoCenter;
        public float NormalizedArticulationCmd { get; set; }

        [SerializeField]
        [Range(-1, 1)]
        protected float _drive;

        /// <summary>
        /// One slider feeds both the left and right steer hinges in Update. Each side still has its
        /// own lock, so an unassigned hinge on one side does not stop the other.
        /// </summary>
        [SerializeField]
        [Range(-1, 1)]
        protected float _wheelSteer;
        public float NormalizedLeftWheelSteerCmd { get; set; }
        public float NormalizedRightWheelSteerCmd { get; set; }

        /// <summary>
        /// Drives both lean hinges in Update. NormalizedFrontWheelsLeanCmd likewise drives both
        /// hinges at runtime, each checked against its own range controller.
        /// </summary>
        [SerializeField]
        [Range(-1, 1)]
        protected float _wheelLean;
        public float NormalizedFrontWheelsLeanCmd { get; set; }

        [SerializeField]
        [Range(-1, 1)]
        protected float _leftLiftCylinder;
        /// <summary>
        /// Read by three steps: the left lift cylinder, the left blade-structure slide (only while
        /// BladeUnlocked) and SetDrawbarShift, which keeps the drawbar unlocked while either lift
        /// command is nonzero.
        /// </summary>
        public float NormalizedLeftLiftCylinderCmd { get; set; }

        [SerializeField]
        [Range(-1, 1)]
        protected float _rightLiftCylinder;
        /// <summary>
        /// Mirrors the left command. It drives the right lift cylinder and the right
        /// blade-structure slide, and also holds the drawbar unlocked while it has a value.
        /// </summary>
        public float NormalizedRightLiftCylinderCmd { get; set; }

        [SerializeField]
        [Range(-1, 1)]
        protected float _drawbarShift;
        public float NormalizedDrawbarShiftCmd { get; set; }

        /// <summary>
        /// When true, SetArticulationRotationSpeed skips its own lock branch. EnableAutoCenter then
        /// holds the articulation hinge locked at position 0 at the end of the same step.
        /// </summary>
        public bool NormalizedArticulationAutoCenterCmd { get; set; }
        public bool InputsBlocked { get; set; }
        /// <summary>
        /// The single steer command for both steer hinges; CurrentSteer returns it unchanged.
        /// </summary>
        public float NormalizedSteer { get; set; }

        #endregion

        #region CONSTRAINTS

        /// <summary>
        /// Inspector-assigned joints. Any may be left unassigned. InitializeConstraintsReferences
        /// then leaves that joint's cached controllers null, and the Lock methods return early for
        /// it.
        /// </summary>
        [SerializeField] private Constraint MoldboardTipPrismatic;
        [SerializeField] private Constraint MoldboardSideShiftPrismatic;
        [SerializeField] private Constraint CircleRotationHinge;
        [SerializeField] private Constraint ArticulationHinge;
        [SerializeField] private Constraint LeftWheelSteerHinge;
        [SerializeField] private Constraint RightWheelSteerHinge;
        [SerializeField] private Constraint LeftWheelLeanHinge;
        [SerializeField] private Constraint RightWheelLeanHinge;
        [SerializeField] private Constraint LeftLiftCylinderPrismatic;
        [SerializeField] private Constraint RightLiftCylinderPrismatic;
        [SerializeField] private Constraint DrawbarShiftHinge;
        [SerializeField] private Constraint DrawbarShiftPrismatic;
        /// <summary>
        /// Blade-structure slides move only while BladeUnlocked is true, driven by the matching
        /// lift-cylinder command. The right slide's current position also selects the range applied
        /// to both lift cylinders.
        /// </summary>
        [SerializeField] private Constraint BucketStructureRightPrismatic;
        [SerializeField] private Constraint BucketStructureLeftPrismatic;
        /// <summary>
        /// Used only by MoldboardTipValue to report an angle. Driving the tip goes through
        /// MoldboardTipPrismatic and its controllers.
        /// </summary>
        [SerializeField] private Constraint _moldboardTipHinge;

        // AGXUnity fields
        private TargetSpeedController _moldboardTipSpeedController;
        private TargetSpeedController _moldboardSideShiftSpeedController;
        private TargetSpeedController _circleRotationSpeedController;
        private TargetSpeedController _articulationSpeedController;
        private TargetSpeedController _leftWheelSteerSpeedController;
        private TargetSpeedController _rightWheelSteerSpeedController;
        private TargetSpeedController _leftWheelLeanSpeedController;
        private TargetSpeedController _rightWheelLeanSpeedController;
        private TargetSpeedController _leftLiftCylinderSpeedController;
        private TargetSpeedController _rightLiftCylinderSpeedController;
        private TargetSpeedController _drawbarShiftSpeedController;
        private TargetSpeedController _bucketStructureRightSpeedController;
        private TargetSpeedController _bucketStructureLeftSpeedController;

        /// <summary>
        /// Lock controllers hold a joint in place. The Lock methods treat Enable == true as
        /// "already locked" and return early, so every Set method must clear Enable before driving,
        /// or later lock requests would be skipped.
        /// </summary>
        private LockController _moldboardTipLockController;
        private LockController _moldboardSideShiftLockController;
        private LockController _circleRotationLockController;
        private LockController _articulationLockController;
        private LockController _leftWheelSteerLockController;
        private LockController _rightWheelSteerLockController;
        private LockController _leftWheelLeanLockController;
        private LockController _rightWheelLeanLockController;
        private LockController _leftLiftCylinderLockController;
        private LockController _rightLiftCylinderLockController;
        private LockController _drawbarShiftLockController;
        private LockController _bucketStructureRightLockController;
        private LockController _bucketStructureLeftLockController;

        //Natives
        private agx.Prismatic _moldboardTipNativePrismatic;
        private agx.Prismatic _moldboardSideShiftNativePrismatic;
        /// <summary>
        /// Drawbar shift is driven through this prismatic native. The DrawbarShiftHinge constraint
        /// is only read by DrawbarShiftValue.
        /// </summary>
        private agx.Prismatic _drawbarShiftNativePrismatic;
        private agx.Hinge _circleRotationNativeHinge;
        private agx.Hinge _articulationNativeHinge;
        private agx.Hinge _leftWheelSteerNativeHinge;
        private agx.Hinge _rightWheelSteerNativeHinge;
        private agx.Hinge _leftWheelLeanNativeHinge;
        private agx.Hinge _rightWheelLeanNativeHinge;
        private agx.Prismatic _leftLiftCylinderNativePrismatic;
        private agx.Prismatic _rightLiftCylinderNativePrismatic;
        private agx.Hinge _drawbarShiftNativeHinge;
        private agx.Prismatic _bucketStructureRightNativePrismatic;
        private agx.Prismatic _bucketStructureLeftNativePrismatic;

        //Constraint ranges
        private RangeController _moldboardTipRangeController;
        /// <summary>
        /// Limits for each joint, fetched as the Primary controller. The Set...Speed steps pass
        /// them to the max/min checks, so a joint at a limit is locked instead of being pushed
        /// further. The two lift-cylinder ranges are rewritten every step by
        /// SetLeftAndRightCylinderRanges.
        /// </summary>
        private RangeController _moldboardSideShiftRangeController;
        private RangeController _circleRotationRangeController;
        private RangeController _articulationRangeController;
        private RangeController _leftWheelSteerRangeController;
        private RangeController _rightWheelSteerRangeController;
        private RangeController _leftWheelLeanRangeController;
        private RangeController _rightWheelLeanRangeController;
        private RangeController _leftLiftCylinderRangeController;
        private RangeController _rightLiftCylinderRangeController;
        private RangeController _drawbarShiftRangeController;
        private RangeController _bucketStructureRightRangeController;
        private RangeController _bucketStructureLeftRangeController;

        //Constraint active state
        private bool _moldboardTipActive;
        /// <summary>
        /// Set true by the matching Set method and false by the matching Lock method. The public
        /// Is...Active properties combine the flag with an in-range check.
        /// </summary>
        private bool _moldboardSideShiftActive;
        private bool _circleRotationActive;
        private bool _articulationActive;
        private bool _leftWheelSteerActive;
        private bool _rightWheelSteerActive;
        private bool _leftWheelLeanActive;
        private bool _rightWheelLeanActive;
        private bool _leftLiftCylinderActive;
        private bool _rightLiftCylinderActive;
        private bool _drawbarShiftActive;
        private bool _bucketStructureRightActive;
        private bool _bucketStructureLeftActive;

        //Utils
        private float lastMoldboardSideShiftValue = 0;
        /// <summary>
        /// Previous step's command, used to pause a joint for one step when the command's sign
        /// changes. Unity's Mathf.Sign returns 1 for 0, so moving from a command of 0 to -0.4
        /// compares 1 with -1 and locks once. Moving from 0 to +0.4 drives at once.
        /// </summary>
        private float lastCircleRotationValue = 0;
        private float lastArticulationValue = 0;
        private bool lastAutoCenterValue = false;

        /// <summary>
        /// Per-joint scale factors passed, with RPMmod, to SetPrismaticSpeed or SetHingeSpeed. Both
        /// wheel steer hinges share wheelSteerMod, and both lean hinges share wheelLeanMod.
        /// </summary>
        [SerializeField] private float moldboardTipMod = 0.2f;
        [SerializeField] private float moldboardSideShiftMod = 4f;
        [SerializeField] private float circleRotationMod = 6f;
        [SerializeField] private float articulationRotationMod = 0.8f;
        [SerializeField] private float wheelSteerMod = 0.5f;
        [SerializeField] private float wheelLeanMod = 0.5f;
        [SerializeField] private float liftCylinderMod = 0.5f;
        [SerializeField] private float bucketStructureAuxMod = 0.5f;
        [SerializeField] private float drawbarShiftMod = 0.5f;

        /// <summary>
        /// Compared by BucketAngle; both must be assigned before that property is read.
        /// </summary>
        [SerializeField] private Transform bucketTransform;
        [SerializeField] private Transform bodyTransform;

        /// <summary>
        /// Returns the negated result of GetHingeDegrees, or 0 when no hinge is assigned. A caller
        /// cannot tell an unassigned hinge from one at zero.
        /// </summary>
        public float MoldboardTipValue
        {
            get
            {
                if (_moldboardTipHinge != null)
                {
                    return -GetHingeDegrees(_moldboardTipHinge);
                }
                else
                {
                    return 0;
                }
            }
        }
        public float MoldboardSideShiftValue
        {
            get
            {
                return MoldboardSideShiftPrismatic != null ? 0 : 0;
            }
        }
        public float CircleRotationValue
        {
            get
            {
                if (CircleRotationHinge != null)
                {
                    return -GetHingeDegrees(CircleRotationHinge);
                }
                else
                {
                    return 0;
                }
            }
        }
        public float ArticulationValue
        {
            get
            {
                if (ArticulationHinge != null)
                {
                    return -GetHingeDegrees(ArticulationHinge);
                }
                else
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// Reads only the left lean hinge as the lean of both wheels.
        /// </summary>
        public float LeanValue
        {
            get
            {
                if (LeftWheelLeanHinge != null)
                {
                    return -GetHingeDegrees(LeftWheelLeanHinge);
                }
                else
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// Reads only the left steer hinge as the steer of both wheels.
        /// </summary>
        public float SteerValue
        {
            get
            {
                if (LeftWheelSteerHinge != null)
                {
                    return -GetHingeDegrees(LeftWheelSteerHinge);
                }
                else
                {
                    return 0;
                }
            }
        }
        public float LeftLiftCylinderValue { get; }
        public float RightLiftCylinderValue { get; }

        /// <summary>
        /// Unlike the other angle properties, this one is not negated.
        /// </summary>
        public float DrawbarShiftValue
        {
            get
            {
                if (DrawbarShiftHinge != null)
                {
                    return GetHingeDegrees(DrawbarShiftHinge);
                }
                else
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// Mathf.DeltaAngle gives the signed shortest difference, wrapped to ±180. With bucket z =
        /// 350 and body z = 10, DeltaAngle returns +20, so BucketAngle is -20 instead of 340.
        /// </summary>
        public float BucketAngle => -Mathf.DeltaAngle(bucketTransform.localEulerAngles.z, bodyTransform.localEulerAngles.z);

        public float Effectiveness { get; set; }
        #endregion

        /// <summary>
        /// The serialized default is used only when no left lift cylinder is assigned. Otherwise
        /// InitializeConstraintsReferences overwrites it with the left cylinder's configured range.
        /// SetLeftAndRightCylinderRanges applies it while the right blade structure is away from
        /// both of its limits.
        /// </summary>
        [SerializeField] private AGXUnity.RangeReal  _originalLiftCylinderRange = new AGXUnity.RangeReal(-0.306f, 0.306f);
        /// <summary>
        /// Range applied to both lift cylinders while the right blade structure sits at, or within
        /// _bucketStructureThreshold of, one of its limits.
        /// </summary>
        [SerializeField] private AGXUnity.RangeReal _upperBoundRange = new AGXUnity.RangeReal(-0.5f, 1.6f);
        /// <summary>
        /// Tolerance compared against the right blade structure's GetCurrentAngle value, in the
        /// same units as its range.
        /// </summary>
        [SerializeField] private float _bucketStructureThreshold = 0.5f;

        public float CurrentSteer => NormalizedSteer;

        /// <summary>
        /// True only while the last decision drove the joint and IsConstraintInRange accepts its
        /// position. The three properties below follow the same rule for their joints.
        /// </summary>
        public bool IsMoldboardTipActive => _moldboardTipActive && IsMoldboardTipInRange();

        public bool IsMoldboardSideShiftActive => _moldboardSideShiftActive && IsMoldboardSideShiftInRange();

        public bool IsCircleRotationActive => _circleRotationActive && IsCircleRotationInRange();

        public bool IsArticulationAutoCenterActive => _articulationActive && IsArticulationAutoCenterInRange();

        /// <summary>
        /// Computed as 1 minus the hinge's normalized position within its range.
        /// </summary>
        public float ArticulationDirection => 1f - GetNormalizedValue(ArticulationHinge, _articulationRangeController);

        public bool IsBladeDigging => CheckIsBladeDigging();

        [SerializeField] private Transform leftBucketPivot;

        [SerializeField] private Transform rightBucketPivot;

        [SerializeField] private Transform leftCabinPivot;

        [SerializeField] private Transform rightCabinPivot;

        [SerializeField] private Transform leftFrontWheel;

        [SerializeField] private Transform rightFrontWheel;

        [SerializeField] private Transform leftCornerTransform;

        [SerializeField] private Transform rightCornerTransform;

        [SerializeField] private Transform groundLevelReference;

        /// <summary>
        /// Fetched in Init and read by CheckIsBladeDigging, so IsBladeDigging needs Init to have
        /// run first.
        /// </summary>
        AGXCollisionWithTerrain collisionWithTerrain;

        /// <summary>
        /// Gate for both blade-structure slides. While false, their Set...Speed steps always lock
        /// them.
        /// </summary>
        public bool BladeUnlocked;

        /// <summary>
        /// Runs base.Init first, then caches the terrain-collision component on this GameObject.
        /// </summary>
        public override void Init()
        {
            base.Init();
            collisionWithTerrain = GetComponent<AGXCollisionWithTerrain>();
        }

        /// <summary>
        /// Runs only in test scenes and after constraint references are cached. The sliders act
        /// only while controllerEnabled is false. A slider at exactly 0 locks its joint; any other
        /// value drives it.
        /// </summary>
        private void Update()
        {

            if (!isTestScene)
                return;

            if (!_init)
                return;

            if (!controllerEnabled)
            {


                // Moldboard and circle
                if (MoldboardTipPrismatic && _moldboardTip != 0)
                    SetMoldboardTip(_moldboardTip);
                else
                    LockMoldboardTip();

                if (MoldboardSideShiftPrismatic && _moldboardSideShift != 0)
                    SetMoldboardSideShift(_moldboardSideShift);
                else
                    LockMoldboardSideShift();

                if (CircleRotationHinge && _circleRotation != 0)
                    SetCircleRotation(_circleRotation);
                else
                    LockCircleRotation();

                // Articulation
                if (ArticulationHinge && _articulationAutoCenter != 0)
                    SetArticulationRotation(_articulationAutoCenter);
                else
                    LockArticulationRotation();

                // Wheels
                if (LeftWheelSteerHinge && _wheelSteer != 0)
                    SetLeftWheelSteer(_wheelSteer);
                else
                    LockLeftWheelSteer();

                if (RightWheelSteerHinge && _wheelSteer != 0)
                    SetRightWheelSteer(_wheelSteer);
                else
                    LockRightWheelSteer();

                if (LeftWheelLeanHinge && _wheelLean != 0)
                    SetLeftWheelLean(_wheelLean);
                else
                    LockLeftWheelLean();

                if (RightWheelLeanHinge && _wheelLean != 0)
                    SetRightWheelLean(_wheelLean);
                else
                    LockRightWheelLean();

                // Cylinders and lift
                if (LeftLiftCylinderPrismatic && _leftLiftCylinder != 0)
                    SetLeftLiftCylinder(_leftLiftCylinder);
                else
                    LockLeftLiftCylinder();

                if (RightLiftCylinderPrismatic && _rightLiftCylinder != 0)
                    SetRightLiftCylinder(_rightLiftCylinder);
                else
                    LockRightLiftCylinder();

                if (DrawbarShiftPrismatic && _drawbarShift != 0)
                    SetDrawbarShift(_drawbarShift);
                else
                    LockDrawbarShift();

                // Runs after the articulation slider step, so when autoCenterTest is true it
                // replaces that drive with a lock at position 0.
                EnableAutoCenter(autoCenterTest);
            }
        }

        #region CONSTRAINT_MODIFICATIONS
        /// <summary>
        /// The lock is cleared before the speed is set, so the two controllers are not both holding
        /// the joint. Marking it active lets the next Lock call act instead of returning early.
        /// </summary>
        public void SetMoldboardTip(float value)
        {
            _moldboardTipLockController.Enable = false;
            SetPrismaticSpeed(_moldboardTipNativePrismatic, _moldboardTipSpeedController, value, moldboardTipMod, RPMmod);
            _moldboardTipActive = true;
        }

        public void SetMoldboardSideShift(float value)
        {
            _moldboardSideShiftLockController.Enable = false;
            SetPrismaticSpeed(_moldboardSideShiftNativePrismatic, _moldboardSideShiftSpeedController, value, moldboardSideShiftMod, RPMmod);
            _moldboardSideShiftActive = true;
        }

        public void SetCircleRotation(float value)
        {
            _circleRotationLockController.Enable = false;
            SetHingeSpeed(_circleRotationNativeHinge, _circleRotationSpeedController, value, circleRotationMod, RPMmod);
            _circleRotationActive = true;
        }

        public void SetArticulationRotation(float value)
        {
            // The speed controller is re-enabled explicitly because EnableAutoCenter turns it off.
            // Without this, a drive command after centering would have no effect.
            _articulationLockController.Enable = false;
            _articulationSpeedController.Enable = true;
            SetHingeSpeed(_articulationNativeHinge, _articulationSpeedController, value, articulationRotationMod, RPMmod);
            _articulationActive = true;
        }

        public void SetLeftWheelSteer(float value)
        {
            _leftWheelSteerLockController.Enable = false;
            SetHingeSpeed(_leftWheelSteerNativeHinge, _leftWheelSteerSpeedController, value, wheelSteerMod, RPMmod);
            _leftWheelSteerActive = true;
        }

        public void SetRightWheelSteer(float value)
        {
            _rightWheelSteerLockController.Enable = false;
            SetHingeSpeed(_rightWheelSteerNativeHinge, _rightWheelSteerSpeedController, value, wheelSteerMod, RPMmod);
            _rightWheelSteerActive = true;
        }

        public void SetLeftWheelLean(float value)
        {
            _leftWheelLeanLockController.Enable = false;
            SetHingeSpeed(_leftWheelLeanNativeHinge, _leftWheelLeanSpeedController, value, wheelLeanMod, RPMmod);
            _leftWheelLeanActive = true;
        }

        public void SetRightWheelLean(float value)
        {
            _rightWheelLeanLockController.Enable = false;
            SetHingeSpeed(_rightWheelLeanNativeHinge, _rightWheelLeanSpeedController, value, wheelLeanMod, RPMmod);
            _rightWheelLeanActive = true;
        }

        public void SetLeftLiftCylinder(float value)
        {
            _leftLiftCylinderLockController.Enable = false;
            // Moving a lift cylinder frees the drawbar: its lock is disabled and LockAtZeroSpeed
            // is cleared, so the drawbar joint is not held while a cylinder moves. SetDrawbarShift
            // then keeps it unlocked for as long as either lift command has a value.
            if (DrawbarShiftPrismatic)
            {
                _drawbarShiftLockController.Enable = false;
                _drawbarShiftSpeedController.LockAtZeroSpeed = false;
            }
            SetPrismaticSpeed(_leftLiftCylinderNativePrismatic, _leftLiftCylinderSpeedController, value, liftCylinderMod, RPMmod);
            _leftLiftCylinderActive = true;
        }

        public void SetRightLiftCylinder(float value)
        {
            _rightLiftCylinderLockController.Enable = false;
            if (DrawbarShiftPrismatic)
            {
                _drawbarShiftLockController.Enable = false;
                _drawbarShiftSpeedController.LockAtZeroSpeed = false;
            }
            SetPrismaticSpeed(_rightLiftCylinderNativePrismatic, _rightLiftCylinderSpeedController, value, liftCylinderMod, RPMmod);
            _rightLiftCylinderActive = true;
        }

        public void SetDrawbarShift(float value)
        {
            _drawbarShiftLockController.Enable = false;
            SetPrismaticSpeed(_drawbarShiftNativePrismatic, _drawbarShiftSpeedController, value, drawbarShiftMod, RPMmod);
            _drawbarShiftActive = true;
        }

        /// <summary>
        /// True only when the drive train reports forward motion and the terrain collision
        /// component reports a contact tagged "Bucket".
        /// </summary>
        bool CheckIsBladeDigging()
        {
            return (_driveTrain.IsGoingForward() && collisionWithTerrain.ContactHasTag("Bucket"));
        }

        public void SetBucketStructureRight(float value)
        {
            _bucketStructureRightLockController.Enable = false;
            SetPrismaticSpeed(_bucketStructureRightNativePrismatic, _bucketStructureRightSpeedController, value, bucketStructureAuxMod, RPMmod);
            _bucketStructureRightActive = true;
        }

        public void SetBucketStructureLeft(float value)
        {
            _bucketStructureLeftLockController.Enable = false;
            SetPrismaticSpeed(_bucketStructureLeftNativePrismatic, _bucketStructureLeftSpeedController, value, bucketStructureAuxMod, RPMmod);
            _bucketStructureLeftActive = true;
        }
        #endregion

        #region INIT_CONSTRAINTS_REFERENCE
        /// <summary>
        /// Caches the controllers and native joint for each assigned constraint and skips
        /// unassigned ones. _init is set true at the end even when none are assigned, which lets
        /// Update start running.
        /// </summary>
        protected override void InitializeConstraintsReferences()
        {
            if (MoldboardTipPrismatic)
            {
                _moldboardTipSpeedController = GetTargetSpeedController(MoldboardTipPrismatic);
                _moldboardTipLockController = GetLockController(MoldboardTipPrismatic);
                _moldboardTipNativePrismatic = InitializeNativePrismatic(MoldboardTipPrismatic);

                _moldboardTipRangeController = MoldboardTipPrismatic.GetController<RangeController>(Constraint.ControllerType.Primary);
            }

            if (MoldboardSideShiftPrismatic)
            {
                _moldboardSideShiftSpeedController = GetTargetSpeedController(MoldboardSideShiftPrismatic);
                _moldboardSideShiftLockController = GetLockController(MoldboardSideShiftPrismatic);
                _moldboardSideShiftNativePrismatic = InitializeNativePrismatic(MoldboardSideShiftPrismatic);

                _moldboardSideShiftRangeController = MoldboardSideShiftPrismatic.GetController<RangeController>(Constraint.ControllerType.Primary);
            }


            if (CircleRotationHinge)
            {
                _circleRotationSpeedController = GetTargetSpeedController(CircleRotationHinge);
                _circleRotationLockController = GetLockController(CircleRotationHinge);
                _circleRotationNativeHinge = InitializeNativeHinge(CircleRotationHinge);

                _circleRotationRangeController = CircleRotationHinge.GetController<RangeController>(Constraint.ControllerType.Primary);
            }


            if (ArticulationHinge)
            {
                _articulationSpeedController = GetTargetSpeedController(ArticulationHinge);
                _articulationLockController = GetLockController(ArticulationHinge);
                _articulationNativeHinge = InitializeNativeHinge(ArticulationHinge);

                _articulationRangeController = ArticulationHinge.GetController<RangeController>(Constraint.ControllerType.Primary);
            }

            if (LeftWheelSteerHinge)
            {
                _leftWheelSteerSpeedController = GetTargetSpeedController(LeftWheelSteerHinge);
                _leftWheelSteerLockController = GetLockController(LeftWheelSteerHinge);
                _leftWheelSteerNativeHinge = InitializeNativeHinge(LeftWheelSteerHinge);

                _leftWheelSteerRangeController = LeftWheelSteerHinge.GetController<RangeController>(Constraint.ControllerType.Primary);
            }

            if (RightWheelSteerHinge)
            {
                _rightWheelSteerSpeedController = GetTargetSpeedController(RightWheelSteerHinge);
                _rightWheelSteerLockController = GetLockController(RightWheelSteerHinge);
                _rightWheelSteerNativeHinge = InitializeNativeHinge(RightWheelSteerHinge);

                _rightWheelSteerRangeController = RightWheelSteerHinge.GetController<RangeController>(Constraint.ControllerType.Primary);
            }

            if (LeftWheelLeanHinge)
            {
                _leftWheelLeanSpeedController = GetTargetSpeedController(LeftWheelLeanHinge);
                _leftWheelLeanLockController = GetLockController(LeftWheelLeanHinge);
                _leftWheelLeanNativeHinge = InitializeNativeHinge(LeftWheelLeanHinge);

                _leftWheelLeanRangeController = LeftWheelLeanHinge.GetController<RangeController>(Constraint.ControllerType.Primary);
            }

            if (RightWheelLeanHinge)
            {
                _rightWheelLeanSpeedController = GetTargetSpeedController(RightWheelLeanHinge);
                _rightWheelLeanLockController = GetLockController(RightWheelLeanHinge);
                _rightWheelLeanNativeHinge = InitializeNativeHinge(RightWheelLeanHinge);

                _rightWheelLeanRangeController = RightWheelLeanHinge.GetController<RangeController>(Constraint.ControllerType.Primary);
            }

            if (LeftLiftCylinderPrismatic)
            {
                _leftLiftCylinderSpeedController = GetTargetSpeedController(LeftLiftCylinderPrismatic);
                _leftLiftCylinderLockController = GetLockController(LeftLiftCylinderPrismatic);
                _leftLiftCylinderNativePrismatic = InitializeNativePrismatic(LeftLiftCylinderPrismatic);

                // The left cylinder's range is read here, before any step has called
                // SetLeftAndRightCylinderRanges. This keeps the saved value the configured range
                // rather than one already swapped to _upperBoundRange.
                _leftLiftCylinderRangeController = LeftLiftCylinderPrismatic.GetController<RangeController>(Constraint.ControllerType.Primary);
                // Save original lift cylinder range.
                _originalLiftCylinderRange = _leftLiftCylinderRangeController.Range;
            }

            if (RightLiftCylinderPrismatic)
            {
                _rightLiftCylinderSpeedController = GetTargetSpeedController(RightLiftCylinderPrismatic);
                _rightLiftCylinderLockController = GetLockController(RightLiftCylinderPrismatic);
                _rightLiftCylinderNativePrismatic = InitializeNativePrismatic(RightLiftCylinderPrismatic);

                _rightLiftCylinderRangeController = RightLiftCylinderPrismatic.GetController<RangeController>(Constraint.ControllerType.Primary);
            }

            if (DrawbarShiftPrismatic)
            {
                _drawbarShiftSpeedController = GetTargetSpeedController(DrawbarShiftPrismatic);
                _drawbarShiftLockController = GetLockController(DrawbarShiftPrismatic);
                _drawbarShiftNativePrismatic = InitializeNativePrismatic(DrawbarShiftPrismatic);

                _drawbarShiftRangeController = DrawbarShiftPrismatic.GetController<RangeController>(Constraint.ControllerType.Primary);
            }

            if (BucketStructureRightPrismatic)
            {
                _bucketStructureRightSpeedController = GetTargetSpeedController(BucketStructureRightPrismatic);
                _bucketStructureRightLockController = GetLockController(BucketStructureRightPrismatic);
                _bucketStructureRightNativePrismatic = InitializeNativePrismatic(BucketStructureRightPrismatic);

                _bucketStructureRightRangeController = BucketStructureRightPrismatic.GetController<RangeController>(Constraint.ControllerType.Primary);
            }

            if (BucketStructureLeftPrismatic)
            {
                _bucketStructureLeftSpeedController = GetTargetSpeedController(BucketStructureLeftPrismatic);
                _bucketStructureLeftLockController = GetLockController(BucketStructureLeftPrismatic);
                _bucketStructureLeftNativePrismatic = InitializeNativePrismatic(BucketStructureLeftPrismatic);
                _bucketStructureLeftRangeController = BucketStructureLeftPrismatic.GetController<RangeController>(Constraint.ControllerType.Primary);
            }

            _init = true;
        }
        #endregion

        #region CONSTRAINTS_LOCK_OPTIONS

        /// <summary>
        /// Locks all thirteen joints. Each Lock call returns early for an unassigned constraint or
        /// a lock that is already on.
        /// </summary>
        protected override void LockConstraints()
        {
            LockMoldboardTip();
            LockMoldboardSideShift();
            LockCircleRotation();
            LockArticulationRotation();
            LockLeftWheelSteer();
            LockRightWheelSteer();
            LockLeftWheelLean();
            LockRightWheelLean();
            LockLeftLiftCylinder();
            LockRightLiftCylinder();
            LockDrawbarShift();
            LockBucketStructureRight();
            LockBucketStructureLeft();
        }

        /// <summary>
        /// The order matters. Cylinder ranges are set before the lift cylinders so their limit
        /// checks use this step's range. The lift cylinders run before SetDrawbarShift, which reads
        /// their commands. EnableAutoCenter follows the articulation step so that centering
        /// overrides a drive.
        /// </summary>
        protected override void SetConstraintsSpeed()
        {
            SetMoldboardTipSpeed();
            SetMoldboardSideShiftSpeed();
            SetCircleRotationSpeed();
            SetArticulationRotationSpeed();
            SetLeftWheelSteer();
            SetRightWheelSteer();
            SetLeftWheelLean();
            SetRightWheelLean();
            SetLeftAndRightCylinderRanges();
            SetLeftLiftCylinder();
            SetRightLiftCylinder();
            SetDrawbarShift();
            EnableAutoCenter(NormalizedArticulationAutoCenterCmd);
            SetBucketStructureRight();
            SetBucketStructureLeft();
        }

        /// <summary>
        /// Passes each constraint with its cached speed and lock controllers to ResetConstraint.
        /// Unassigned joints pass null controllers.
        /// </summary>
        protected override void ControllerConstraintsReset()
        {
            ResetConstraint(MoldboardTipPrismatic, _moldboardTipSpeedController, _moldboardTipLockController);
            ResetConstraint(MoldboardSideShiftPrismatic, _moldboardSideShiftSpeedController, _moldboardSideShiftLockController);
            ResetConstraint(CircleRotationHinge, _circleRotationSpeedController, _circleRotationLockController);
            ResetConstraint(ArticulationHinge, _articulationSpeedController, _articulationLockController);
            ResetConstraint(LeftWheelSteerHinge, _leftWheelSteerSpeedController, _leftWheelSteerLockController);
            ResetConstraint(RightWheelSteerHinge, _rightWheelSteerSpeedController, _rightWheelSteerLockController);
            ResetConstraint(LeftWheelLeanHinge, _leftWheelLeanSpeedController, _leftWheelLeanLockController);
            ResetConstraint(RightWheelLeanHinge, _rightWheelLeanSpeedController, _rightWheelLeanLockController);
            ResetConstraint(LeftLiftCylinderPrismatic, _leftLiftCylinderSpeedController, _leftLiftCylinderLockController);
            ResetConstraint(RightLiftCylinderPrismatic, _rightLiftCylinderSpeedController, _rightLiftCylinderLockController);
            ResetConstraint(DrawbarShiftPrismatic, _drawbarShiftSpeedController, _drawbarShiftLockController);
            ResetConstraint(BucketStructureRightPrismatic, _bucketStructureRightSpeedController, _bucketStructureRightLockController);
            ResetConstraint(BucketStructureLeftPrismatic, _bucketStructureLeftSpeedController, _bucketStructureLeftLockController);
        }

        /// <summary>
        /// Returns early when the constraint is missing or already locked. LockConstraint therefore
        /// runs once per transition from driving to locked, and the active flag is cleared at the
        /// same time. The Lock methods below follow the same rule.
        /// </summary>
        private void LockMoldboardTip()
        {
            if (!MoldboardTipPrismatic || _moldboardTipLockController.Enable)
                return;
            LockConstraint(MoldboardTipPrismatic, _moldboardTipSpeedController, _moldboardTipLockController);
            _moldboardTipActive = false;
        }

        private void LockMoldboardSideShift()
        {
            if (!MoldboardSideShiftPrismatic || _moldboardSideShiftLockController.Enable)
                return;
            LockConstraint(MoldboardSideShiftPrismatic, _moldboardSideShiftSpeedController, _moldboardSideShiftLockController);
            _moldboardSideShiftActive = false;
        }

        private void LockCircleRotation()
        {
            if (!CircleRotationHinge || _circleRotationLockController.Enable)
                return;
            LockConstraint(CircleRotationHinge, _circleRotationSpeedController, _circleRotationLockController);
            _circleRotationActive = false;
        }

        private void LockArticulationRotation()
        {
            if (!ArticulationHinge || _articulationLockController.Enable)
                return;
            LockConstraint(ArticulationHinge, _articulationSpeedController, _articulationLockController);
            _articulationActive = false;
        }

        private void LockLeftWheelSteer()
        {
            if (!LeftWheelSteerHinge || _leftWheelSteerLockController.Enable)
                return;
            LockConstraint(LeftWheelSteerHinge, _leftWheelSteerSpeedController, _leftWheelSteerLockController);
            _leftWheelSteerActive = false;
        }
        private void LockRightWheelSteer()
        {
            if (!RightWheelSteerHinge || _rightWheelSteerLockController.Enable)
                return;
            LockConstraint(RightWheelSteerHinge, _rightWheelSteerSpeedController, _rightWheelSteerLockController);
            _rightWheelSteerActive = false;
        }

        private void LockLeftWheelLean()
        {
            if (!LeftWheelLeanHinge || _leftWheelLeanLockController.Enable)
                return;
            LockConstraint(LeftWheelLeanHinge, _leftWheelLeanSpeedController, _leftWheelLeanLockController);
            _leftWheelLeanActive = false;
        }

        private void LockRightWheelLean()
        {
            if (!RightWheelLeanHinge || _rightWheelLeanLockController.Enable)
                return;
            LockConstraint(RightWheelLeanHinge, _rightWheelLeanSpeedController, _rightWheelLeanLockController);
            _rightWheelLeanActive = false;
        }

        private void LockLeftLiftCylinder()
        {
            if (!LeftLiftCylinderPrismatic || _leftLiftCylinderLockController.Enable)
                return;
            LockConstraint(LeftLiftCylinderPrismatic, _leftLiftCylinderSpeedController, _leftLiftCylinderLockController);
            _leftLiftCylinderActive = false;
        }

        private void LockRightLiftCylinder()
        {
            if (!RightLiftCylinderPrismatic || _rightLiftCylinderLockController.Enable)
                return;
            LockConstraint(RightLiftCylinderPrismatic, _rightLiftCylinderSpeedController, _rightLiftCylinderLockController);
            _rightLiftCylinderActive = false;
        }

        private void LockDrawbarShift()
        {
            if (!DrawbarShiftPrismatic || _drawbarShiftLockController.Enable)
                return;
            LockConstraint(DrawbarShiftPrismatic, _drawbarShiftSpeedController, _drawbarShiftLockController);
            _drawbarShiftActive = false;
        }

        private void LockBucketStructureLeft()
        {
            if (!BucketStructureLeftPrismatic || _bucketStructureLeftLockController.Enable)
                return;
            LockConstraint(BucketStructureLeftPrismatic, _bucketStructureLeftSpeedController, _bucketStructureLeftLockController);
            _bucketStructureLeftActive = false;
        }

        private void LockBucketStructureRight()
        {
            if (!BucketStructureRightPrismatic || _bucketStructureRightLockController.Enable)
                return;
            LockConstraint(BucketStructureRightPrismatic, _bucketStructureRightSpeedController, _bucketStructureRightLockController);
            _bucketStructureRightActive = false;
        }
        #endregion

        #region SET_CONSTRAINTS_SPEED
        /// <summary>
        /// Drives the tip only when the command has a value and neither limit check fires for it;
        /// otherwise the joint is locked.
        /// </summary>
        private void SetMoldboardTipSpeed()
        {
            bool maxRange = IsConstraintOnMaxRange(MoldboardTipPrismatic, NormalizedMoldboardTipSpeedCmd, _moldboardTipRangeController);
            bool minRange = IsConstraintOnMinRange(MoldboardTipPrismatic, NormalizedMoldboardTipSpeedCmd, _moldboardTipRangeController);
            if (HasValue(NormalizedMoldboardTipSpeedCmd) && !maxRange && !minRange)
                SetMoldboardTip(NormalizedMoldboardTipSpeedCmd);
            else
                LockMoldboardTip();
        }

        private void SetMoldboardSideShiftSpeed()
        {
            bool maxRange = IsConstraintOnMaxRange(MoldboardSideShiftPrismatic, NormalizedMoldboardSideShiftSpeedCmd, _moldboardSideShiftRangeController);
            bool minRange = IsConstraintOnMinRange(MoldboardSideShiftPrismatic, NormalizedMoldboardSideShiftSpeedCmd, _moldboardSideShiftRangeController);

            // Example of the sign check: last = 0.5, now = -0.3 gives sign 1 against -1, so the
            // joint locks this step. Next step, last is -0.3, the signs match, and driving
            // resumes. Each reversal therefore passes through one locked step.
            float lastCmdSigned = Mathf.Sign(lastMoldboardSideShiftValue);

            if (HasValue(NormalizedMoldboardSideShiftSpeedCmd) &&
                lastCmdSigned == Mathf.Sign(NormalizedMoldboardSideShiftSpeedCmd) &&
                !maxRange && !minRange)
                SetMoldboardSideShift(NormalizedMoldboardSideShiftSpeedCmd);
            else
                LockMoldboardSideShift();

            // Stored after the decision, so the next step compares against this step's command
            // even when this step locked.
            lastMoldboardSideShiftValue = NormalizedMoldboardSideShiftSpeedCmd;
        }

        private void SetCircleRotationSpeed()
        {
            bool maxRange = IsConstraintOnMaxRange(CircleRotationHinge, NormalizedCircleRotationSpeedCmd, _circleRotationRangeController);
            bool minRange = IsConstraintOnMinRange(CircleRotationHinge, NormalizedCircleRotationSpeedCmd, _circleRotationRangeController);

            float lastCmdSigned = Mathf.Sign(lastCircleRotationValue);

            // Circle rotation has the same one-step pause on reversal. It also stays locked while
            // IsBladeInFullContact reports both blade corners below the ground reference.
            if (!IsBladeInFullContact() && HasValue(NormalizedCircleRotationSpeedCmd) &&
                lastCmdSigned == Mathf.Sign(NormalizedCircleRotationSpeedCmd) &&
                !maxRange && !minRange)
                SetCircleRotation(NormalizedCircleRotationSpeedCmd);
            else
                LockCircleRotation();

            lastCircleRotationValue = NormalizedCircleRotationSpeedCmd;
        }

        private void SetArticulationRotationSpeed()
        {
            bool maxRange = IsConstraintOnMaxRange(ArticulationHinge, NormalizedArticulationCmd, _articulationRangeController);
            bool minRange = IsConstraintOnMinRange(ArticulationHinge, NormalizedArticulationCmd, _articulationRangeController);


            // With no drive and auto-center off, Enable is cleared before
            // LockArticulationRotation. This defeats its early return, so LockConstraint runs
            // again every step. With auto-center on, neither branch locks, and EnableAutoCenter
            // sets the lock at the end of SetConstraintsSpeed.
            if (HasValue(NormalizedArticulationCmd) && !maxRange && !minRange)
                SetArticulationRotation(NormalizedArticulationCmd);
            else if(!NormalizedArticulationAutoCenterCmd && ArticulationHinge)
            {
                _articulationLockController.Enable = false;
                LockArticulationRotation();
            }
        }

        /// <summary>
        /// Both steer hinges take NormalizedSteer but check their own range controllers, so one
        /// wheel can lock at its limit while the other keeps turning.
        /// </summary>
        private void SetLeftWheelSteer()
        {
            bool maxRange = IsConstraintOnMaxRange(LeftWheelSteerHinge, NormalizedSteer, _leftWheelSteerRangeController);
            bool minRange = IsConstraintOnMinRange(LeftWheelSteerHinge, NormalizedSteer, _leftWheelSteerRangeController);

            if (HasValue(NormalizedSteer) && !maxRange && !minRange)
                SetLeftWheelSteer(NormalizedSteer);
            else
                LockLeftWheelSteer();
        }

        private void SetRightWheelSteer()
        {
            bool maxRange = IsConstraintOnMaxRange(RightWheelSteerHinge, NormalizedSteer, _rightWheelSteerRangeController);
            bool minRange = IsConstraintOnMinRange(RightWheelSteerHinge, NormalizedSteer, _rightWheelSteerRangeController);

            if (HasValue(NormalizedSteer) && !maxRange && !minRange)
                SetRightWheelSteer(NormalizedSteer);
            else
                LockRightWheelSteer();
        }

        private void SetLeftWheelLean()
        {
            bool maxRange = IsConstraintOnMaxRange(LeftWheelLeanHinge, NormalizedFrontWheelsLeanCmd, _leftWheelLeanRangeController);
            bool minRange = IsConstraintOnMinRange(LeftWheelLeanHinge, NormalizedFrontWheelsLeanCmd, _leftWheelLeanRangeController);

            if (HasValue(NormalizedFrontWheelsLeanCmd) && !maxRange && !minRange)
                SetLeftWheelLean(NormalizedFrontWheelsLeanCmd);
            else
                LockLeftWheelLean();
        }

        private void SetRightWheelLean()
        {
            bool maxRange = IsConstraintOnMaxRange(RightWheelLeanHinge, NormalizedFrontWheelsLeanCmd, _rightWheelLeanRangeController);
            bool minRange = IsConstraintOnMinRange(RightWheelLeanHinge, NormalizedFrontWheelsLeanCmd, _rightWheelLeanRangeController);

            if (HasValue(NormalizedFrontWheelsLeanCmd) && !maxRange && !minRange)
                SetRightWheelLean(NormalizedFrontWheelsLeanCmd);
            else
                LockRightWheelLean();
        }

        private void SetLeftLiftCylinder()
        {
            bool maxRange = IsConstraintOnMaxRange(LeftLiftCylinderPrismatic, NormalizedLeftLiftCylinderCmd, _leftLiftCylinderRangeController);
            bool minRange = IsConstraintOnMinRange(LeftLiftCylinderPrismatic, NormalizedLeftLiftCylinderCmd, _leftLiftCylinderRangeController);

            // On the lock path, the drawbar's speed controller is re-enabled before this cylinder
            // locks, after SetLeftLiftCylinder had cleared its LockAtZeroSpeed.
            if (HasValue(NormalizedLeftLiftCylinderCmd) && !maxRange && !minRange)
                SetLeftLiftCylinder(NormalizedLeftLiftCylinderCmd);
            else
            {
                if (DrawbarShiftPrismatic)
                    _drawbarShiftSpeedController.Enable = true;
                LockLeftLiftCylinder();
            }
        }

        private void SetRightLiftCylinder()
        {
            bool maxRange = IsConstraintOnMaxRange(RightLiftCylinderPrismatic, NormalizedRightLiftCylinderCmd, _rightLiftCylinderRangeController);
            bool minRange = IsConstraintOnMinRange(RightLiftCylinderPrismatic, NormalizedRightLiftCylinderCmd, _rightLiftCylinderRangeController);

            if (HasValue(NormalizedRightLiftCylinderCmd) && !maxRange && !minRange)
                SetRightLiftCylinder(NormalizedRightLiftCylinderCmd);
            else
            {
                if (DrawbarShiftPrismatic)
                    _drawbarShiftSpeedController.Enable = true;
                LockRightLiftCylinder();
            }
        }

        /// <summary>
        /// Needs the right blade structure and both lift cylinders, and does nothing otherwise.
        /// Example with structure range [0, 2] and threshold 0.5: a position of 0.3 is near the
        /// minimum, so both cylinders get _upperBoundRange. A position of 1.0 is away from both
        /// limits, so both get _originalLiftCylinderRange.
        /// </summary>
        private void SetLeftAndRightCylinderRanges()
        {
            if (!BucketStructureRightPrismatic || !LeftLiftCylinderPrismatic || !RightLiftCylinderPrismatic)
                return;
            bool bucketStructureAngleOutOfRange = !IsAlmostMinOrMax(BucketStructureRightPrismatic.GetCurrentAngle(), _bucketStructureRightRangeController.Range);

            _rightLiftCylinderRangeController.Range = bucketStructureAngleOutOfRange ? _originalLiftCylinderRange : _upperBoundRange;
            _leftLiftCylinderRangeController.Range = bucketStructureAngleOutOfRange ? _originalLiftCylinderRange : _upperBoundRange;
        }

        /// <summary>
        /// True when the angle is within _bucketStructureThreshold of either end, inclusive. With
        /// range [0, 2] and threshold 0.5, both 0.5 and 1.5 count.
        /// </summary>
        bool IsAlmostMinOrMax(float angle, RangeReal range)
        {
            return Mathf.Abs(angle - range.Max) <= _bucketStructureThreshold || Mathf.Abs(angle - range.Min) <= _bucketStructureThreshold;
        }

        private void SetDrawbarShift()
        {
            bool maxRange = IsConstraintOnMaxRange(DrawbarShiftPrismatic, NormalizedDrawbarShiftCmd, _drawbarShiftRangeController);
            bool minRange = IsConstraintOnMinRange(DrawbarShiftPrismatic, NormalizedDrawbarShiftCmd, _drawbarShiftRangeController);

            // When there is no drawbar command, the drawbar is locked only if neither lift command
            // has a value. This keeps it free while a cylinder moves, matching the unlock in
            // SetLeft/RightLiftCylinder.
            if (HasValue(NormalizedDrawbarShiftCmd) && !maxRange && !minRange)
                SetDrawbarShift(NormalizedDrawbarShiftCmd);
            else if (!(HasValue(NormalizedLeftLiftCylinderCmd) || HasValue(NormalizedRightLiftCylinderCmd)))
                LockDrawbarShift();
        }

        private void SetBucketStructureLeft()
        {

            // Limit checks use the left lift command against this slide's own range, so the slide
            // can stop at a limit while the cylinder keeps moving.
            bool maxRange = IsConstraintOnMaxRange(BucketStructureLeftPrismatic, NormalizedLeftLiftCylinderCmd, _bucketStructureLeftRangeController);
            bool minRange = IsConstraintOnMinRange(BucketStructureLeftPrismatic, NormalizedLeftLiftCylinderCmd, _bucketStructureLeftRangeController);

            if (BladeUnlocked && HasValue(NormalizedLeftLiftCylinderCmd) &&
                !maxRange && !minRange)
                SetBucketStructureLeft(NormalizedLeftLiftCylinderCmd);
            else
                LockBucketStructureLeft();
        }

        private void SetBucketStructureRight()
        {
            bool maxRange = IsConstraintOnMaxRange(BucketStructureRightPrismatic, NormalizedRightLiftCylinderCmd, _bucketStructureRightRangeController);
            bool minRange = IsConstraintOnMinRange(BucketStructureRightPrismatic, NormalizedRightLiftCylinderCmd, _bucketStructureRightRangeController);

            if (BladeUnlocked && HasValue(NormalizedRightLiftCylinderCmd) &&
                !maxRange && !minRange)
                SetBucketStructureRight(NormalizedRightLiftCylinderCmd);
            else
                LockBucketStructureRight();
        }

        #endregion

        /// <summary>
        /// Compares world-space heights only. Both corner transforms must be strictly below
        /// groundLevelReference, so with only one corner below it this returns false.
        /// </summary>
        public bool IsBladeInFullContact()
        {
            var leftCornerTerrainContact = leftCornerTransform.position.y < groundLevelReference.position.y;
            var rightCornerTerrainContact = rightCornerTransform.position.y < groundLevelReference.position.y;

            return (leftCornerTerrainContact && rightCornerTerrainContact);
        }

        #region STATE_CHECK_METHODS

        private bool IsMoldboardSideShiftInRange()
        {
            return IsConstraintInRange(MoldboardSideShiftPrismatic, _moldboardSideShiftRangeController);
        }

        private bool IsCircleRotationInRange()
        {
            return IsConstraintInRange(CircleRotationHinge, _circleRotationRangeController);
        }

        private bool IsMoldboardTipInRange()
        {
            return IsConstraintInRange(MoldboardTipPrismatic, _moldboardTipRangeController);
        }
        private bool IsArticulationAutoCenterInRange()
        {
            return IsConstraintInRange(ArticulationHinge,_articulationRangeController);
        }
        private bool IsLeftWheelSteerInRange()
        {
            return IsConstraintInRange(LeftWheelSteerHinge, _leftWheelSteerRangeController);
        }

        private bool IsRightWheelSteerInRange()
        {
            return IsConstraintInRange(RightWheelSteerHinge, _rightWheelSteerRangeController);
        }

        private bool IsLeftWheelLeanInRange()
        {
            return IsConstraintInRange(LeftWheelLeanHinge, _leftWheelLeanRangeController);
        }

        private bool IsRightWheelLeanInRange()
        {
            return IsConstraintInRange(RightWheelLeanHinge, _rightWheelLeanRangeController);
        }

        private bool IsLeftLiftCylinderInRange()
        {
            return IsConstraintInRange(LeftLiftCylinderPrismatic, _leftLiftCylinderRangeController);
        }

        private bool IsRightLiftCylinderInRange()
        {
            return IsConstraintInRange(RightLiftCylinderPrismatic, _rightLiftCylinderRangeController);
        }

        private bool IsDrawbarShiftInRange()
        {
            return IsConstraintInRange(DrawbarShiftPrismatic, _drawbarShiftRangeController);
        }

        /// <summary>
        /// Only a true argument acts. It turns the articulation speed controller off and holds the
        /// hinge with its lock at position 0. A false argument leaves whatever state the
        /// articulation step set.
        /// </summary>
        private void EnableAutoCenter(bool value)
        {
            if (value)
            {
                _articulationSpeedController.Enable = false;
                _articulationSpeedController.LockAtZeroSpeed = false;
                _articulationLockController.Enable = true;
                _articulationLockController.Position = 0;
            }
        }

        /// <summary>
        /// Passes commands of +1 and -1 so the checks test each end of the circle's range, and
        /// returns true at either limit.
        /// </summary>
        public bool IsCircleRotationOnMaxRange()
        {
            return IsConstraintOnMaxRange(CircleRotationHinge, 1f, _circleRotationRangeController) || IsConstraintOnMinRange(CircleRotationHinge, -1f, _circleRotationRangeController);
        }

        /// <summary>
        /// Additionally requires CheckDistance to return 0, meaning a cabin pivot is the nearest of
        /// the four measured points.
        /// </summary>
        public bool IsCircleRotationOnMaxRangeAndCloseToLadder()
        {
            var closest = CheckDistance();
            return (IsConstraintOnMaxRange(CircleRotationHinge, 1f, _circleRotationRangeController) || IsConstraintOnMinRange(CircleRotationHinge, -1f, _circleRotationRangeController)) && closest == 0;
        }

        /// <summary>
        /// Additionally requires CheckDistance to return 1, meaning a front wheel is the nearest of
        /// the four measured points.
        /// </summary>
        public bool IsCircleRotationOnMaxRangeAndCloseToWheel()
        {
            var closest = CheckDistance();
            return (IsConstraintOnMaxRange(CircleRotationHinge, 1f, _circleRotationRangeController) || IsConstraintOnMinRange(CircleRotationHinge, -1f, _circleRotationRangeController)) && closest == 1;
        }
        #endregion

        /// <summary>
        /// Measures each blade pivot's distance to the cabin pivot and front wheel on its own side.
        /// Returns 0 when the smallest is a cabin distance and 1 when it is a wheel distance. On
        /// equal distances, the checks favour left cabin, then left wheel, then right cabin.
        /// </summary>
        public float CheckDistance()
        {
            var leftCabinDistance = Vector3.Distance(leftBucketPivot.position, leftCabinPivot.position);
            var leftWheelDistance = Vector3.Distance(leftBucketPivot.position, leftFrontWheel.position);
            var rightCabinDistance = Vector3.Distance(rightBucketPivot.position, rightCabinPivot.position);
            var rightWheelDistance = Vector3.Distance(rightBucketPivot.position, rightFrontWheel.position);

            var minDistance = Mathf.Min(leftCabinDistance, leftWheelDistance, rightCabinDistance, rightWheelDistance);

            if (minDistance == leftCabinDistance)
                return 0;
            else if (minDistance == leftWheelDistance)
                return 1;
            else if (minDistance == rightCabinDistance)
                return 0;
            else if (minDistance == rightWheelDistance)
                return 1;
            else
                return 0;
        }
    }
}

/*
 * xUnit tests of the grader controller's control step, run against the stub simulation. Each test
 * gets a fresh scene, since xUnit makes a new class instance per test. A test sends Start, usually
 * hands over the controls, sets commands or fields, steps through GraderScene.Step and reads joint
 * positions back by reflection. The expected numbers follow from the 0.02 s step, the ranges in
 * GraderScene.Joints and the Mod values in Actuators, with a joint's speed being command × Mod ×
 * RPMmod. Every Constraint.Create adds to the one static Simulation.Instance, so joints from
 * earlier scenes keep stepping too, and the assembly runs tests one at a time.
 */
using System;
using AGXUnity;
using UnityEngine;
using Veltenex.AGXAddons;
using VehicleDynamics.AGX;
using Xunit;

// The stand-in simulation is one shared instance.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class GraderControllerTests
{
    // The joints that the control step drives, with each one's ...Mod: the first eleven by a command of their own,
    // the bucket structure by the lift commands.
    private static readonly (string Field, float Mod)[] Actuators =
    {
        ("MoldboardTipPrismatic", 0.2f), ("MoldboardSideShiftPrismatic", 4f), ("CircleRotationHinge", 6f),
        ("ArticulationHinge", 0.8f), ("LeftWheelSteerHinge", 0.5f), ("RightWheelSteerHinge", 0.5f),
        ("LeftWheelLeanHinge", 0.5f), ("RightWheelLeanHinge", 0.5f), ("LeftLiftCylinderPrismatic", 0.5f),
        ("RightLiftCylinderPrismatic", 0.5f), ("DrawbarShiftPrismatic", 0.5f),
        ("BucketStructureRightPrismatic", 0.5f), ("BucketStructureLeftPrismatic", 0.5f)
    };

    private readonly GameObject _grader = GraderScene.Build();
    private readonly GraderController _controller;

    public GraderControllerTests()
    {
        _controller = _grader.GetComponent<GraderController>();
    }

    /// <summary>
    /// Sends Start and then, unless told not to, hands the operator the controls, in the same order
    /// as GraderScene.Main.
    /// </summary>
    private void Start(bool enable = true)
    {
        _grader.SendMessage("Start");
        if (enable)
            _controller.EnableController(true);
    }

    private Constraint Joint(string field)
    {
        return (Constraint)GraderScene.Get(_controller, field);
    }

    private float Angle(string field)
    {
        return Joint(field).GetCurrentAngle();
    }

    private Transform Point(string field)
    {
        return (Transform)GraderScene.Get(_controller, field);
    }

    // Puts a joint at a position, as the physics would.
    private void Place(string field, float position)
    {
        // In the stub's joint step a lock wins over speed, so the joint jumps to this position on
        // the next DoStep and stays there.
        var lockController = Joint(field).GetController<LockController>();
        lockController.Enable = true;
        lockController.Position = position;
    }

    [Fact]
    public void StartCollectsEachConstraintsControllersAndTheMachinesComponents()
    {
        // Start alone, without the controls, must set _init and store the circle's three
        // controllers and its native hinge. It must also store the drive train and terrain
        // collision components.
        _grader.SendMessage("Start");

        var circle = Joint("CircleRotationHinge");
        Assert.True((bool)GraderScene.Get(_controller, "_init"));
        Assert.Same(circle.GetController<TargetSpeedController>(), GraderScene.Get(_controller, "_circleRotationSpeedController"));
        Assert.Same(circle.GetController<LockController>(), GraderScene.Get(_controller, "_circleRotationLockController"));
        Assert.Same(circle.GetController<RangeController>(), GraderScene.Get(_controller, "_circleRotationRangeController"));
        Assert.Same(circle.Native, GraderScene.Get(_controller, "_circleRotationNativeHinge"));
        Assert.Same(_grader.GetComponent<DriveTrainAGX>(), GraderScene.Get(_controller, "_driveTrain"));
        Assert.Same(_grader.GetComponent<AGXCollisionWithTerrain>(), GraderScene.Get(_controller, "collisionWithTerrain"));
    }

    [Fact]
    public void EachCommandMovesItsActuatorAtCommandTimesModTimesRpm()
    {
        Start();
        // RPMmod changes after Start, and the expected values below include its 0.5.
        GraderScene.Set(_controller, "RPMmod", 0.5f);
        IGraderAGX input = _controller;
        input.NormalizedMoldboardTipSpeedCmd = 0.5f;
        input.NormalizedMoldboardSideShiftSpeedCmd = 0.5f;
        input.NormalizedCircleRotationSpeedCmd = 0.5f;
        input.NormalizedArticulationCmd = 0.5f;
        input.NormalizedSteer = 0.5f;
        input.NormalizedFrontWheelsLeanCmd = 0.5f;
        input.NormalizedLeftLiftCylinderCmd = 0.5f;
        input.NormalizedRightLiftCylinderCmd = 0.5f;
        input.NormalizedDrawbarShiftCmd = 0.5f;

        // Ten steps are 0.2 s, so each joint should sit at 0.5 × Mod × 0.5 × 0.2. For the circle
        // that is 0.5 × 6 × 0.5 × 0.2 = 0.3 rad, inside ±π; for the tip it is 0.01 m.
        GraderScene.Step(_grader, 10);

        for (int i = 0; i < 11; i++)
            Assert.Equal(0.5f * Actuators[i].Mod * 0.5f * 0.2f, Angle(Actuators[i].Field), 4);
        Assert.True(_controller.IsMoldboardTipActive && _controller.IsMoldboardSideShiftActive);
        Assert.True(_controller.IsCircleRotationActive && _controller.IsArticulationAutoCenterActive);
    }

    [Fact]
    public void RangeEndStopsAndZeroOrDeadZoneCommandLocksTheJoint()
    {
        Start();
        _controller.NormalizedMoldboardTipSpeedCmd = 1f;
        // At 1 × 0.2 × 1 = 0.2 m/s the tip reaches its 0.2 end after 50 of the 60 steps. The test
        // expects it locked there and reported inactive.
        GraderScene.Step(_grader, 60);
        Assert.Equal(0.2f, Angle("MoldboardTipPrismatic"), 4);
        Assert.True(Joint("MoldboardTipPrismatic").GetController<LockController>().Enable);
        Assert.False(_controller.IsMoldboardTipActive);

        _controller.NormalizedMoldboardTipSpeedCmd = -1f;
        GraderScene.Step(_grader, 1);
        // One step of reverse command must take the tip more than the 0.001 tolerance away from
        // the end, even though it was locked there.
        Assert.True(Angle("MoldboardTipPrismatic") < 0.2f - 0.001f);

        // 0 and 0.005 both fall inside the 0.01 dead zone, so the position reached after one step
        // must hold for five more.
        foreach (float command in new[] { 0f, 0.005f })
        {
            _controller.NormalizedMoldboardTipSpeedCmd = command;
            GraderScene.Step(_grader, 1);
            float held = Angle("MoldboardTipPrismatic");
            GraderScene.Step(_grader, 5);
            Assert.Equal(held, Angle("MoldboardTipPrismatic"));
            Assert.False(_controller.IsMoldboardTipActive);
        }
    }

    [Fact]
    public void SideShiftAndCircleHoldOneStepWhenTheirCommandReverses()
    {
        Start();
        _controller.NormalizedMoldboardSideShiftSpeedCmd = 0.1f;
        _controller.NormalizedCircleRotationSpeedCmd = 0.1f;
        GraderScene.Step(_grader, 2);
        float sideShift = Angle("MoldboardSideShiftPrismatic");
        float circle = Angle("CircleRotationHinge");

        _controller.NormalizedMoldboardSideShiftSpeedCmd = -0.1f;
        _controller.NormalizedCircleRotationSpeedCmd = -0.1f;
        // The step right after both commands change sign must leave both joints where they were;
        // only the next step moves them back.
        GraderScene.Step(_grader, 1);
        Assert.Equal(sideShift, Angle("MoldboardSideShiftPrismatic"));
        Assert.Equal(circle, Angle("CircleRotationHinge"));

        GraderScene.Step(_grader, 1);
        Assert.True(Angle("MoldboardSideShiftPrismatic") < sideShift);
        Assert.True(Angle("CircleRotationHinge") < circle);
    }

    [Fact]
    public void CircleDoesNotRotateOnlyWhileBothBladeCornersAreBelowTheGround()
    {
        Start();
        // Both corners go 0.1 below y 0, where the terrain and the ground reference stay in this
        // scene. With the blade in full contact, the circle must not turn even at full command.
        Point("leftCornerTransform").position = new Vector3(-1f, -0.1f, 0f);
        Point("rightCornerTransform").position = new Vector3(1f, -0.1f, 0f);
        _controller.NormalizedCircleRotationSpeedCmd = 1f;
        GraderScene.Step(_grader, 5);
        Assert.True(_controller.IsBladeInFullContact());
        Assert.Equal(0f, Angle("CircleRotationHinge"));

        // Lifting one corner alone ends full contact, and the same command turns the circle again.
        Point("leftCornerTransform").position = new Vector3(-1f, 0.1f, 0f);
        GraderScene.Step(_grader, 5);
        Assert.True(Angle("CircleRotationHinge") > 0f);
    }

    [Fact]
    public void AutoCenterBringsTheArticulationToZeroAndHoldsIt()
    {
        Start();
        _controller.NormalizedArticulationCmd = 1f;
        // 1 × 0.8 × 0.2 s gives 0.16 rad, past the 0.1 checked. Auto-centering must then bring the
        // joint to exactly 0 within ten steps.
        GraderScene.Step(_grader, 10);
        Assert.True(Angle("ArticulationHinge") > 0.1f);

        _controller.NormalizedArticulationCmd = 0f;
        _controller.NormalizedArticulationAutoCenterCmd = true;
        GraderScene.Step(_grader, 10);
        Assert.Equal(0f, Angle("ArticulationHinge"));
    }

    [Fact]
    public void DrawbarLockIsReleasedWhileALiftCylinderMoves()
    {
        Start();
        var drawbarLock = Joint("DrawbarShiftPrismatic").GetController<LockController>();
        // With no command, the drawbar shift is locked after one step. A command on one lift
        // cylinder releases it, and the lock returns once that command is back to 0.
        GraderScene.Step(_grader, 1);
        Assert.True(drawbarLock.Enable);

        _controller.NormalizedRightLiftCylinderCmd = 0.5f;
        GraderScene.Step(_grader, 1);
        Assert.False(drawbarLock.Enable);

        _controller.NormalizedRightLiftCylinderCmd = 0f;
        GraderScene.Step(_grader, 1);
        Assert.True(drawbarLock.Enable);
    }

    [Fact]
    public void BucketStructureFollowsTheLiftOnlyWhileTheBladeIsUnlocked()
    {
        Start();
        _controller.NormalizedLeftLiftCylinderCmd = 1f;
        _controller.NormalizedRightLiftCylinderCmd = 1f;
        // Ten steps at 1 × 0.5 move each lift cylinder 0.1 m while the test expects the bucket
        // structure to stay at 0. After BladeUnlocked, ten more steps move the bucket structure
        // the same 0.1.
        GraderScene.Step(_grader, 10);
        Assert.Equal(0f, Angle("BucketStructureLeftPrismatic"));
        Assert.Equal(0f, Angle("BucketStructureRightPrismatic"));

        _controller.BladeUnlocked = true;
        GraderScene.Step(_grader, 10);
        Assert.Equal(0.1f, Angle("BucketStructureLeftPrismatic"), 4);
        Assert.Equal(0.1f, Angle("BucketStructureRightPrismatic"), 4);
    }

    [Fact]
    public void LiftCylindersPassTheirRangeOnlyOnceTheBucketStructureIsAtItsEnd()
    {
        Start();
        _controller.BladeUnlocked = true;
        _controller.NormalizedLeftLiftCylinderCmd = 1f;
        _controller.NormalizedRightLiftCylinderCmd = 1f;
        // After 40 steps at 0.5 m/s the cylinders would be at 0.4, so they sit at their 0.306 end,
        // which they reach in about 31 steps.
        GraderScene.Step(_grader, 40);
        Assert.Equal(0.306f, Angle("LeftLiftCylinderPrismatic"), 4);
        Assert.Equal(0.306f, Angle("RightLiftCylinderPrismatic"), 4);

        // After 60 steps the bucket structure is at 0.6, past 0.5. In the stub, a cylinder passes
        // 0.35 only if its RangeController range has been changed or disabled.
        GraderScene.Step(_grader, 20);
        Assert.True(Angle("BucketStructureRightPrismatic") > 0.5f);
        Assert.True(Angle("LeftLiftCylinderPrismatic") > 0.35f);
        Assert.True(Angle("RightLiftCylinderPrismatic") > 0.35f);
    }

    [Fact]
    public void LeavingTheControlsLocksEveryJointAndTakingThemResetsIt()
    {
        Start();
        _controller.NormalizedCircleRotationSpeedCmd = 1f;
        _controller.NormalizedSteer = 1f;
        GraderScene.Step(_grader, 3);

        // Leaving the controls mid-motion must hold the circle over the next five steps and engage
        // every actuator's lock.
        _controller.EnableController(false);
        float circle = Angle("CircleRotationHinge");
        GraderScene.Step(_grader, 5);
        Assert.Equal(circle, Angle("CircleRotationHinge"));
        foreach (var actuator in Actuators)
            Assert.True(Joint(actuator.Field).GetController<LockController>().Enable, actuator.Field);

        // Taking the controls must release every lock at once, with no step, and leave speed
        // control on at 0 with LockAtZeroSpeed, as ResetConstraint does.
        _controller.EnableController(true);
        foreach (var actuator in Actuators)
        {
            var speedController = Joint(actuator.Field).GetController<TargetSpeedController>();
            Assert.False(Joint(actuator.Field).GetController<LockController>().Enable, actuator.Field);
            Assert.True(speedController.Enable && speedController.LockAtZeroSpeed && speedController.Speed == 0f, actuator.Field);
        }
    }

    [Fact]
    public void TestSceneSlidersDriveTheJointsWhileTheControllerIsDisabled()
    {
        // With the controller disabled, FixedUpdate skips SetConstraintsSpeed. The test-scene
        // fields set below play the part of inspector sliders.
        Start(enable: false);
        GraderScene.Set(_controller, "isTestScene", true);
        GraderScene.Set(_controller, "_circleRotation", 0.1f);
        GraderScene.Set(_controller, "_wheelSteer", 0.5f);
        GraderScene.Set(_controller, "_articulationAutoCenter", 1f);
        // The expected positions equal ten steps of motion out of the eleven: 0.1 × 6 × 0.2 = 0.12
        // rad for the circle and 0.5 × 0.5 × 0.2 = 0.05 for the right steer hinge.
        GraderScene.Step(_grader, 11);
        Assert.Equal(0.1f * 6f * 0.2f, Angle("CircleRotationHinge"), 4);
        Assert.Equal(0.05f, Angle("RightWheelSteerHinge"), 4);
        Assert.True(Angle("ArticulationHinge") > 0f);

        // autoCenterTest must bring the articulation to exactly 0 within two steps.
        _controller.autoCenterTest = true;
        GraderScene.Step(_grader, 2);
        Assert.Equal(0f, Angle("ArticulationHinge"));
    }

    [Fact]
    public void ReadoutsGiveTheJointsInDegreesWithTheirSigns()
    {
        Start(enable: false);
        // Each joint is locked at a position, so the single step below puts it there.
        Place("CircleRotationHinge", 0.5f);
        Place("ArticulationHinge", 0.2f);
        Place("LeftWheelSteerHinge", 0.3f);
        Place("LeftWheelLeanHinge", 0.1f);
        Place("_moldboardTipHinge", 0.4f);
        Place("DrawbarShiftHinge", 0.25f);
        // A bucket at 350° and a body at 10° about z are expected to read as −20: 350 is −10,
        // minus 10.
        Point("bucketTransform").localEulerAngles = new Vector3(0f, 0f, 350f);
        Point("bodyTransform").localEulerAngles = new Vector3(0f, 0f, 10f);
        _controller.NormalizedSteer = 0.7f;
        GraderScene.Step(_grader, 1);

        float degrees = (float)(180.0 / Math.PI);
        // Each hinge readout is expected as its angle in degrees with the sign turned, except the
        // drawbar shift, which keeps its sign. The steer readout follows the left steer hinge.
        Assert.Equal(-0.5f * degrees, _controller.CircleRotationValue, 3);
        Assert.Equal(-0.2f * degrees, _controller.ArticulationValue, 3);
        Assert.Equal(-0.3f * degrees, _controller.SteerValue, 3);
        Assert.Equal(-0.1f * degrees, _controller.LeanValue, 3);
        Assert.Equal(-0.4f * degrees, _controller.MoldboardTipValue, 3);
        Assert.Equal(0.25f * degrees, _controller.DrawbarShiftValue, 3);
        Assert.Equal(-20f, _controller.BucketAngle, 3);
        // An articulation of 0.2 in −0.4 to 0.4 normalizes to (0.2 + 0.4) / 0.8 = 0.75, and the
        // expected 0.25 is 1 minus that.
        Assert.Equal(0.25f, _controller.ArticulationDirection, 4);
        Assert.Equal(0.7f, ((ISteer)_controller).CurrentSteer);
    }

    [Fact]
    public void BladeDigsOnlyWhileGoingForwardWithTheBladeInTheTerrain()
    {
        Start(enable: false);
        var wheel = (Constraint)GraderScene.Get(_grader.GetComponent<DriveTrainAGX>(), "_wheelHinge");
        var blade = ((Transform[])GraderScene.Get(_grader.GetComponent<AGXCollisionWithTerrain>(), "contactPoints"))[0];
        var wheelSpeed = wheel.GetController<TargetSpeedController>();
        wheelSpeed.Enable = true;

        // Each case sets the wheel speed and the blade point's height, then takes one step. Speed
        // 1 gives the wheel a measured speed of 1, above the 0.01 forward threshold, and −0.1 puts
        // the Bucket-tagged point below the terrain at 0. Only forward motion with the blade in
        // the ground must count as digging.
        foreach (var (speed, bladeHeight, digging) in new[] { (1f, -0.1f, true), (1f, 0.1f, false), (-1f, -0.1f, false) })
        {
            wheelSpeed.Speed = speed;
            blade.position = new Vector3(0f, bladeHeight, 0f);
            GraderScene.Step(_grader, 1);
            Assert.Equal(digging, _controller.IsBladeDigging);
        }
    }

    [Fact]
    public void CircleEndStopTellsWhetherTheBladeIsCloseToTheLadderOrTheWheel()
    {
        Start();
        Point("leftCabinPivot").position = new Vector3(1f, 0f, 0f);
        Point("leftFrontWheel").position = new Vector3(3f, 0f, 0f);
        Point("rightBucketPivot").position = new Vector3(10f, 0f, 0f);
        Point("rightCabinPivot").position = new Vector3(20f, 0f, 0f);
        Point("rightFrontWheel").position = new Vector3(20f, 0f, 0f);
        Assert.False(_controller.IsCircleRotationOnMaxRange());

        _controller.NormalizedCircleRotationSpeedCmd = -1f;
        // At −1 × 6 rad/s the circle reaches its −π end in about 27 of the 40 steps, and the
        // controller must report that end as its max range.
        GraderScene.Step(_grader, 40);
        Assert.True(_controller.IsCircleRotationOnMaxRange());
        Assert.True(_controller.IsCircleRotationOnMaxRangeAndCloseToLadder());
        Assert.False(_controller.IsCircleRotationOnMaxRangeAndCloseToWheel());

        // Moving the left front wheel from x 3 to x 0.5, nearer the origin than the left cabin
        // pivot at x 1, must flip the answer from ladder to wheel. No step is needed, because only
        // positions change.
        Point("leftFrontWheel").position = new Vector3(0.5f, 0f, 0f);
        Assert.False(_controller.IsCircleRotationOnMaxRangeAndCloseToLadder());
        Assert.True(_controller.IsCircleRotationOnMaxRangeAndCloseToWheel());
    }
}

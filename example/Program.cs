/*
 * Builds a grader scene from plain objects and runs it the way Unity's player loop would, so the
 * grader controller can work outside the engine. Build creates each joint with its range limits
 * and each reference transform, and writes them into the controller's serialized fields by
 * reflection. The tests reuse Build, Get, Set and Step. Main applies command-line settings, sends
 * Start and gives the operator the controls unless the scene is a test scene. It then prints the
 * controller's readouts every half second of simulated time for two seconds.
 */
using System;
using System.Globalization;
using System.Reflection;
using AGXUnity;
using AGXUnity.Model;
using UnityEngine;
using Veltenex.AGXAddons;
using VehicleDynamics.AGX;

// Plays Unity's part for the grader: builds the scene, sends Start, then steps it as the engine does.
public static class GraderScene
{
    /// <summary>
    /// Each joint field of GraderController, with its type and the limits given to its
    /// RangeController. Limits are in radians for hinges and metres for prismatics, so the circle
    /// turns through ±π and each lift cylinder travels ±0.306.
    /// </summary>
    private static readonly (string Field, ConstraintType Type, float Min, float Max)[] Joints =
    {
        ("MoldboardTipPrismatic", ConstraintType.Prismatic, -0.2f, 0.2f),
        ("MoldboardSideShiftPrismatic", ConstraintType.Prismatic, -1f, 1f),
        ("CircleRotationHinge", ConstraintType.Hinge, -(float)Math.PI, (float)Math.PI),
        ("ArticulationHinge", ConstraintType.Hinge, -0.4f, 0.4f),
        ("LeftWheelSteerHinge", ConstraintType.Hinge, -0.6f, 0.6f),
        ("RightWheelSteerHinge", ConstraintType.Hinge, -0.6f, 0.6f),
        ("LeftWheelLeanHinge", ConstraintType.Hinge, -0.3f, 0.3f),
        ("RightWheelLeanHinge", ConstraintType.Hinge, -0.3f, 0.3f),
        ("LeftLiftCylinderPrismatic", ConstraintType.Prismatic, -0.306f, 0.306f),
        ("RightLiftCylinderPrismatic", ConstraintType.Prismatic, -0.306f, 0.306f),
        ("DrawbarShiftHinge", ConstraintType.Hinge, -0.5f, 0.5f),
        ("DrawbarShiftPrismatic", ConstraintType.Prismatic, -0.3f, 0.3f),
        ("BucketStructureRightPrismatic", ConstraintType.Prismatic, -1f, 1f),
        ("BucketStructureLeftPrismatic", ConstraintType.Prismatic, -1f, 1f),
        ("_moldboardTipHinge", ConstraintType.Hinge, -0.8f, 0.8f)
    };

    /// <summary>
    /// Transform fields of the controller. Each one gets a new object at the origin, and Build or a
    /// test moves the ones that matter.
    /// </summary>
    private static readonly string[] Transforms =
    {
        "bucketTransform", "bodyTransform", "leftBucketPivot", "rightBucketPivot", "leftCabinPivot", "rightCabinPivot",
        "leftFrontWheel", "rightFrontWheel", "leftCornerTransform", "rightCornerTransform", "groundLevelReference"
    };

    public static GameObject Build()
    {
        var grader = new GameObject("Grader");
        var controller = grader.AddComponent<GraderController>();
        Set(grader.AddComponent<DriveTrainAGX>(), "_wheelHinge", Constraint.Create(ConstraintType.Hinge));

        // One contact point tagged Bucket sits 0.5 above a terrain left at height 0, so the blade
        // starts out of the ground; a test lowers it to make it dig.
        var bladePoint = new GameObject("BladePoint").transform;
        bladePoint.tag = "Bucket";
        bladePoint.position = new Vector3(0f, 0.5f, 0f);
        var collision = grader.AddComponent<AGXCollisionWithTerrain>();
        Set(collision, "terrain", new GameObject("Terrain").AddComponent<DeformableTerrain>());
        Set(collision, "contactPoints", new[] { bladePoint });

        // A name that matches no field of the controller or its base classes throws
        // ArgumentException from Field.
        foreach (var joint in Joints)
        {
            var constraint = Constraint.Create(joint.Type);
            constraint.GetController<RangeController>().Range = new RangeReal(joint.Min, joint.Max);
            Set(controller, joint.Field, constraint);
        }
        foreach (var field in Transforms)
            Set(controller, field, new GameObject(field).transform);

        // The blade corners start above the ground reference.
        ((Transform)Get(controller, "leftCornerTransform")).position = new Vector3(-1f, 0.5f, 0f);
        ((Transform)Get(controller, "rightCornerTransform")).position = new Vector3(1f, 0.5f, 0f);
        return grader;
    }

    // Reads or sets a serialized field, private or in a base class, as Unity's serializer does.
    public static object Get(object target, string field)
    {
        return Field(target, field).GetValue(target);
    }

    public static void Set(object target, string field, object value)
    {
        Field(target, field).SetValue(target, value);
    }

    /// <summary>
    /// Walks from the runtime type up through each base class, because GetField on a derived type
    /// does not return private fields declared on a base class. A name found on no type throws,
    /// naming the type and the field.
    /// </summary>
    private static FieldInfo Field(object target, string name)
    {
        const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        for (var type = target.GetType(); type != null; type = type.BaseType)
        {
            var field = type.GetField(name, flags);
            if (field != null)
                return field;
        }
        throw new ArgumentException($"{target.GetType().Name} has no field {name}");
    }

    // Per fixed step, in Unity's order.
    public static void Step(GameObject grader, int steps)
    {
        // FixedUpdate turns commands into joint speeds before DoStep moves the joints, and Update
        // then runs on the moved joints. With the stub's 0.02 s step, 25 calls cover half a
        // second.
        for (int i = 0; i < steps; i++)
        {
            grader.SendMessage("FixedUpdate");
            Simulation.Instance.DoStep();
            grader.SendMessage("Update");
        }
    }

    // Each argument name=value stands in for the operator (an IGraderAGX command) or the inspector (a field).
    public static void Main(string[] args)
    {
        // Makes the printed numbers use a point as the decimal separator on any locale.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        var grader = Build();
        var controller = grader.GetComponent<GraderController>();
        IGraderAGX input = controller;
        foreach (var arg in args)
        {
            // Splits at the first '=' only, and an argument with no '=' throws. A value such as
            // true becomes a bool; anything else must parse as a float, such as 0.5, or
            // FormatException is thrown.
            var pair = arg.Split('=', 2);
            object value = bool.TryParse(pair[1], out bool flag) ? flag : float.Parse(pair[1], CultureInfo.InvariantCulture);
            // An IGraderAGX property name, such as NormalizedSteer, acts as an operator command.
            // Any other name, such as isTestScene or RPMmod, is written to a controller field, and
            // SetValue throws if the value's type does not fit that field.
            var command = typeof(IGraderAGX).GetProperty(pair[0]);
            if (command != null)
                command.SetValue(input, value);
            else
                Set(controller, pair[0], value);
        }

        // Arguments are applied before Start, so Init and the first step already see them.
        // isTestScene=true keeps the controller disabled.
        grader.SendMessage("Start");
        if (!(bool)Get(controller, "isTestScene"))
            controller.EnableController(true);

        // 0.5 / 0.02 gives 25 steps per print, so four prints cover t = 0.5 to 2.0 s, 100 steps in
        // all. The rounding absorbs a float quotient that lands just off 25.
        int stepsPerPrint = (int)Math.Round(0.5f / Time.fixedDeltaTime);
        for (int print = 1; print <= 4; print++)
        {
            Step(grader, stepsPerPrint);
            Console.WriteLine(
                $"t={print * 0.5f:0.0}s circle={controller.CircleRotationValue:0.0} articulation={controller.ArticulationValue:0.0} " +
                $"steer={controller.SteerValue:0.0} lean={controller.LeanValue:0.0} tip={controller.MoldboardTipValue:0.0} " +
                $"drawbar={controller.DrawbarShiftValue:0.0} bucket={controller.BucketAngle:0.0} " +
                $"fullContact={controller.IsBladeInFullContact()} digging={controller.IsBladeDigging}");
        }
    }
}

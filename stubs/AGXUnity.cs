// Stand-in for AGX Dynamics and AGXUnity, which no registry serves: only the members this project calls.
// Joints follow their controllers: no bodies, no contacts, no solver.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace agx
{
    public class Constraint
    {
    }

    public class Hinge : Constraint
    {
    }

    public class Prismatic : Constraint
    {
    }
}

namespace AGXUnity
{
    public enum ConstraintType
    {
        Hinge,
        Prismatic
    }

    public struct RangeReal
    {
        public float Min;
        public float Max;

        public RangeReal(float min, float max)
        {
            Min = min;
            Max = max;
        }
    }

    public class ElementaryConstraintController
    {
        public bool Enable { get; set; }
    }

    public class TargetSpeedController : ElementaryConstraintController
    {
        public float Speed { get; set; }
        public bool LockAtZeroSpeed { get; set; }
    }

    public class LockController : ElementaryConstraintController
    {
        public float Position { get; set; }
    }

    public class RangeController : ElementaryConstraintController
    {
        public RangeController()
        {
            Enable = true;
        }

        public RangeReal Range { get; set; } = new RangeReal(float.NegativeInfinity, float.PositiveInfinity);
    }

    public class Constraint : MonoBehaviour
    {
        public enum ControllerType
        {
            Primary
        }

        private readonly ElementaryConstraintController[] _controllers =
        {
            new TargetSpeedController(), new LockController(), new RangeController()
        };
        private float _angle;
        private float _speed;

        // The native joint: an agx.Hinge or an agx.Prismatic after the constraint's type.
        public agx.Constraint Native { get; private set; }

        public static Constraint Create(ConstraintType type)
        {
            var constraint = new GameObject(type.ToString()).AddComponent<Constraint>();
            constraint.Native = type == ConstraintType.Hinge ? new agx.Hinge() : new agx.Prismatic();
            Simulation.Instance.Add(constraint);
            return constraint;
        }

        /// <summary>
        /// controllerType is ignored here and the first controller of type T is returned, whereas
        /// AGXUnity picks the controller by controllerType.
        /// </summary>
        public T GetController<T>(ControllerType controllerType = ControllerType.Primary) where T : ElementaryConstraintController
        {
            return _controllers.OfType<T>().FirstOrDefault();
        }

        // Radians for a hinge, metres for a prismatic.
        public float GetCurrentAngle()
        {
            return _angle;
        }

        public float GetCurrentSpeed()
        {
            return _speed;
        }

        internal void Step(float dt)
        {
            var lockController = GetController<LockController>();
            var speedController = GetController<TargetSpeedController>();
            var rangeController = GetController<RangeController>();
            float previous = _angle;
            if (lockController.Enable)
                _angle = lockController.Position;
            else if (speedController.Enable)
                _angle += speedController.Speed * dt;
            if (rangeController.Enable)
                _angle = Mathf.Clamp(_angle, rangeController.Range.Min, rangeController.Range.Max);
            _speed = (_angle - previous) / dt;
        }
    }

    public class Simulation
    {
        private readonly List<Constraint> _constraints = new List<Constraint>();

        public static Simulation Instance { get; } = new Simulation();

        internal void Add(Constraint constraint)
        {
            _constraints.Add(constraint);
        }

        // Advances every created constraint by one fixed step.
        public void DoStep()
        {
            foreach (var constraint in _constraints)
                constraint.Step(Time.fixedDeltaTime);
        }
    }
}

namespace AGXUnity.Model
{
    // A flat terrain at its transform's height.
    public class DeformableTerrain : MonoBehaviour
    {
        public float SampleHeight(Vector3 worldPosition)
        {
            return transform.position.y;
        }
    }
}

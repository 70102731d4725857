// Stand-in for the Unity engine, which no registry serves: only the members this project calls.
// No rendering and no player loop: the example plays the engine's part and sends Start, FixedUpdate and Update.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; }

        /// <summary>
        /// Only null gives false here; Unity's operator also gives false for a destroyed object.
        /// </summary>
        public static implicit operator bool(Object obj)
        {
            return !ReferenceEquals(obj, null);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public string tag
        {
            get => gameObject.tag;
            set => gameObject.tag = value;
        }

        public bool CompareTag(string tag)
        {
            return gameObject.tag == tag;
        }

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }
    }

    public class MonoBehaviour : Component
    {
    }

    public class Transform : Component
    {
        public Vector3 position { get; set; }
        public Vector3 localEulerAngles { get; set; }
    }

    public class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }
        /// <summary>
        /// Any tag is accepted here, whereas Unity throws when a tag is set that is not defined.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this, name = name };
            _components.Add(component);
            return component;
        }

        public T GetComponent<T>()
        {
            return _components.OfType<T>().FirstOrDefault();
        }

        // Calls the method of that name on every component, as Unity calls Start, FixedUpdate and Update.
        public void SendMessage(string methodName)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            foreach (var component in _components.ToArray())
            {
                for (var type = component.GetType(); type != null; type = type.BaseType)
                {
                    var method = type.GetMethod(methodName, flags, null, Type.EmptyTypes, null);
                    if (method != null)
                    {
                        method.Invoke(component, null);
                        break;
                    }
                }
            }
        }
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static float Distance(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x, dy = a.y - b.y, dz = a.z - b.z;
            return (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }
    }

    public static class Mathf
    {
        public const float Rad2Deg = (float)(180.0 / Math.PI);

        public static float Abs(float f)
        {
            return Math.Abs(f);
        }

        public static float Sign(float f)
        {
            return f >= 0f ? 1f : -1f;
        }

        public static float Min(params float[] values)
        {
            return values.Min();
        }

        public static float Clamp(float value, float min, float max)
        {
            return Math.Min(Math.Max(value, min), max);
        }

        // The shortest signed difference from current to target, in degrees.
        public static float DeltaAngle(float current, float target)
        {
            float delta = (target - current) % 360f;
            if (delta > 180f)
                delta -= 360f;
            else if (delta <= -180f)
                delta += 360f;
            return delta;
        }
    }

    public static class Time
    {
        /// <summary>
        /// Fixed at 0.02 s and read-only here; Unity's value can be set.
        /// </summary>
        public static float fixedDeltaTime => 0.02f;
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class RangeAttribute : Attribute
    {
        /// <summary>
        /// The limits are dropped here; Unity keeps them as min and max.
        /// </summary>
        public RangeAttribute(float min, float max)
        {
        }
    }
}

// Stand-in for the Unity engine (plain: no engine runs here). Objects follow Unity's null rules,
// components get Awake/OnEnable/OnDisable/OnDestroy as Unity calls them, and SendMessage is the
// host's way to tick a component (for example "FixedUpdate").
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Gives the plugin and the game types a small object model. Destroyed objects compare equal to
    /// null, and each GameObject owns a list of components. Lifecycle and message calls reach
    /// components through Call, which runs the first parameterless method of that name found going
    /// up the type chain.
    /// </summary>
    public class Object
    {
        private static int _nextId;
        private int _id = ++_nextId;
        private bool _destroyed;

        public int GetInstanceID() => _id;

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o._destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsNull(this);
        public override int GetHashCode() => _id;

        /// <summary>Destroys at once (Unity waits for the frame's end), running OnDisable and OnDestroy.</summary>
        public static void Destroy(Object obj)
        {
            if (IsNull(obj)) return;
            if (obj is GameObject go)
            {
                foreach (Component c in go.components.ToArray()) Destroy(c);
            }
            else if (obj is Component component)
            {
                if (component is Behaviour b && b.enabled) Call(component, "OnDisable");
                Call(component, "OnDestroy");
                component.gameObject.components.Remove(component);
            }
            obj._destroyed = true;
        }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, default, default, null);

        /// <summary>Copies a GameObject and its components' fields, as a prefab is cloned.</summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            var source = original as GameObject ?? throw new ArgumentException("Only GameObjects are instantiated here.");
            var copy = new GameObject();
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            copy.transform.parent = parent;
            foreach (Component c in source.components)
            {
                // A shallow copy: reference fields such as lists stay shared with the original,
                // where Unity gives the clone its own copies of serialized fields. The clone's
                // Awake and OnEnable then run through Attach.
                var clone = (Component)c.MemberwiseClone();
                clone._id = ++_nextId;
                copy.Attach(clone);
            }
            return copy as T;
        }

        internal static void Call(object target, string name)
        {
            for (Type t = target.GetType(); t != null; t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null)
                {
                    m.Invoke(target, BindingFlags.DoNotWrapExceptions, null, null, null);
                    return;
                }
            }
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public Transform transform { get; } = new Transform();

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type) => Attach((Component)Activator.CreateInstance(type, true));

        internal Component Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
            Call(c, "Awake");
            if (c is Behaviour b && b.enabled) Call(c, "OnEnable");
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);

        /// <summary>Calls the named method on every component that has one.</summary>
        public void SendMessage(string methodName)
        {
            foreach (Component c in components.ToArray()) Call(c, methodName);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                Call(this, value ? "OnEnable" : "OnDisable");
            }
        }
    }

    public class MonoBehaviour : Behaviour { }

    public class Transform
    {
        public Vector3 position;
        public Quaternion rotation;
        public Transform parent;
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0, 0, 0);

        public static Vector3 operator -(Vector3 v) => new Vector3(-v.x, -v.y, -v.z);
        public static bool operator ==(Vector3 a, Vector3 b) => a.x == b.x && a.y == b.y && a.z == b.z;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object other) => other is Vector3 v && this == v;
        public override int GetHashCode() => (x, y, z).GetHashCode();
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);
    }

    public static class Mathf
    {
        public static float Pow(float f, float p) => (float)Math.Pow(f, p);
    }

    public static class Time
    {
        /// <summary>Seconds of the current tick; the host sets it.</summary>
        public static float deltaTime { get; set; } = 0.02f;
    }
}

namespace UnityEngine.Networking
{
    public static class NetworkServer
    {
        /// <summary>The host is the server.</summary>
        public static bool active { get; set; } = true;

        /// <summary>What was spawned, for the host to see.</summary>
        public static readonly List<GameObject> spawned = new List<GameObject>();

        /// <summary>
        /// Only records the object; nothing reaches clients, as it would with Unity's networking.
        /// </summary>
        public static void Spawn(GameObject obj) => spawned.Add(obj);
    }
}

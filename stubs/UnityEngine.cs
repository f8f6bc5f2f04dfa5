// Stand-in for the Unity engine, which cannot be had here: the types and members that the mod's
// components call, with the engine's life cycle, transform hierarchy, math conventions
// (left-handed, Euler order Z, X, Y, degrees) and box-collider raycasts, plus the host calls in
// Engine that drive frames. Written from the mod's callers; nothing is rendered.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool m_destroyed;

        public string name { get; set; }

        // As in the engine, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.m_destroyed;
            bool bNull = ReferenceEquals(b, null) || b.m_destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public override bool Equals(object other)
        {
            return ReferenceEquals(this, other);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Copies the object, its children and their components; the copy is active and its
        /// components' Awake runs.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            // Unlike Unity, the copy is always made active, even from an inactive original, and
            // keeps the original's name without a (Clone) suffix.
            GameObject copy = Copy(original, null);
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            copy.SetActive(true);
            return copy;
        }

        private static GameObject Copy(GameObject original, Transform parent)
        {
            GameObject copy = new GameObject(original.name);
            copy.layer = original.layer;
            copy.m_active = original.m_active;
            copy.transform.Attach(parent);
            copy.transform.localPosition = original.transform.localPosition;
            copy.transform.localRotation = original.transform.localRotation;
            copy.transform.localScale = original.transform.localScale;
            foreach (Component component in original.m_components)
            {
                if (component is Transform) continue;
                // MemberwiseClone is shallow: fields that point at objects inside the original
                // hierarchy, or at lists, still point at the original's. Unity instead remaps such
                // references to the copy and gives it its own lists.
                Component clone = (Component)component.MemberwiseClone();
                clone.m_gameObject = copy;
                clone.m_awoken = false;
                clone.m_started = false;
                copy.m_components.Add(clone);
            }
            foreach (Transform child in original.transform.m_children)
            {
                Copy(child.gameObject, copy.transform);
            }
            return copy;
        }

        /// <summary>
        /// Runs OnDestroy and removes the object once t seconds of frames have passed.
        /// </summary>
        public static void Destroy(Object obj, float t = 0f)
        {
            Engine.s_pendingDestroys.Add(new KeyValuePair<Object, float>(obj, Time.time + t));
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_active = true;

        public int layer;

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = new Transform();
            transform.m_gameObject = this;
            m_components.Add(transform);
            Engine.s_objects.Add(this);
        }

        public Transform transform { get; private set; }

        public bool activeSelf
        {
            get { return m_active; }
        }

        public bool activeInHierarchy
        {
            get { return m_active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }

        /// <summary>
        /// As in the engine, components added while the object is inactive wake when it becomes
        /// active.
        /// </summary>
        public void SetActive(bool value)
        {
            // Only Awake runs here; unlike Unity, neither OnEnable nor OnDisable is called, and
            // deactivating does nothing beyond the flag.
            m_active = value;
            foreach (Component component in GetComponentsInChildren<Component>(false))
            {
                Engine.Awaken(component);
            }
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            component.m_gameObject = this;
            m_components.Add(component);
            Engine.Awaken(component);
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (Component component in m_components)
            {
                if (component is T found) return found;
            }
            return default(T);
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default(T);
        }

        public T GetComponentInChildren<T>()
        {
            T[] found = GetComponentsInChildren<T>(false);
            return found.Length > 0 ? found[0] : default(T);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        private void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (Component component in m_components)
            {
                if (component is T match) found.Add(match);
            }
            foreach (Transform child in transform.m_children)
            {
                child.gameObject.Collect(found, includeInactive);
            }
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        internal bool m_awoken;
        internal bool m_started;

        public GameObject gameObject
        {
            get { return m_gameObject; }
        }

        public Transform transform
        {
            get { return m_gameObject.transform; }
        }

        public T GetComponent<T>()
        {
            return m_gameObject.GetComponent<T>();
        }

        public T GetComponentInParent<T>()
        {
            return m_gameObject.GetComponentInParent<T>();
        }

        public T GetComponentInChildren<T>()
        {
            return m_gameObject.GetComponentInChildren<T>();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return m_gameObject.GetComponentsInChildren<T>(includeInactive);
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain flag: setting it calls no OnEnable or OnDisable, unlike Unity.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    /// <summary>
    /// Local pose relative to the parent; scale is kept but does not carry to children.
    /// </summary>
    public class Transform : Component
    {
        internal readonly List<Transform> m_children = new List<Transform>();
        private Transform m_parent;

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = new Vector3(1f, 1f, 1f);

        public Transform parent
        {
            get { return m_parent; }
        }

        public Transform root
        {
            get { return m_parent == null ? this : m_parent.root; }
        }

        public Vector3 position
        {
            get { return m_parent == null ? localPosition : m_parent.position + m_parent.rotation * localPosition; }
            set { localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value); }
        }

        public Quaternion rotation
        {
            get { return m_parent == null ? localRotation : m_parent.rotation * localRotation; }
            set { localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value; }
        }

        public Vector3 localEulerAngles
        {
            get { return localRotation.eulerAngles; }
            set { localRotation = Quaternion.Euler(value); }
        }

        public Vector3 forward
        {
            get { return rotation * Vector3.forward; }
        }

        public Vector3 up
        {
            get { return rotation * Vector3.up; }
        }

        public Vector3 right
        {
            get { return rotation * new Vector3(1f, 0f, 0f); }
        }

        /// <summary>
        /// Keeps the world pose.
        /// </summary>
        public void SetParent(Transform parent)
        {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            Attach(parent);
            position = worldPosition;
            rotation = worldRotation;
        }

        internal void Attach(Transform parent)
        {
            if (m_parent != null) m_parent.m_children.Remove(this);
            m_parent = parent;
            if (parent != null) parent.m_children.Add(this);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            return InverseTransformDirection(point - position);
        }

        public Vector3 InverseTransformDirection(Vector3 direction)
        {
            return Quaternion.Inverse(rotation) * direction;
        }

        public void Rotate(Vector3 axis, float angle, Space relativeTo)
        {
            localRotation = localRotation * Quaternion.AngleAxis(angle, axis);
        }
    }

    public enum Space
    {
        Self
    }

    /// <summary>
    /// The host's side of the engine: frames, the scene's objects, pending destroys and the
    /// editor's gizmo drawing.
    /// </summary>
    public static class Engine
    {
        internal static readonly List<GameObject> s_objects = new List<GameObject>();
        // Each object with the time at which it goes.
        internal static readonly List<KeyValuePair<Object, float>> s_pendingDestroys = new List<KeyValuePair<Object, float>>();
        private static readonly Dictionary<KeyValuePair<Type, string>, MethodInfo> s_methods = new Dictionary<KeyValuePair<Type, string>, MethodInfo>();

        public static IReadOnlyList<GameObject> Objects
        {
            get { return s_objects; }
        }

        /// <summary>
        /// Runs one frame of dt seconds: Start once before a behaviour's first Update, then Update
        /// on each enabled behaviour of an active object, then the destroys that have come due.
        /// </summary>
        public static void Step(float dt)
        {
            Time.deltaTime = dt;
            Time.time += dt;
            List<MonoBehaviour> live = new List<MonoBehaviour>();
            foreach (GameObject go in s_objects.ToArray())
            {
                if (!go.activeInHierarchy) continue;
                foreach (Component component in go.m_components)
                {
                    if (component is MonoBehaviour behaviour && behaviour.m_awoken) live.Add(behaviour);
                }
            }
            foreach (MonoBehaviour behaviour in live)
            {
                if (behaviour.m_destroyed || !behaviour.enabled || behaviour.m_started) continue;
                behaviour.m_started = true;
                Call(behaviour, "Start");
            }
            foreach (MonoBehaviour behaviour in live)
            {
                if (!behaviour.m_destroyed && behaviour.enabled && behaviour.m_started) Call(behaviour, "Update");
            }
            foreach (KeyValuePair<Object, float> entry in s_pendingDestroys.ToArray())
            {
                if (entry.Value > Time.time + 0.0001f) continue;
                s_pendingDestroys.Remove(entry);
                DestroyNow(entry.Key);
            }
        }

        /// <summary>
        /// Empties the scene (OnDestroy runs) and restarts the clock.
        /// </summary>
        public static void Reset()
        {
            foreach (GameObject go in s_objects.ToArray())
            {
                if (go.transform.parent == null) DestroyNow(go);
            }
            s_pendingDestroys.Clear();
            Time.time = 0f;
            Time.deltaTime = 0f;
            Gizmos.Lines.Clear();
            Array.Clear(LayerMask.LayerNames, 0, LayerMask.LayerNames.Length);
        }

        /// <summary>
        /// What the editor does for a selected object: runs OnDrawGizmosSelected on its behaviours.
        /// </summary>
        public static void DrawGizmosSelected(GameObject go)
        {
            foreach (MonoBehaviour behaviour in go.GetComponentsInChildren<MonoBehaviour>(true))
            {
                Call(behaviour, "OnDrawGizmosSelected");
            }
        }

        internal static void Awaken(Component component)
        {
            if (component.m_awoken || !component.gameObject.activeInHierarchy) return;
            component.m_awoken = true;
            Call(component, "Awake");
        }

        // The mod destroys only whole objects.
        private static void DestroyNow(Object obj)
        {
            // Destroying a component throws InvalidCastException here, unlike Unity, which removes
            // just that component.
            GameObject go = (GameObject)obj;
            if (go.m_destroyed) return;
            foreach (Component part in go.GetComponentsInChildren<Component>(true))
            {
                part.m_destroyed = true;
                if (part.m_awoken) Call(part, "OnDestroy");
            }
            foreach (Transform child in go.GetComponentsInChildren<Transform>(true))
            {
                child.gameObject.m_destroyed = true;
                s_objects.Remove(child.gameObject);
            }
            go.transform.Attach(null);
        }

        // Found by name, public or not, on the class or its bases, as the engine does.
        private static void Call(Component component, string name)
        {
            Type type = component.GetType();
            KeyValuePair<Type, string> key = new KeyValuePair<Type, string>(type, name);
            if (!s_methods.TryGetValue(key, out MethodInfo method))
            {
                BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
                for (Type t = type; method == null && t != null; t = t.BaseType)
                {
                    method = t.GetMethod(name, flags, null, Type.EmptyTypes, null);
                }
                s_methods[key] = method;
            }
            if (method != null) method.Invoke(component, BindingFlags.DoNotWrapExceptions, null, null, null);
        }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float time { get; internal set; }
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }

        public static void LogError(object message)
        {
            Console.WriteLine("Error: " + message);
        }

        public static void LogWarning(object message, Object context)
        {
            Console.WriteLine("Warning: " + message);
        }
    }

    public static class Gizmos
    {
        /// <summary>
        /// Every line drawn, for the host to read.
        /// </summary>
        public static readonly List<KeyValuePair<Vector3, Vector3>> Lines = new List<KeyValuePair<Vector3, Vector3>>();

        public static Color color { get; set; }

        public static void DrawLine(Vector3 from, Vector3 to)
        {
            Lines.Add(new KeyValuePair<Vector3, Vector3>(from, to));
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class TooltipAttribute : Attribute
    {
        public TooltipAttribute(string tooltip)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class HideInInspector : Attribute
    {
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            a = 1f;
        }

        public static Color cyan
        {
            get { return new Color(0f, 1f, 1f); }
        }
    }

    public static class Mathf
    {
        public const float Rad2Deg = 57.29578f;

        public static float Abs(float f)
        {
            return Math.Abs(f);
        }

        public static float Sqrt(float f)
        {
            return MathF.Sqrt(f);
        }

        public static float Atan2(float y, float x)
        {
            return MathF.Atan2(y, x);
        }

        public static float Max(float a, float b)
        {
            return Math.Max(a, b);
        }

        public static int Max(int a, int b)
        {
            return Math.Max(a, b);
        }

        public static float Clamp(float value, float min, float max)
        {
            return value < min ? min : (value > max ? max : value);
        }

        public static float Clamp01(float value)
        {
            return Clamp(value, 0f, 1f);
        }

        public static float Lerp(float a, float b, float t)
        {
            return a + (b - a) * Clamp01(t);
        }

        public static float MoveTowards(float current, float target, float maxDelta)
        {
            return Math.Abs(target - current) <= maxDelta ? target : current + Math.Sign(target - current) * maxDelta;
        }
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 operator *(Vector2 v, float d)
        {
            return new Vector2(v.x * d, v.y * d);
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

        public static Vector3 zero
        {
            get { return new Vector3(0f, 0f, 0f); }
        }

        public static Vector3 up
        {
            get { return new Vector3(0f, 1f, 0f); }
        }

        public static Vector3 forward
        {
            get { return new Vector3(0f, 0f, 1f); }
        }

        public float sqrMagnitude
        {
            get { return x * x + y * y + z * z; }
        }

        public float magnitude
        {
            get { return MathF.Sqrt(sqrMagnitude); }
        }

        public Vector3 normalized
        {
            get
            {
                float m = magnitude;
                return m > 1e-5f ? this * (1f / m) : zero;
            }
        }

        public static Vector3 operator +(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        }

        public static Vector3 operator -(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        }

        public static Vector3 operator -(Vector3 a)
        {
            return new Vector3(-a.x, -a.y, -a.z);
        }

        public static Vector3 operator *(Vector3 a, float d)
        {
            return new Vector3(a.x * d, a.y * d, a.z * d);
        }

        public static float Dot(Vector3 a, Vector3 b)
        {
            return a.x * b.x + a.y * b.y + a.z * b.z;
        }

        public static Vector3 Cross(Vector3 a, Vector3 b)
        {
            return new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        }

        public static float Distance(Vector3 a, Vector3 b)
        {
            return (a - b).magnitude;
        }

        public static Vector3 Lerp(Vector3 a, Vector3 b, float t)
        {
            return a + (b - a) * Mathf.Clamp01(t);
        }

        public static Vector3 ClampMagnitude(Vector3 vector, float maxLength)
        {
            return vector.sqrMagnitude > maxLength * maxLength ? vector.normalized * maxLength : vector;
        }

        /// <summary>
        /// Unsigned angle in degrees.
        /// </summary>
        public static float Angle(Vector3 from, Vector3 to)
        {
            float denominator = from.magnitude * to.magnitude;
            if (denominator < 1e-15f) return 0f;
            return MathF.Acos(Mathf.Clamp(Dot(from, to) / denominator, -1f, 1f)) * Mathf.Rad2Deg;
        }

        public override string ToString()
        {
            return string.Format("({0:F2}, {1:F2}, {2:F2})", x, y, z);
        }
    }

    public struct Quaternion
    {
        private const float Deg2Rad = MathF.PI / 180f;

        public float x;
        public float y;
        public float z;
        public float w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity
        {
            get { return new Quaternion(0f, 0f, 0f, 1f); }
        }

        public static Quaternion operator *(Quaternion a, Quaternion b)
        {
            return new Quaternion(
                a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
                a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
                a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
                a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        }

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            Vector3 u = new Vector3(q.x, q.y, q.z);
            Vector3 t = Vector3.Cross(u, v) * 2f;
            return v + t * q.w + Vector3.Cross(u, t);
        }

        public static Quaternion Inverse(Quaternion q)
        {
            return new Quaternion(-q.x, -q.y, -q.z, q.w);
        }

        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            Vector3 n = axis.normalized * MathF.Sin(angle * Deg2Rad * 0.5f);
            return new Quaternion(n.x, n.y, n.z, MathF.Cos(angle * Deg2Rad * 0.5f));
        }

        /// <summary>
        /// Z first, then X, then Y, as the engine applies them.
        /// </summary>
        public static Quaternion Euler(float x, float y, float z)
        {
            return AngleAxis(y, Vector3.up) * AngleAxis(x, new Vector3(1f, 0f, 0f)) * AngleAxis(z, Vector3.forward);
        }

        public static Quaternion Euler(Vector3 euler)
        {
            return Euler(euler.x, euler.y, euler.z);
        }

        /// <summary>
        /// Angles in 0..360, read back in the order Euler applies them.
        /// </summary>
        public Vector3 eulerAngles
        {
            get
            {
                float sinX = Mathf.Clamp(-2f * (y * z - w * x), -1f, 1f);
                float ex = MathF.Asin(sinX);
                float ey;
                float ez = 0f;
                if (Math.Abs(sinX) < 0.9999f)
                {
                    ey = MathF.Atan2(2f * (x * z + w * y), 1f - 2f * (x * x + y * y));
                    ez = MathF.Atan2(2f * (x * y + w * z), 1f - 2f * (x * x + z * z));
                }
                else
                {
                    ey = MathF.Atan2(-2f * (x * z - w * y), 1f - 2f * (y * y + z * z));
                }
                return new Vector3(Wrap(ex), Wrap(ey), Wrap(ez));
            }
        }

        private static float Wrap(float radians)
        {
            // Adding 0 turns -0 into 0; a sliver below 0 rounds up to 360, which is 0 again.
            float degrees = radians * Mathf.Rad2Deg + 0f;
            if (degrees < 0f) degrees += 360f;
            return degrees >= 360f ? degrees - 360f : degrees;
        }

        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
        {
            if (forward.sqrMagnitude < 1e-10f) return identity;
            Vector3 f = forward.normalized;
            Vector3 r = Vector3.Cross(upwards, f);
            // An up parallel to forward leaves the roll free; any perpendicular serves.
            if (r.sqrMagnitude < 1e-10f) r = Vector3.Cross(new Vector3(f.y, f.z, f.x), f);
            r = r.normalized;
            Vector3 u = Vector3.Cross(f, r);
            float trace = r.x + u.y + f.z;
            if (trace > 0f)
            {
                float s = MathF.Sqrt(trace + 1f) * 2f;
                return new Quaternion((u.z - f.y) / s, (f.x - r.z) / s, (r.y - u.x) / s, 0.25f * s);
            }
            if (r.x > u.y && r.x > f.z)
            {
                float s = MathF.Sqrt(1f + r.x - u.y - f.z) * 2f;
                return new Quaternion(0.25f * s, (u.x + r.y) / s, (f.x + r.z) / s, (u.z - f.y) / s);
            }
            if (u.y > f.z)
            {
                float s = MathF.Sqrt(1f + u.y - r.x - f.z) * 2f;
                return new Quaternion((u.x + r.y) / s, 0.25f * s, (f.y + u.z) / s, (f.x - r.z) / s);
            }
            float sz = MathF.Sqrt(1f + f.z - r.x - u.y) * 2f;
            return new Quaternion((f.x + r.z) / sz, (f.y + u.z) / sz, 0.25f * sz, (r.y - u.x) / sz);
        }

        /// <summary>
        /// Angle in degrees between two rotations.
        /// </summary>
        private static float Angle(Quaternion a, Quaternion b)
        {
            float dot = Math.Min(Math.Abs(a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w), 1f);
            return dot > 0.999999f ? 0f : MathF.Acos(dot) * 2f * Mathf.Rad2Deg;
        }

        public static Quaternion Slerp(Quaternion a, Quaternion b, float t)
        {
            t = Mathf.Clamp01(t);
            float dot = a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
            if (dot < 0f)
            {
                b = new Quaternion(-b.x, -b.y, -b.z, -b.w);
                dot = -dot;
            }
            float wa = 1f - t;
            float wb = t;
            if (dot < 0.9995f)
            {
                float theta = MathF.Acos(dot);
                wa = MathF.Sin(wa * theta) / MathF.Sin(theta);
                wb = MathF.Sin(wb * theta) / MathF.Sin(theta);
            }
            Quaternion q = new Quaternion(a.x * wa + b.x * wb, a.y * wa + b.y * wb, a.z * wa + b.z * wb, a.w * wa + b.w * wb);
            float n = MathF.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            return new Quaternion(q.x / n, q.y / n, q.z / n, q.w / n);
        }

        public static Quaternion RotateTowards(Quaternion from, Quaternion to, float maxDegreesDelta)
        {
            float angle = Angle(from, to);
            // Slerp clamps t to 0..1, so a negative maxDegreesDelta returns from, unlike Unity,
            // where it turns away from to.
            return angle == 0f ? to : Slerp(from, to, maxDegreesDelta / angle);
        }
    }

    public static class Random
    {
        private static readonly System.Random s_random = new System.Random();

        /// <summary>
        /// The top is excluded.
        /// </summary>
        public static int Range(int min, int max)
        {
            return max > min ? s_random.Next(min, max) : min;
        }

        public static Vector3 insideUnitSphere
        {
            get
            {
                while (true)
                {
                    Vector3 v = new Vector3(Next(), Next(), Next());
                    if (v.sqrMagnitude <= 1f) return v;
                }
            }
        }

        public static Vector2 insideUnitCircle
        {
            get
            {
                // A point in the unit sphere dropped onto the xy plane bunches toward the centre,
                // unlike Unity's uniform spread over the disc.
                Vector3 v = insideUnitSphere;
                return new Vector2(v.x, v.y);
            }
        }

        public static Quaternion rotation
        {
            get { return Quaternion.Euler(Next() * 180f, Next() * 180f, Next() * 180f); }
        }

        private static float Next()
        {
            return (float)s_random.NextDouble() * 2f - 1f;
        }
    }

    /// <summary>
    /// An axis-aligned box of the host-set centre and size around its transform's position.
    /// </summary>
    public class Collider : Component
    {
        public Vector3 center;
        public Vector3 size = new Vector3(1f, 1f, 1f);

        public bool enabled { get; set; } = true;

        public Vector3 ClosestPointOnBounds(Vector3 position)
        {
            Vector3 c = transform.position + center;
            Vector3 h = size * 0.5f;
            return new Vector3(
                Mathf.Clamp(position.x, c.x - h.x, c.x + h.x),
                Mathf.Clamp(position.y, c.y - h.y, c.y + h.y),
                Mathf.Clamp(position.z, c.z - h.z, c.z + h.z));
        }

        internal bool Intersects(Ray ray, float maxDistance)
        {
            Vector3 c = transform.position + center;
            Vector3 h = size * 0.5f;
            // near starts at 0, so a ray that begins inside a box hits it, unlike Unity, whose
            // raycasts miss colliders that contain the origin.
            float near = 0f;
            float far = maxDistance;
            return Slab(ray.origin.x, ray.direction.x, c.x - h.x, c.x + h.x, ref near, ref far)
                && Slab(ray.origin.y, ray.direction.y, c.y - h.y, c.y + h.y, ref near, ref far)
                && Slab(ray.origin.z, ray.direction.z, c.z - h.z, c.z + h.z, ref near, ref far);
        }

        private static bool Slab(float origin, float direction, float min, float max, ref float near, ref float far)
        {
            if (Math.Abs(direction) < 1e-8f) return origin >= min && origin <= max;
            float t1 = (min - origin) / direction;
            float t2 = (max - origin) / direction;
            near = Math.Max(near, Math.Min(t1, t2));
            far = Math.Min(far, Math.Max(t1, t2));
            return near <= far;
        }
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity;
        public Vector3 angularVelocity;
    }

    public struct Ray
    {
        public Vector3 origin;
        public Vector3 direction;

        public Ray(Vector3 origin, Vector3 direction)
        {
            this.origin = origin;
            this.direction = direction.normalized;
        }
    }

    public struct RaycastHit
    {
        public Collider collider;

        public Transform transform
        {
            get { return collider == null ? null : collider.transform; }
        }
    }

    public struct LayerMask
    {
        /// <summary>
        /// The project's layer names by index, set by the host.
        /// </summary>
        public static readonly string[] LayerNames = new string[32];

        public int value;

        public static implicit operator int(LayerMask mask)
        {
            return mask.value;
        }

        public static implicit operator LayerMask(int value)
        {
            return new LayerMask { value = value };
        }

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            for (int i = 0; i < LayerNames.Length; i++)
            {
                // Only names the host has put in LayerNames count; with none set the mask is 0,
                // whereas Unity knows the project's layers.
                if (LayerNames[i] != null && Array.IndexOf(layerNames, LayerNames[i]) >= 0) mask |= 1 << i;
            }
            return mask;
        }
    }

    public enum QueryTriggerInteraction
    {
        Ignore
    }

    public static class Physics
    {
        /// <summary>
        /// Tests the ray against the boxes of enabled colliders on active objects whose layer is in
        /// the mask, up to the range and the buffer's length.
        /// </summary>
        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            int count = 0;
            foreach (GameObject go in Engine.s_objects)
            {
                // Only the first collider on each object is tested and the trigger setting is
                // ignored. Hits come in scene order and carry no point or distance, unlike
                // Unity's.
                Collider collider = go.GetComponent<Collider>();
                if (count == results.Length || collider == null || !collider.enabled || !go.activeInHierarchy) continue;
                if ((layerMask & (1 << go.layer)) != 0 && collider.Intersects(ray, maxDistance))
                {
                    results[count++] = new RaycastHit { collider = collider };
                }
            }
            return count;
        }
    }

    /// <summary>
    /// Keeps what was played and emitted; nothing is drawn.
    /// </summary>
    public class ParticleSystem : Component
    {
        public bool isPlaying { get; private set; }
        public int particleCount { get; private set; }

        public void Play()
        {
            isPlaying = true;
        }

        public void Emit(int count)
        {
            particleCount += count;
        }
    }
}

namespace UnityEngine.UI
{
    // The plugin imports this namespace and calls nothing in it.
    public static class Placeholder
    {
    }
}

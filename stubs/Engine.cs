// Stand-in for the Unity engine (UnityEngine and its UI, Networking, Rendering and Audio parts),
// which does not run here. Only the members the plug-in calls, plus the frame loop that the host
// (the example and the tests) drives: EngineLoop.Frame and EngineLoop.ChangeLevel.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using NLayer;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new(0f, 0f, 0f);
        public static Vector3 one => new(1f, 1f, 1f);
        public static Vector3 up => new(0f, 1f, 0f);
        public static Vector3 down => new(0f, -1f, 0f);
        public static Vector3 forward => new(0f, 0f, 1f);

        /// <summary>
        /// Any axis other than 0 or 1 gives z in this stub, unlike Unity, which throws for an index
        /// outside 0 to 2.
        /// </summary>
        internal float this[int axis] => axis == 0 ? x : axis == 1 ? y : z;
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;
        public void Normalize() => this = normalized;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object other) => other is Vector3 v && this == v;
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);

        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp01(t);

        public static Vector3 MoveTowards(Vector3 current, Vector3 target, float maxDistanceDelta)
        {
            Vector3 offset = target - current;
            float distance = offset.magnitude;
            return distance <= maxDistanceDelta || distance == 0f ? target : current + offset / distance * maxDistanceDelta;
        }

        public static Vector3 ProjectOnPlane(Vector3 vector, Vector3 planeNormal)
        {
            float sqr = planeNormal.sqrMagnitude;
            return sqr < 1e-12f ? vector : vector - planeNormal * (Dot(vector, planeNormal) / sqr);
        }

        public static float Angle(Vector3 from, Vector3 to)
        {
            float denominator = from.magnitude * to.magnitude;
            return denominator < 1e-15f ? 0f : (float)(Math.Acos(Mathf.Clamp(Dot(from, to) / denominator, -1f, 1f)) * 180.0 / Math.PI);
        }
    }

    public struct Quaternion
    {
        private readonly float x, y, z, w;
        private Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        // Degrees, applied around z, then x, then y, as the engine does.
        public static Quaternion Euler(float x, float y, float z) => Axis(0f, 1f, 0f, y) * Axis(1f, 0f, 0f, x) * Axis(0f, 0f, 1f, z);

        private static Quaternion Axis(float ax, float ay, float az, float degrees)
        {
            double half = degrees * Math.PI / 360.0;
            float s = (float)Math.Sin(half);
            return new Quaternion(ax * s, ay * s, az * s, (float)Math.Cos(half));
        }

        public static Quaternion operator *(Quaternion a, Quaternion b) => new(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            Vector3 u = new(q.x, q.y, q.z);
            Vector3 t = Vector3.Cross(u, v) * 2f;
            return v + t * q.w + Vector3.Cross(u, t);
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color operator *(Color c, float d) => new(c.r * d, c.g * d, c.b * d, c.a * d);
        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public static float Min(float a, float b) => a < b ? a : b;
        /// <summary>
        /// An empty array throws here because values[0] is read first, unlike Unity, which returns
        /// 0.
        /// </summary>
        public static float Min(params float[] values) { float m = values[0]; foreach (float v in values) m = Min(m, v); return m; }
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float MoveTowards(float current, float target, float maxDelta) =>
            Math.Abs(target - current) <= maxDelta ? target : current + Math.Sign(target - current) * maxDelta;
        public static float Abs(float f) => Math.Abs(f);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Exp(float f) => (float)Math.Exp(f);
        public static float Pow(float f, float p) => (float)Math.Pow(f, p);
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Cos(float f) => (float)Math.Cos(f);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static int RoundToInt(float f) => (int)Math.Round(f, MidpointRounding.ToEven);

        // Smooth noise in [0, 1]: hashed lattice values eased between the four corners.
        public static float PerlinNoise(float x, float y)
        {
            int xi = (int)Math.Floor(x), yi = (int)Math.Floor(y);
            float u = Ease(x - xi), v = Ease(y - yi);
            return Lerp(Lerp(Lattice(xi, yi), Lattice(xi + 1, yi), u), Lerp(Lattice(xi, yi + 1), Lattice(xi + 1, yi + 1), u), v);
        }

        private static float Ease(float t) => t * t * (3f - 2f * t);

        private static float Lattice(int x, int y)
        {
            uint h = unchecked((uint)(x * 374761393 + y * 668265263));
            h = unchecked((h ^ (h >> 13)) * 1274126177u);
            return (h ^ (h >> 16)) / (float)uint.MaxValue;
        }
    }

    public struct Keyframe
    {
        public float time, value;
        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }

    public class AnimationCurve
    {
        public Keyframe[] keys;
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }
    }

    public static class Random
    {
        private static System.Random rng = new();

        // For the host, so that a run can be repeated.
        public static void InitState(int seed) => rng = new System.Random(seed);
        /// <summary>
        /// When max is less than min this stub returns min, unlike Unity, which still picks a value
        /// between the two bounds.
        /// </summary>
        public static int Range(int min, int max) => max <= min ? min : rng.Next(min, max);
        public static float Range(float min, float max) => min + (max - min) * value;
        public static float value => (float)(rng.Next(0, 1 << 24) / (double)((1 << 24) - 1));

        public static Vector3 onUnitSphere
        {
            get
            {
                Vector3 v;
                do
                {
                    v = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f));
                }
                while (v.sqrMagnitude > 1f || v.sqrMagnitude < 1e-4f);
                return v.normalized;
            }
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        /// <summary>
        /// This is a fixed 0.02 with no setter, unlike Unity, where fixedDeltaTime can be set.
        /// </summary>
        public static float fixedDeltaTime => 0.02f;
    }

    public class Object
    {
        internal bool destroyed;
        internal bool kept;

        public string name { get; set; } = "";

        public static void Destroy(Object obj)
        {
            // Destruction happens at once here, and OnDestroy runs within this call, unlike Unity,
            // which defers it to the end of the frame.
            if (obj is not null)
            {
                obj.DestroyNow();
            }
        }

        public static void Destroy(Object obj, float delay) => EngineLoop.DestroyLater(obj, Time.time + delay);
        public static void DontDestroyOnLoad(Object target) => target.kept = true;

        // For the host (the tests): every live component of a type.
        public static T[] FindObjectsOfType<T>() where T : Component => new List<T>(EngineLoop.Live<T>()).ToArray();

        internal virtual void DestroyNow() => destroyed = true;

        private static bool Alive(Object o) => o is not null && !o.destroyed;
        public static implicit operator bool(Object o) => Alive(o);
        public static bool operator ==(Object a, Object b) => a is null || b is null ? !Alive(a) && !Alive(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => base.Equals(other);
        public override int GetHashCode() => base.GetHashCode();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();

        public Transform transform { get; }
        public int layer { get; set; }

        public GameObject(string name) : this(name, Type.EmptyTypes)
        {
        }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = Array.IndexOf(components, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform();
            transform.gameObject = this;
            this.components.Add(transform);
            EngineLoop.objects.Add(this);
            foreach (Type type in components)
            {
                if (!typeof(Transform).IsAssignableFrom(type))
                {
                    AddComponent(type);
                }
            }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        private Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type, nonPublic: true);
            component.gameObject = this;
            components.Add(component);
            if (component is MonoBehaviour behaviour)
            {
                // Only Awake is sent when a behaviour is added; this loop never calls Start or
                // OnEnable, unlike Unity.
                EngineLoop.Start(behaviour);
            }
            return component;
        }

        public T GetComponent<T>() where T : Component
        {
            foreach (Component component in components)
            {
                if (component is T found && !component.destroyed)
                {
                    return found;
                }
            }
            return null;
        }

        internal override void DestroyNow()
        {
            if (destroyed)
            {
                return;
            }
            destroyed = true;
            foreach (Transform child in transform.children.ToArray())
            {
                child.gameObject.DestroyNow();
            }
            foreach (Component component in components.ToArray())
            {
                component.DestroyNow();
            }
            transform.SetParent(null, true);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();

        public T GetComponentInParent<T>() where T : Component
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        internal override void DestroyNow()
        {
            if (destroyed)
            {
                return;
            }
            destroyed = true;
            if (this is MonoBehaviour behaviour)
            {
                EngineLoop.Call(behaviour, "OnDestroy");
            }
        }
    }

    public class MonoBehaviour : Component
    {
    }

    public class Transform : Component
    {
        private Vector3 localPosition;
        internal readonly List<Transform> children = new();

        internal Transform parent { get; private set; }

        // Children go with their parent: a child's position is kept relative to it.
        public Vector3 position
        {
            // Only the parent's position is added, so a parent's scale and rotation never move a
            // child, unlike Unity's full parent transform.
            get => parent != null ? parent.position + localPosition : localPosition;
            set => localPosition = parent != null ? value - parent.position : value;
        }

        public Vector3 forward { get; set; } = Vector3.forward;
        public Vector3 localScale { get; set; } = Vector3.one;

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 world = position;
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays)
            {
                position = world;
            }
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, pivot, anchoredPosition, sizeDelta;
    }

    public static class EngineLoop
    {
        internal static readonly List<GameObject> objects = new();
        private static readonly List<MonoBehaviour> behaviours = new();
        private static readonly List<(Object target, float due)> delayed = new();
        private static readonly List<Action> nextFrame = new();
        private static readonly Dictionary<(Type, string), MethodInfo> methods = new();
        private static float fixedTime;

        // The host calls this once a frame with the frame's length.
        public static void Frame(float deltaTime)
        {
            Action[] completions = nextFrame.ToArray();
            nextFrame.Clear();
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            fixedTime += deltaTime;
            while (fixedTime >= Time.fixedDeltaTime - 1e-5f)
            {
                fixedTime -= Time.fixedDeltaTime;
                Run("FixedUpdate");
                foreach (Rigidbody body in Live<Rigidbody>())
                {
                    body.Step(Time.fixedDeltaTime);
                }
            }
            // Only FixedUpdate and Update are sent each frame; LateUpdate is never called, unlike
            // Unity.
            Run("Update");
            foreach (AudioSource source in Live<AudioSource>())
            {
                source.Advance(deltaTime);
            }
            foreach (Action completion in completions)
            {
                completion();
            }
            foreach ((Object target, float due) in delayed.ToArray())
            {
                if (Time.time >= due)
                {
                    delayed.Remove((target, due));
                    Object.Destroy(target);
                }
            }
            objects.RemoveAll(o => o.destroyed);
            behaviours.RemoveAll(b => b.destroyed);
        }

        // The host calls this for a level change: all but what DontDestroyOnLoad keeps goes.
        public static void ChangeLevel()
        {
            foreach (GameObject gameObject in objects.ToArray())
            {
                Transform root = gameObject.transform;
                while (root.parent != null)
                {
                    root = root.parent;
                }
                if (!root.gameObject.kept)
                {
                    Object.Destroy(gameObject);
                }
            }
            objects.RemoveAll(o => o.destroyed);
        }

        internal static IEnumerable<T> Live<T>() where T : Component
        {
            foreach (GameObject gameObject in objects.ToArray())
            {
                foreach (Component component in gameObject.components.ToArray())
                {
                    if (component is T found && !component.destroyed)
                    {
                        yield return found;
                    }
                }
            }
        }

        internal static void Start(MonoBehaviour behaviour)
        {
            behaviours.Add(behaviour);
            Call(behaviour, "Awake");
        }

        internal static void DestroyLater(Object target, float due) => delayed.Add((target, due));
        internal static void OnNextFrame(Action action) => nextFrame.Add(action);

        private static void Run(string message)
        {
            foreach (MonoBehaviour behaviour in behaviours.ToArray())
            {
                if (!behaviour.destroyed)
                {
                    Call(behaviour, message);
                }
            }
        }

        internal static void Call(MonoBehaviour behaviour, string message)
        {
            Type type = behaviour.GetType();
            if (!methods.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
                }
                methods[(type, message)] = method;
            }
            method?.Invoke(behaviour, BindingFlags.DoNotWrapExceptions, null, null, null);
        }
    }

    // ---- physics ----

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }

    public struct LayerMask
    {
        /// <summary>
        /// Only these three names are known, at layers 0 to 2, and any other name gives -1; in
        /// Unity, layers 1 and 2 are the built-in TransparentFX and Ignore Raycast.
        /// </summary>
        private static readonly string[] Layers = { "Default", "PhysGrabObject", "PhysGrabObjectHinge" };
        public static int NameToLayer(string layerName) => Array.IndexOf(Layers, layerName);

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string layerName in layerNames)
            {
                int layer = NameToLayer(layerName);
                mask |= layer >= 0 ? 1 << layer : 0;
            }
            return mask;
        }
    }

    public struct RaycastHit
    {
        public float distance;
        public Vector3 point;
        public Vector3 normal;
        public Collider collider;
    }

    public class Collider : Component
    {
        public virtual Vector3 ClosestPoint(Vector3 position) => position;
    }

    // Axis-aligned: the box around its transform's position.
    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        internal Vector3 Min(float grow) => transform.position + center - size / 2f - Vector3.one * grow;
        internal Vector3 Max(float grow) => transform.position + center + size / 2f + Vector3.one * grow;

        public override Vector3 ClosestPoint(Vector3 position)
        {
            Vector3 min = Min(0f), max = Max(0f);
            return new Vector3(Mathf.Clamp(position.x, min.x, max.x), Mathf.Clamp(position.y, min.y, max.y), Mathf.Clamp(position.z, min.z, max.z));
        }

        // A ray against the box grown by radius; a ray that starts inside reports distance 0 and
        // point zero.
        internal bool Cast(Vector3 origin, Vector3 direction, float maxDistance, float radius, out RaycastHit hit)
        {
            hit = new RaycastHit { collider = this };
            Vector3 min = Min(radius), max = Max(radius);
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            Vector3 normal = -direction;
            for (int axis = 0; axis < 3; axis++)
            {
                float o = origin[axis], d = direction[axis];
                if (Math.Abs(d) < 1e-9f)
                {
                    if (o < min[axis] || o > max[axis])
                    {
                        return false;
                    }
                    continue;
                }
                float t1 = (min[axis] - o) / d, t2 = (max[axis] - o) / d;
                if (Math.Min(t1, t2) > enter)
                {
                    enter = Math.Min(t1, t2);
                    normal = new Vector3(axis == 0 ? -Math.Sign(d) : 0f, axis == 1 ? -Math.Sign(d) : 0f, axis == 2 ? -Math.Sign(d) : 0f);
                }
                exit = Math.Min(exit, Math.Max(t1, t2));
            }
            if (enter > exit || exit < 0f || enter > maxDistance)
            {
                return false;
            }
            // A ray that starts inside the box counts as a hit at distance 0, unlike Unity, whose
            // Raycast does not report a collider that contains its origin.
            if (enter <= 0f)
            {
                hit.normal = -direction;
                return true;
            }
            hit.distance = enter;
            hit.point = origin + direction * enter - normal * radius;
            hit.normal = normal;
            return true;
        }
    }

    public class HingeJoint : Component
    {
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity;
        public Vector3 angularVelocity;
        public float mass = 1f;
        public float drag;
        public float angularDrag = 0.05f;

        public void AddForce(Vector3 force, ForceMode mode) => velocity += Change(force, mode);
        public void AddTorque(Vector3 torque, ForceMode mode) => angularVelocity += Change(torque, mode);

        private Vector3 Change(Vector3 force, ForceMode mode) => mode switch
        {
            ForceMode.Force => force / mass * Time.fixedDeltaTime,
            ForceMode.Acceleration => force * Time.fixedDeltaTime,
            ForceMode.Impulse => force / mass,
            _ => force,
        };

        // No gravity and no contacts: the body moves by its velocity, damped by drag.
        internal void Step(float dt)
        {
            velocity *= Mathf.Clamp01(1f - drag * dt);
            // Angular velocity only decays here and never turns the body, since this Transform has
            // no rotation, unlike Unity's Rigidbody.
            angularVelocity *= Mathf.Clamp01(1f - angularDrag * dt);
            transform.position += velocity * dt;
        }
    }

    public static class Physics
    {
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Raycast(start, end - start, out _, (end - start).magnitude, layerMask, queryTriggerInteraction);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            SphereCast(origin, 0f, direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            bool any = false;
            foreach (RaycastHit hit in SphereCastAll(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction))
            {
                if (!any || hit.distance < hitInfo.distance)
                {
                    hitInfo = hit;
                    any = true;
                }
            }
            return any;
        }

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            List<RaycastHit> hits = new();
            // Only BoxColliders are tested, and queryTriggerInteraction is ignored since the stub
            // has no triggers.
            foreach (BoxCollider box in Boxes(layerMask))
            {
                if (box.Cast(origin, direction.normalized, maxDistance, radius, out RaycastHit hit))
                {
                    hits.Add(hit);
                }
            }
            return hits.ToArray();
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            List<Collider> found = new();
            foreach (BoxCollider box in Boxes(layerMask))
            {
                if (Vector3.Distance(box.ClosestPoint(position), position) <= radius)
                {
                    found.Add(box);
                }
            }
            return found.ToArray();
        }

        private static IEnumerable<BoxCollider> Boxes(int layerMask)
        {
            foreach (BoxCollider box in EngineLoop.Live<BoxCollider>())
            {
                if ((layerMask & (1 << box.gameObject.layer)) != 0)
                {
                    yield return box;
                }
            }
        }
    }

    // ---- rendering ----

    public class Shader
    {
        /// <summary>
        /// Any name gives a new Shader here, unlike Unity, which returns null for a shader it
        /// cannot find.
        /// </summary>
        public static Shader Find(string name) => new();
    }

    public class Material : Object
    {
        private readonly Dictionary<string, float> floats = new();
        public Color color;

        public Material(Shader shader) { }
        /// <summary>
        /// This is true only after SetFloat has stored the name, unlike Unity, which asks the
        /// material's shader whether it has the property.
        /// </summary>
        public bool HasProperty(string propertyName) => floats.ContainsKey(propertyName);
        public void SetFloat(string propertyName, float value) => floats[propertyName] = value;
    }

    public class LineRenderer : Component
    {
        private Vector3[] positions = Array.Empty<Vector3>();
        public int numCapVertices, numCornerVertices;
        public Rendering.ShadowCastingMode shadowCastingMode;
        public AnimationCurve widthCurve;
        public float widthMultiplier = 1f;
        public Material material;

        public int positionCount
        {
            get => positions.Length;
            set => Array.Resize(ref positions, value);
        }

        public void SetPosition(int index, Vector3 position) => positions[index] = position;

        // For the host, to see what is drawn.
        public Vector3 GetPosition(int index) => positions[index];
    }

    public static class RenderSettings
    {
        public static Color fogColor;
        public static float fogStartDistance;
        public static float fogEndDistance;
        public static Color ambientLight;
    }

    public class Light : Component
    {
        public float spotAngle = 30f;
    }

    public enum TextureFormat { RGBA32 }

    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public TextureWrapMode wrapMode;
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }
    }

    public static class ImageConversion
    {
        private static readonly byte[] Signature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

        // Reads a PNG's size from its IHDR chunk.
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            if (data.Length < 24 || !data.AsSpan(0, 8).SequenceEqual(Signature) || System.Text.Encoding.ASCII.GetString(data, 12, 4) != "IHDR")
            {
                return false;
            }
            tex.width = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(16));
            tex.height = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(20));
            return true;
        }
    }

    public enum RenderMode { ScreenSpaceOverlay }

    public class Canvas : Component
    {
        public RenderMode renderMode;
        public int sortingOrder;
    }

    // ---- audio ----

    public enum AudioType { MPEG }

    public enum AudioRolloffMode { Logarithmic, Linear }

    public class AudioClip : Object
    {
        private float[] data = Array.Empty<float>();
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => samples / (float)frequency;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new() { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };

        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, this.data, offsetSamples * channels, Math.Min(data.Length, this.data.Length - offsetSamples * channels));
            return true;
        }
    }

    public class AudioSource : Component
    {
        /// <summary>
        /// This field is never read, so nothing plays on awake, unlike Unity, which starts the clip
        /// when an enabled source awakes.
        /// </summary>
        public bool playOnAwake = true;
        public float spatialBlend;
        public AudioRolloffMode rolloffMode;
        public float minDistance = 1f;
        public float maxDistance = 500f;
        public float dopplerLevel = 1f;
        public Audio.AudioMixerGroup outputAudioMixerGroup;
        public AudioClip clip;
        public float volume = 1f;
        public float pitch = 1f;
        public bool loop;
        public float time;

        public bool isPlaying { get; private set; }

        public void Play()
        {
            time = 0f;
            isPlaying = clip != null;
        }

        public void Stop()
        {
            isPlaying = false;
            time = 0f;
        }

        internal void Advance(float deltaTime)
        {
            if (!isPlaying)
            {
                return;
            }
            time += deltaTime * pitch;
            if (time >= clip.length)
            {
                if (loop)
                {
                    time %= clip.length;
                }
                else
                {
                    Stop();
                }
            }
        }
    }

    public class AudioLowPassFilter : Component
    {
        public float cutoffFrequency = 5000f;
        public float lowpassResonanceQ = 1f;
    }

    public class AsyncOperation
    {
        public event Action<AsyncOperation> completed;
        /// <summary>
        /// A handler added after completion is never called here, unlike Unity, which calls it at
        /// once if the operation has already completed.
        /// </summary>
        internal void Complete() => completed?.Invoke(this);
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
    }
}

namespace UnityEngine.UI
{
    public class CanvasScaler : Component
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize }

        public ScaleMode uiScaleMode;
        public Vector2 referenceResolution;
        public float matchWidthOrHeight;
    }

    public class RawImage : Component
    {
        public Texture texture;
        public Color color = new(1f, 1f, 1f, 1f);
        public bool raycastTarget = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }
}

namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        private readonly string uri;
        internal AudioClip clip;

        internal UnityWebRequest(string uri) { this.uri = uri; }

        public Result result { get; private set; }
        public string error { get; private set; }

        // Reads and decodes the file now; completed fires from the frame loop on the next frame.
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            UnityWebRequestAsyncOperation operation = new();
            try
            {
                using MpegFile mpeg = new(new Uri(uri).LocalPath);
                List<float> samples = new();
                float[] buffer = new float[8192];
                int read;
                while ((read = mpeg.ReadSamples(buffer, 0, buffer.Length)) > 0)
                {
                    samples.AddRange(new ArraySegment<float>(buffer, 0, read));
                }
                if (samples.Count == 0)
                {
                    throw new InvalidDataException("no MPEG audio frames");
                }
                clip = AudioClip.Create(Path.GetFileNameWithoutExtension(uri), samples.Count / mpeg.Channels, mpeg.Channels, mpeg.SampleRate, false);
                clip.SetData(samples.ToArray(), 0);
                result = Result.Success;
            }
            catch (Exception e)
            {
                // The result is set before completed fires, so it never reads InProgress, unlike
                // Unity, where it stays InProgress until the request finishes.
                result = e is IOException && e is not InvalidDataException ? Result.ConnectionError : Result.DataProcessingError;
                error = e.Message;
            }
            EngineLoop.OnNextFrame(operation.Complete);
            return operation;
        }

        public void Dispose() => clip = null;
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new(uri);
    }

    public static class DownloadHandlerAudioClip
    {
        public static AudioClip GetContent(UnityWebRequest www) => www.clip;
    }
}

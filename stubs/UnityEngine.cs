// Stand-in for the game engine (UnityEngine): the few types the plug-in uses, a frame loop the host drives, and a world of solid boxes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new(0f, 0f, 0f);
        public static Vector3 up => new(0f, 1f, 0f);
        public static Vector3 down => new(0f, -1f, 0f);
        public float magnitude => MathF.Sqrt(x * x + y * y + z * z);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);

        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;

        public static float Angle(Vector3 from, Vector3 to)
        {
            float lengths = from.magnitude * to.magnitude;
            if (lengths < 1e-15f)
                return 0f;
            float cos = Math.Clamp((from.x * to.x + from.y * to.y + from.z * to.z) / lengths, -1f, 1f);
            return MathF.Acos(cos) * 180f / MathF.PI;
        }

        public override string ToString()
            => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y) { this.x = x; this.y = y; }

        public float magnitude => MathF.Sqrt(x * x + y * y);
        // A zero vector stays zero, as in the engine.
        public Vector2 normalized => magnitude > 1e-5f ? this * (1f / magnitude) : new Vector2(0f, 0f);

        public static Vector2 operator *(Vector2 a, float d) => new(a.x * d, a.y * d);
        public static float Distance(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y).magnitude;
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        public static Quaternion identity => new(0f, 0f, 0f, 1f);
    }

    public static class Mathf
    {
        public const float PI = MathF.PI;
        public static float Abs(float f) => Math.Abs(f);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Cos(float f) => MathF.Cos(f);
        public static float Sin(float f) => MathF.Sin(f);
    }

    public static class Random
    {
        static readonly System.Random source = new();

        public static Vector2 insideUnitCircle
        {
            get
            {
                double angle = source.NextDouble() * 2 * Math.PI, radius = Math.Sqrt(source.NextDouble());
                return new Vector2((float)(Math.Cos(angle) * radius), (float)(Math.Sin(angle) * radius));
            }
        }

        /// <summary>
        /// The result never reaches max, because System.Random.NextDouble stays below 1, whereas
        /// Unity's float Range can return max.
        /// </summary>
        public static float Range(float min, float max) => min + (float)source.NextDouble() * (max - min);
    }

    public class Object
    {
        internal bool destroyed;
        public string name { get; set; }

        public static void Destroy(Object obj)
        {
            if (obj is null || obj.destroyed)
                return;
            // Destruction happens at once here, OnDestroy included, whereas Unity destroys the
            // object at the end of the current frame.
            obj.destroyed = true;
            if (obj is GameObject go)
                foreach (var component in go.components.ToList())
                    Destroy(component);
            else if (obj is MonoBehaviour behaviour)
                Engine.Call(behaviour, "OnDestroy");
        }

        // Kept when the host loads another scene, as the loader keeps its plug-ins.
        public static void DontDestroyOnLoad(Object obj) => ((obj as Component)?.gameObject ?? (GameObject)obj).persistent = true;

        // A destroyed object equals null, as in the engine.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        /// <summary>
        /// This is plain reference equality, so Equals(null) on a destroyed object gives false
        /// here, unlike Unity, whose Equals treats a destroyed object as null just as == does.
        /// </summary>
        public override bool Equals(object other) => base.Equals(other);
        public override int GetHashCode() => base.GetHashCode();
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new();
        internal bool persistent;
        bool active = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            Engine.objects.Add(this);
        }

        public Transform transform { get; }
        public bool activeInHierarchy => active && !destroyed;
        public void SetActive(bool value) => active = value;

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this, name = name };
            components.Add(component);
            if (component is MonoBehaviour behaviour)
                Engine.behaviours.Add(behaviour);
            // Awake is sent here even when the object is inactive, and OnEnable and Start are
            // never sent. Unity sends Awake only once the object is active, then sends OnEnable,
            // and sends Start before the first Update.
            Engine.Call(component, "Awake");
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        /// <summary>
        /// Only this object's own components are searched, since objects here have no children,
        /// whereas Unity also searches the children and by default skips inactive ones.
        /// </summary>
        public T GetComponentInChildren<T>() where T : Component
            => gameObject.components.OfType<T>().FirstOrDefault(c => !c.destroyed);
    }

    public class Transform : Component
    {
        public Vector3 position { get; set; }
    }

    /// <summary>
    /// This is a plain class made with new and is never simulated, so setting a velocity moves
    /// nothing, whereas in Unity a Rigidbody is a component that the physics step moves.
    /// </summary>
    public class Rigidbody
    {
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
    }

    public class MonoBehaviour : Component
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // Nothing checks that the object is active, whereas Unity refuses to start a coroutine
            // on an inactive object and logs an error.
            var coroutine = new Coroutine(this, routine);
            Engine.Resume(coroutine);
            if (!coroutine.done)
                Engine.coroutines.Add(coroutine);
            return coroutine;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null)
                routine.done = true;
        }
    }

    public sealed class Coroutine
    {
        internal readonly MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new();
        internal object waitingFor;
        internal int yieldedInFrame;
        internal float resumeAt;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    public sealed class WaitForFixedUpdate { }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
        public static float fixedDeltaTime => Engine.FrameStep;
    }

    // The stand-in's own frame loop: nothing runs until the host calls Frame or Run.
    public static class Engine
    {
        public const float FrameStep = 0.02f;
        internal static readonly List<GameObject> objects = new();
        internal static readonly List<MonoBehaviour> behaviours = new();
        internal static readonly List<Coroutine> coroutines = new();
        static int frameCount;

        public static void Frame()
        {
            frameCount++;
            Time.deltaTime = Time.unscaledDeltaTime = FrameStep;
            Time.time += FrameStep;
            // This advances by the fixed step, not by real elapsed time as in Unity.
            Time.realtimeSinceStartup += FrameStep;
            ResumeWaiting(c => c.waitingFor is WaitForFixedUpdate);
            // Only Update is sent; FixedUpdate and LateUpdate never run. There is exactly one
            // fixed step per frame, whereas Unity may run none or several.
            foreach (var behaviour in behaviours.ToList())
                if (behaviour.gameObject.activeInHierarchy && !behaviour.destroyed)
                    Call(behaviour, "Update");
            ResumeWaiting(c => c.waitingFor is not WaitForFixedUpdate && Time.time >= c.resumeAt);
            behaviours.RemoveAll(b => b.destroyed);
            objects.RemoveAll(o => o.destroyed);
        }

        public static void Run(float seconds)
        {
            for (float t = 0f; t < seconds; t += FrameStep)
                Frame();
        }

        // Runs until the condition holds or the time is up; says whether it held.
        public static bool RunUntil(Func<bool> condition, float maxSeconds)
        {
            for (float t = 0f; t < maxSeconds && !condition(); t += FrameStep)
                Frame();
            return condition();
        }

        internal static void LoadScene()
        {
            foreach (var go in objects.Where(o => !o.persistent).ToList())
                Object.Destroy(go);
            Physics.boxes.Clear();
        }

        static void ResumeWaiting(Func<Coroutine, bool> ready)
        {
            foreach (var coroutine in coroutines.ToList())
                if (!coroutine.done && coroutine.yieldedInFrame < frameCount && ready(coroutine))
                    Resume(coroutine);
            coroutines.RemoveAll(c => c.done);
        }

        // Runs the routine to its next yield; a yielded routine runs to its end before its caller goes on.
        internal static void Resume(Coroutine coroutine)
        {
            while (!coroutine.done)
            {
                // Only destruction ends a routine here, whereas Unity also stops an object's
                // coroutines when its GameObject is deactivated.
                if (coroutine.owner.destroyed)
                {
                    coroutine.done = true;
                    return;
                }
                IEnumerator top = coroutine.stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    // As in the engine: the error is reported and the routine ends.
                    Console.Error.WriteLine("[Exception] " + e);
                    coroutine.done = true;
                    return;
                }
                if (!more)
                {
                    coroutine.stack.Pop();
                    coroutine.done = coroutine.stack.Count == 0;
                    continue;
                }
                if (top.Current is IEnumerator nested)
                {
                    coroutine.stack.Push(nested);
                    continue;
                }
                coroutine.waitingFor = top.Current;
                coroutine.yieldedInFrame = frameCount;
                coroutine.resumeAt = top.Current is WaitForSeconds wait ? Time.time + wait.seconds : 0f;
                return;
            }
        }

        // Calls a message such as Awake or Update, private ones too, as the engine does.
        internal static void Call(object target, string message)
        {
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
                if (method != null)
                {
                    method.Invoke(target, null);
                    return;
                }
            }
        }
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
    }

    // Every box is solid ground; layer masks and triggers are taken and have no effect.
    public static class Physics
    {
        internal static readonly List<(Vector3 min, Vector3 max)> boxes = new();

        public static void AddBox(Vector3 center, Vector3 size)
        {
            Vector3 half = size * 0.5f;
            boxes.Add((center - half, center + half));
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction query)
            => Raycast(origin, direction, out _, maxDistance, layerMask, query);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            hitInfo = default;
            float length = direction.magnitude;
            if (length < 1e-6f)
                return false;
            Vector3 dir = direction * (1f / length);
            bool found = false;
            foreach (var box in boxes)
                if (Enter(box, origin, dir, out float distance, out Vector3 normal) && distance <= maxDistance && (!found || distance < hitInfo.distance))
                {
                    found = true;
                    hitInfo = new RaycastHit { point = origin + dir * distance, normal = normal, distance = distance };
                }
            return found;
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction query)
            => Raycast(start, end - start, Vector3.Distance(start, end), layerMask, query);

        public static bool CheckSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction query)
            => boxes.Any(b => Vector3.Distance(position, new Vector3(
                Math.Clamp(position.x, b.min.x, b.max.x), Math.Clamp(position.y, b.min.y, b.max.y), Math.Clamp(position.z, b.min.z, b.max.z))) <= radius);

        // Slab test: where the ray enters the box from outside, and the normal of that face.
        static bool Enter((Vector3 min, Vector3 max) box, Vector3 origin, Vector3 dir, out float distance, out Vector3 normal)
        {
            float[] o = { origin.x, origin.y, origin.z }, d = { dir.x, dir.y, dir.z };
            float[] lo = { box.min.x, box.min.y, box.min.z }, hi = { box.max.x, box.max.y, box.max.z };
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            int axis = -1;
            normal = default;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-9f)
                {
                    if (o[i] < lo[i] || o[i] > hi[i])
                    {
                        distance = 0f;
                        return false;
                    }
                    continue;
                }
                float t1 = (lo[i] - o[i]) / d[i], t2 = (hi[i] - o[i]) / d[i];
                if (Math.Min(t1, t2) > enter)
                {
                    enter = Math.Min(t1, t2);
                    axis = i;
                }
                exit = Math.Min(exit, Math.Max(t1, t2));
            }
            distance = enter;
            // A ray that starts inside a box does not hit it, as in the engine.
            if (axis < 0 || enter < 0f || enter > exit)
                return false;
            float[] n = new float[3];
            n[axis] = -Math.Sign(d[axis]);
            normal = new Vector3(n[0], n[1], n[2]);
            return true;
        }
    }

    namespace SceneManagement
    {
        public struct Scene
        {
            public string name { get; internal set; }
        }

        public static class SceneManager
        {
            static Scene active = new() { name = "Title" };

            public static Scene GetActiveScene() => active;

            // Leaves only what was kept with DontDestroyOnLoad, and an empty world.
            public static void LoadScene(string sceneName)
            {
                // The old scene is torn down at once here, whereas Unity completes LoadScene in
                // the next frame.
                Engine.LoadScene();
                active = new Scene { name = sceneName };
            }
        }
    }
}

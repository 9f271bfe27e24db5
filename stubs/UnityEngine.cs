// Stand-in for the Unity engine (namespace UnityEngine): the scene of GameObjects and their
// components, the frame loop that sends their messages, coroutines, time, the maths types,
// shader globals and raycasts against box colliders. Nothing is rendered; a host drives it through
// EngineHost. Transforms hold world positions only, so moving a parent leaves its children where
// they are.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;

        public virtual string name { get; set; }

        /// <summary>
        /// A destroyed object equals null, as in the engine.
        /// </summary>
        public static bool operator ==(Object left, Object right)
        {
            if ((object)left == null || (object)right == null)
            {
                return ((object)left == null || left.destroyed) && ((object)right == null || right.destroyed);
            }

            return ReferenceEquals(left, right);
        }

        public static bool operator !=(Object left, Object right)
        {
            return !(left == right);
        }

        public override bool Equals(object other)
        {
            return ReferenceEquals(this, other);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public static void Destroy(Object target)
        {
            // Destruction happens at once in this stub, with OnDisable and OnDestroy sent inside
            // this call; Unity destroys the object at the end of the current frame.
            if ((object)target != null && !target.destroyed)
            {
                target.OnDestroying();
            }
        }

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Component
        {
            return EngineHost.scene.ToArray()
                .Where(gameObject => includeInactive || gameObject.activeInHierarchy)
                .SelectMany(gameObject => gameObject.components.OfType<T>())
                .ToArray();
        }

        internal virtual void OnDestroying()
        {
            destroyed = true;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool activeSelf = true;

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = AddComponent<Transform>();
            EngineHost.scene.Add(this);
        }

        public Transform transform { get; }

        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            // Changing the active state sends no OnEnable or OnDisable in this stub, unlike Unity.
            activeSelf = value;
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        /// <summary>
        /// The component wakes at once.
        /// </summary>
        public Component AddComponent(Type componentType)
        {
            Component component = (Component)Activator.CreateInstance(componentType);
            component.gameObject = this;
            components.Add(component);
            // Awake runs here even on an inactive object, and neither OnEnable nor Start is ever
            // sent. Unity waits to wake components on an inactive object until it is activated,
            // then sends OnEnable, and Start before the first Update.
            EngineHost.SendMessage(component, "Awake");
            return component;
        }

        public T GetComponent<T>()
        {
            return components.OfType<T>().FirstOrDefault();
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            return GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        }

        /// <summary>
        /// This object's components first, then each child's, depth first.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            CollectComponents(found, includeInactive);
            return found.ToArray();
        }

        private void CollectComponents<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy)
            {
                return;
            }

            found.AddRange(components.OfType<T>());
            foreach (Transform child in transform.children)
            {
                child.gameObject.CollectComponents(found, includeInactive);
            }
        }

        internal override void OnDestroying()
        {
            foreach (Transform child in transform.children.ToArray())
            {
                Destroy(child.gameObject);
            }

            foreach (Component component in components.ToArray())
            {
                Destroy(component);
            }

            transform.parent = null;
            EngineHost.scene.Remove(this);
            base.OnDestroying();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            return gameObject.GetComponentInChildren<T>(includeInactive);
        }

        internal override void OnDestroying()
        {
            if (this is Behaviour behaviour && behaviour.isActiveAndEnabled)
            {
                EngineHost.SendMessage(this, "OnDisable");
            }

            EngineHost.SendMessage(this, "OnDestroy");
            gameObject.components.Remove(this);
            base.OnDestroying();
        }
    }

    public class Behaviour : Component
    {
        private bool enabledValue = true;

        /// <summary>
        /// Turning it off sends OnDisable.
        /// </summary>
        public bool enabled
        {
            get => enabledValue;
            set
            {
                bool wasActiveAndEnabled = isActiveAndEnabled;
                enabledValue = value;
                // Turning the behaviour back on sends no OnEnable in this stub, unlike Unity.
                if (wasActiveAndEnabled && !value)
                {
                    EngineHost.SendMessage(this, "OnDisable");
                }
            }
        }

        public bool isActiveAndEnabled => enabledValue && !destroyed && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        private readonly List<Coroutine> coroutines = new List<Coroutine>();

        /// <summary>
        /// Runs the routine to its first yield at once; the frame loop goes on with it after every
        /// Update from the next frame on.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine(routine);
            if (coroutine.Advance())
            {
                coroutines.Add(coroutine);
            }

            return coroutine;
        }

        public void StopAllCoroutines()
        {
            coroutines.Clear();
        }

        internal void AdvanceCoroutines()
        {
            foreach (Coroutine coroutine in coroutines.ToArray())
            {
                if (coroutine.startFrame != EngineHost.frameCount && coroutines.Contains(coroutine) && !coroutine.Advance())
                {
                    coroutines.Remove(coroutine);
                }
            }
        }
    }

    public sealed class Coroutine
    {
        private readonly Stack<IEnumerator> routines = new Stack<IEnumerator>();
        private AsyncOperation awaitedOperation;
        internal readonly int startFrame = EngineHost.frameCount;

        internal Coroutine(IEnumerator routine)
        {
            routines.Push(routine);
        }

        /// <summary>
        /// Runs until the next yield that waits: a yielded IEnumerator runs nested at once, a
        /// yielded AsyncOperation holds until it is done, anything else waits a frame. Returns false
        /// once the routine has ended.
        /// </summary>
        internal bool Advance()
        {
            while (routines.Count > 0)
            {
                if (awaitedOperation != null && !awaitedOperation.isDone)
                {
                    return true;
                }

                awaitedOperation = null;
                IEnumerator routine = routines.Peek();
                if (!routine.MoveNext())
                {
                    routines.Pop();
                }
                else if (routine.Current is IEnumerator nestedRoutine)
                {
                    routines.Push(nestedRoutine);
                }
                else if (routine.Current is AsyncOperation operation)
                {
                    awaitedOperation = operation;
                }
                else
                {
                    return true;
                }
            }

            return false;
        }
    }

    public class AsyncOperation
    {
        public bool isDone { get; internal set; }
    }

    public sealed class Transform : Component
    {
        private Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();

        public Vector3 position { get; set; }

        public Quaternion rotation { get; set; } = Quaternion.identity;

        public Vector3 eulerAngles
        {
            get => rotation.eulerAngles;
            set => rotation = Quaternion.Euler(value.x, value.y, value.z);
        }

        public Vector3 right => rotation * Vector3.right;

        public Vector3 forward => rotation * Vector3.forward;

        public Transform parent
        {
            get => parentTransform;
            set
            {
                parentTransform?.children.Remove(this);
                parentTransform = value;
                parentTransform?.children.Add(this);
            }
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrderAttribute : Attribute
    {
        public DefaultExecutionOrderAttribute(int order)
        {
            this.order = order;
        }

        public int order { get; }
    }

    /// <summary>
    /// The stand-in's own entry points for a host: one call runs a frame, another clears the scene
    /// and every static of the stand-ins.
    /// </summary>
    public static class EngineHost
    {
        internal static readonly List<GameObject> scene = new List<GameObject>();
        internal static int frameCount;

        /// <summary>
        /// Update of every enabled behaviour on an active object, then their coroutines, then
        /// LateUpdate, lower execution order first.
        /// </summary>
        public static void RunFrame(float deltaTime)
        {
            // A frame here sends only Update, the coroutine steps and LateUpdate; Unity's loop
            // also sends FixedUpdate, Start and other messages.
            frameCount++;
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            MonoBehaviour[] behaviours = Object.FindObjectsOfType<MonoBehaviour>(false)
                .OrderBy(behaviour => behaviour.GetType().GetCustomAttribute<DefaultExecutionOrderAttribute>()?.order ?? 0)
                .ToArray();
            foreach (MonoBehaviour behaviour in behaviours.Where(behaviour => behaviour.isActiveAndEnabled))
            {
                SendMessage(behaviour, "Update");
            }

            foreach (MonoBehaviour behaviour in behaviours.Where(behaviour => !behaviour.destroyed && behaviour.gameObject.activeInHierarchy))
            {
                behaviour.AdvanceCoroutines();
            }

            foreach (MonoBehaviour behaviour in behaviours.Where(behaviour => behaviour.isActiveAndEnabled))
            {
                SendMessage(behaviour, "LateUpdate");
            }
        }

        public static void ResetScene()
        {
            foreach (GameObject gameObject in scene.ToArray())
            {
                Object.Destroy(gameObject);
            }

            Shader.globals.Clear();
            Time.time = 0f;
            Time.deltaTime = 0f;
            Photon.Pun.PhotonNetwork.InRoom = false;
            Photon.Pun.PhotonNetwork.IsMasterClient = false;
            BepInEx.Paths.PluginPath = null;
            global::Character.localCharacter = null;
            global::ItemDatabase.Items.Clear();
        }

        /// <summary>
        /// Calls the parameterless message method of that name, private ones too, declared on the
        /// component's class or the nearest base class that has one.
        /// </summary>
        internal static void SendMessage(Component component, string message)
        {
            for (Type type = component.GetType(); type != null; type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method != null)
                {
                    Invoke(method, component, null);
                    return;
                }
            }
        }

        /// <summary>
        /// Lets an exception out as it was thrown, so that a host sees the plugin's own fault.
        /// </summary>
        internal static void Invoke(MethodInfo method, object target, object[] arguments)
        {
            method.Invoke(target, BindingFlags.DoNotWrapExceptions, null, arguments, null);
        }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }

        public static float time { get; internal set; }

        /// <summary>
        /// Time is never scaled here, so the unscaled values are the scaled ones.
        /// </summary>
        public static float unscaledDeltaTime => deltaTime;

        public static float unscaledTime => time;
    }

    public static class Mathf
    {
        public static float MoveTowards(float current, float target, float maxDelta)
        {
            return Math.Abs(target - current) <= maxDelta ? target : current + Math.Sign(target - current) * maxDelta;
        }

        public static float Clamp01(float value)
        {
            return value < 0f ? 0f : value > 1f ? 1f : value;
        }

        public static float Max(float first, float second)
        {
            return Math.Max(first, second);
        }

        public static float Abs(float value)
        {
            return Math.Abs(value);
        }

        public static float Pow(float value, float power)
        {
            return (float)Math.Pow(value, power);
        }

        public static float Lerp(float from, float to, float t)
        {
            return from + (to - from) * Clamp01(t);
        }

        public static float InverseLerp(float from, float to, float value)
        {
            return from == to ? 0f : Clamp01((value - from) / (to - from));
        }

        public static bool Approximately(float first, float second)
        {
            return Math.Abs(second - first) < Math.Max(0.000001f * Math.Max(Math.Abs(first), Math.Abs(second)), float.Epsilon * 8f);
        }

        /// <summary>
        /// For key times in rising order: the keys on either side of the time and the blend between
        /// them; beyond the end keys, both are that end key.
        /// </summary>
        internal static float BetweenKeys(float[] keyTimes, float time, out int previous, out int next)
        {
            next = Array.FindIndex(keyTimes, keyTime => keyTime >= time);
            if (next <= 0)
            {
                previous = next = next == 0 ? 0 : keyTimes.Length - 1;
                return 0f;
            }

            previous = next - 1;
            return InverseLerp(keyTimes[previous], keyTimes[next], time);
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

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 down => new Vector3(0f, -1f, 0f);
        public static Vector3 right => new Vector3(1f, 0f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);

        public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);

        public static Vector3 operator +(Vector3 left, Vector3 right)
        {
            return new Vector3(left.x + right.x, left.y + right.y, left.z + right.z);
        }

        public static Vector3 operator -(Vector3 left, Vector3 right)
        {
            return new Vector3(left.x - right.x, left.y - right.y, left.z - right.z);
        }

        public static Vector3 operator *(Vector3 vector, float scale)
        {
            return new Vector3(vector.x * scale, vector.y * scale, vector.z * scale);
        }

        public static Vector3 operator *(float scale, Vector3 vector)
        {
            return vector * scale;
        }

        public static float Distance(Vector3 from, Vector3 to)
        {
            return (from - to).magnitude;
        }

        public override string ToString()
        {
            return $"({x:0.00}, {y:0.00}, {z:0.00})";
        }
    }

    public struct Quaternion
    {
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

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        /// <summary>
        /// The angles in degrees of the rotation about z, then x, then y that Euler builds.
        /// </summary>
        public Vector3 eulerAngles => new Vector3(
            Degrees(Math.Asin(Math.Max(-1f, Math.Min(1f, 2f * (w * x - y * z))))),
            Degrees(Math.Atan2(2f * (x * z + w * y), 1f - 2f * (x * x + y * y))),
            Degrees(Math.Atan2(2f * (x * y + w * z), 1f - 2f * (x * x + z * z))));

        /// <summary>
        /// Rotates about z, then x, then y, by angles in degrees.
        /// </summary>
        public static Quaternion Euler(float x, float y, float z)
        {
            return Axis(0f, 1f, 0f, y) * Axis(1f, 0f, 0f, x) * Axis(0f, 0f, 1f, z);
        }

        public static Quaternion operator *(Quaternion left, Quaternion right)
        {
            return new Quaternion(
                left.w * right.x + left.x * right.w + left.y * right.z - left.z * right.y,
                left.w * right.y - left.x * right.z + left.y * right.w + left.z * right.x,
                left.w * right.z + left.x * right.y - left.y * right.x + left.z * right.w,
                left.w * right.w - left.x * right.x - left.y * right.y - left.z * right.z);
        }

        public static Vector3 operator *(Quaternion rotation, Vector3 vector)
        {
            Quaternion rotated = rotation * new Quaternion(vector.x, vector.y, vector.z, 0f) * new Quaternion(-rotation.x, -rotation.y, -rotation.z, rotation.w);
            return new Vector3(rotated.x, rotated.y, rotated.z);
        }

        private static Quaternion Axis(float axisX, float axisY, float axisZ, float degrees)
        {
            double halfAngle = degrees * Math.PI / 360.0;
            float sine = (float)Math.Sin(halfAngle);
            return new Quaternion(axisX * sine, axisY * sine, axisZ * sine, (float)Math.Cos(halfAngle));
        }

        private static float Degrees(double radians)
        {
            return (float)((radians * 180.0 / Math.PI + 360.0) % 360.0);
        }
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color Lerp(Color from, Color to, float t)
        {
            return new Color(Mathf.Lerp(from.r, to.r, t), Mathf.Lerp(from.g, to.g, t), Mathf.Lerp(from.b, to.b, t), Mathf.Lerp(from.a, to.a, t));
        }
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color color, float time)
        {
            this.color = color;
            this.time = time;
        }
    }

    public class Gradient
    {
        /// <summary>
        /// Keys in rising time order.
        /// </summary>
        public GradientColorKey[] colorKeys = new GradientColorKey[0];

        /// <summary>
        /// Blends linearly between the keys on either side of the time, holding the end keys
        /// beyond them.
        /// </summary>
        public Color Evaluate(float time)
        {
            float blend = Mathf.BetweenKeys(colorKeys.Select(key => key.time).ToArray(), time, out int previous, out int next);
            return Color.Lerp(colorKeys[previous].color, colorKeys[next].color, blend);
        }
    }

    public struct Keyframe
    {
        public float time;
        public float value;

        public Keyframe(float time, float value)
        {
            this.time = time;
            this.value = value;
        }
    }

    public class AnimationCurve
    {
        public AnimationCurve(params Keyframe[] keys)
        {
            this.keys = keys;
        }

        /// <summary>
        /// Keys in rising time order.
        /// </summary>
        public Keyframe[] keys { get; set; }

        /// <summary>
        /// Runs straight from key to key (no tangents), holding the end keys beyond them.
        /// </summary>
        public float Evaluate(float time)
        {
            float blend = Mathf.BetweenKeys(keys.Select(key => key.time).ToArray(), time, out int previous, out int next);
            return Mathf.Lerp(keys[previous].value, keys[next].value, blend);
        }
    }

    public class Texture : Object
    {
    }

    /// <summary>
    /// Shader globals by property id; the name overloads reach the same global as the id of that
    /// name.
    /// </summary>
    public static class Shader
    {
        private static readonly Dictionary<string, int> propertyIds = new Dictionary<string, int>();
        internal static readonly Dictionary<int, object> globals = new Dictionary<int, object>();

        public static int PropertyToID(string name)
        {
            if (!propertyIds.TryGetValue(name, out int id))
            {
                id = propertyIds.Count + 1;
                propertyIds[name] = id;
            }

            return id;
        }

        public static void SetGlobalFloat(int nameID, float value)
        {
            globals[nameID] = value;
        }

        public static void SetGlobalFloat(string name, float value)
        {
            SetGlobalFloat(PropertyToID(name), value);
        }

        public static float GetGlobalFloat(int nameID)
        {
            return globals.TryGetValue(nameID, out object value) && value is float number ? number : 0f;
        }

        public static void SetGlobalColor(string name, Color value)
        {
            globals[PropertyToID(name)] = value;
        }

        public static Color GetGlobalColor(string name)
        {
            return globals.TryGetValue(PropertyToID(name), out object value) && value is Color color ? color : default;
        }

        public static void SetGlobalTexture(int nameID, Texture value)
        {
            globals[nameID] = value;
        }

        public static Texture GetGlobalTexture(int nameID)
        {
            return globals.TryGetValue(nameID, out object value) ? value as Texture : null;
        }
    }

    public enum QueryTriggerInteraction
    {
        Ignore
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public float distance;
    }

    /// <summary>
    /// An axis-aligned box around its transform's position.
    /// </summary>
    public sealed class BoxCollider : Component
    {
        /// <summary>
        /// The box here ignores the transform's rotation and scale, unlike a Unity BoxCollider,
        /// which turns and scales with its transform.
        /// </summary>
        public Vector3 center;
        public Vector3 size = new Vector3(1f, 1f, 1f);
    }

    public static class Physics
    {
        /// <summary>
        /// The nearest box collider of an active object that the ray enters within the distance; a
        /// ray that starts inside a box does not hit it. There are no layers or triggers here, so
        /// the mask and the trigger setting change nothing.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            Vector3 unitDirection = direction * (1f / direction.magnitude);
            bool hit = false;
            foreach (BoxCollider box in Object.FindObjectsOfType<BoxCollider>(false))
            {
                Vector3 lowest = box.transform.position + box.center - box.size * 0.5f;
                Vector3 highest = lowest + box.size;
                float enter = float.MinValue;
                float exit = float.MaxValue;
                if (Slab(origin.x, unitDirection.x, lowest.x, highest.x, ref enter, ref exit)
                    && Slab(origin.y, unitDirection.y, lowest.y, highest.y, ref enter, ref exit)
                    && Slab(origin.z, unitDirection.z, lowest.z, highest.z, ref enter, ref exit)
                    && enter <= exit && enter >= 0f && enter <= maxDistance && (!hit || enter < hitInfo.distance))
                {
                    hit = true;
                    hitInfo.distance = enter;
                    hitInfo.point = origin + unitDirection * enter;
                }
            }

            return hit;
        }

        /// <summary>
        /// Narrows the ray's span inside the box to one axis; false when the ray runs beside the
        /// box on it.
        /// </summary>
        private static bool Slab(float origin, float direction, float lowest, float highest, ref float enter, ref float exit)
        {
            if (Math.Abs(direction) < 1e-8f)
            {
                return origin >= lowest && origin <= highest;
            }

            float first = (lowest - origin) / direction;
            float second = (highest - origin) / direction;
            enter = Math.Max(enter, Math.Min(first, second));
            exit = Math.Min(exit, Math.Max(first, second));
            return true;
        }
    }
}

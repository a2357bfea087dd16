// Stand-in for the Unity host (not Unity's code): objects, components, the MonoBehaviour
// lifecycle with coroutines, time, application paths, logging, random numbers and JsonUtility.
// Only the members the project calls; the host (or a test) drives frames through Host.
using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        public string name = "";

        public static implicit operator bool(Object o) => !IsNull(o);
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object other ? this == other : o == null && IsNull(this);
        public override int GetHashCode() => base.GetHashCode();
        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public override string ToString() => name;

        /// <summary>
        /// The delay is ignored and the object is marked destroyed at once, so later code in the
        /// same frame already sees it as null; Unity waits for the delay, or at least for the end
        /// of the current frame.
        /// </summary>
        public static void Destroy(Object o, float delay = 0f)
        {
            if (IsNull(o)) return;
            if (o is GameObject go) go.DestroyTree();
            else if (o is Component c) { c.destroyed = true; c.gameObject.components.Remove(c); }
            else o.destroyed = true;
        }
        public static void DestroyImmediate(Object o) => Destroy(o);
        /// <summary>
        /// Does nothing in this stub, whereas Unity keeps the object alive across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            Object o = Clone(original, null);
            Transform t = o is GameObject g ? g.transform : ((Component)o).transform;
            t.position = position; t.rotation = rotation;
            return (T)o;
        }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            T o = Instantiate(original, position, rotation);
            (o is GameObject g ? g.transform : ((Component)(Object)o).transform).SetParent(parent, true);
            return o;
        }

        /// <summary>A copy of a GameObject keeps its name (with "(Clone)") and component kinds.</summary>
        private static Object Clone(Object original, Transform parent)
        {
            GameObject src = original as GameObject ?? ((Component)original).gameObject;
            var copy = new GameObject(src.name + "(Clone)");
            copy.transform.localPosition = src.transform.localPosition;
            copy.transform.localRotation = src.transform.localRotation;
            copy.transform.localScale = src.transform.localScale;
            // Only the component types are copied, and each new component starts with its default
            // field values, whereas Unity's Instantiate also copies serialized field values. The
            // source's activeSelf, layer and tag are not copied either.
            foreach (Component c in src.components)
                if (!(c is Transform)) copy.AddComponent(c.GetType());
            foreach (Transform child in src.transform.children.ToArray())
                ((GameObject)Clone(child.gameObject, copy.transform)).name = child.gameObject.name;
            if (parent != null) copy.transform.SetParent(parent, false);
            return original is GameObject ? copy : copy.GetComponent(original.GetType());
        }
    }

    public class Component : Object
    {
        public GameObject gameObject;
        public Transform transform => gameObject.transform;
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
        public bool isActiveAndEnabled => enabled && !destroyed && gameObject.activeInHierarchy;
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public int layer;
        public string tag = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = new Transform { gameObject = this, name = name };
            this.components.Add(transform);
            foreach (Type t in components) AddComponent(t);
        }

        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only flips the flag; Unity also calls OnEnable or OnDisable on the object's behaviours
        /// when the state changes.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type);
            c.gameObject = this;
            c.name = name;
            components.Add(c);
            // Awake and OnEnable run here even when the GameObject is inactive; Unity holds them
            // back until the object is first activated.
            if (c is MonoBehaviour mb) Host.Register(mb);
            return c;
        }
        public T GetComponent<T>()
        {
            foreach (Component c in components) if (c is T t && !c.destroyed) return t;
            return default(T);
        }
        public Component GetComponent(Type type) => components.Find(c => type.IsInstanceOfType(c) && !c.destroyed);
        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default(T);
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(this, list, includeInactive);
            return list.ToArray();
        }
        private static void Collect<T>(GameObject go, List<T> list, bool includeInactive)
        {
            if (!includeInactive && !go.activeSelf) return;
            foreach (Component c in go.components) if (c is T t && !c.destroyed) list.Add(t);
            foreach (Transform child in go.transform.children) Collect(child.gameObject, list, includeInactive);
        }
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default(T);
        }

        internal void DestroyTree()
        {
            foreach (Transform child in transform.children.ToArray()) child.gameObject.DestroyTree();
            foreach (Component c in components) c.destroyed = true;
            transform.SetParent(null, false);
            destroyed = true;
        }

        /// <summary>
        /// Only a MeshRenderer is added, whereas Unity's primitives also get a MeshFilter and a
        /// collider.
        /// </summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshRenderer>();
            return go;
        }
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public sealed class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform parentT;
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get => parentT; set => SetParent(value, true); }
        public int childCount => children.Count;
        public Transform GetChild(int i) => children[i];
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            Vector3 pos = position; Quaternion rot = rotation;
            parentT?.children.Remove(this);
            parentT = p;
            p?.children.Add(this);
            if (worldPositionStays) { position = pos; rotation = rot; }
        }

        public Vector3 position
        {
            get => parentT == null ? localPosition : parentT.TransformPoint(localPosition);
            set => localPosition = parentT == null ? value : parentT.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentT == null ? localRotation : parentT.rotation * localRotation;
            set => localRotation = parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value;
        }
        public Vector3 lossyScale => parentT == null ? localScale : Vector3.Scale(parentT.lossyScale, localScale);
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 d = Quaternion.Inverse(rotation) * (p - position), s = lossyScale;
            return new Vector3(s.x == 0 ? 0 : d.x / s.x, s.y == 0 ? 0 : d.y / s.y, s.z == 0 ? 0 : d.z / s.z);
        }
        public void LookAt(Vector3 target) { if (target != position) rotation = Quaternion.LookRotation(target - position); }
        public void LookAt(Transform target) => LookAt(target.position);
        public void Rotate(float x, float y, float z) => localRotation = localRotation * Quaternion.Euler(x, y, z);
        public void Rotate(Vector3 euler) => Rotate(euler.x, euler.y, euler.z);
        public void Translate(Vector3 d) => position += rotation * d;
        public Transform Find(string n) => children.Find(c => c.gameObject.name == n);
        /// <summary>
        /// Empty in this stub; Unity moves the transform to the end of its parent's child list.
        /// </summary>
        public void SetAsLastSibling() { }
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine(this, routine);
            Host.coroutines.Add(co);
            co.Step(); // runs to its first yield at once, as Unity does
            return co;
        }
        public void StopCoroutine(Coroutine co) { if (co != null) co.done = true; }
        public void StopAllCoroutines() { foreach (Coroutine co in Host.coroutines) if (co.owner == this) co.done = true; }
        /// <summary>
        /// Does nothing in this stub, so the named method is never called; Unity calls it after the
        /// delay.
        /// </summary>
        public void Invoke(string method, float delay) { }
        public bool useGUILayout = true;
    }

    public class YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private readonly float until;
        public WaitForSecondsRealtime(float seconds) { until = Time.realtimeSinceStartup + seconds; }
        public override bool keepWaiting => Time.realtimeSinceStartup < until;
    }
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }
    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => !predicate();
    }
    public sealed class WaitWhile : CustomYieldInstruction
    {
        private readonly Func<bool> predicate;
        public WaitWhile(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => predicate();
    }

    /// <summary>Runs an IEnumerator a step per frame, honouring waits and nested routines.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        private readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        private float waitUntil = -1f;
        private bool waitScaled;
        private Coroutine waitFor;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; stack.Push(routine); }

        internal void Step()
        {
            if (done) return;
            if (owner.destroyed || !owner.gameObject.activeInHierarchy) { done = true; return; }
            if (waitFor != null && !waitFor.done) return;
            if (waitUntil >= 0f && (waitScaled ? Time.time : Time.realtimeSinceStartup) < waitUntil) return;
            waitFor = null; waitUntil = -1f;
            while (stack.Count > 0)
            {
                IEnumerator top = stack.Peek();
                if (!top.MoveNext()) { stack.Pop(); continue; }
                object y = top.Current;
                if (y is WaitForSeconds w) { waitUntil = Time.time + w.seconds; waitScaled = true; return; }
                if (y is Coroutine c) { waitFor = c; return; }
                if (y is CustomYieldInstruction ci) { if (ci.keepWaiting) stack.Push(ci); return; }
                if (y is IEnumerator nested) { stack.Push(nested); continue; }
                // Any other yielded value, null, WaitForEndOfFrame and WaitForFixedUpdate
                // included, resumes on the next Frame. Unity resumes WaitForEndOfFrame later in
                // the same frame and WaitForFixedUpdate after physics.
                return;
            }
            done = true;
        }
    }

    /// <summary>
    /// The host's side of the stand-in: what Unity's player loop does for each frame. The host (or
    /// a test) calls Frame; each live MonoBehaviour gets Awake/Start once, then Update, the
    /// coroutines, LateUpdate and OnGUI.
    /// </summary>
    public static class Host
    {
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        private static readonly HashSet<MonoBehaviour> started = new HashSet<MonoBehaviour>();

        internal static void Register(MonoBehaviour mb)
        {
            behaviours.Add(mb);
            Call(mb, "Awake");
            Call(mb, "OnEnable");
        }

        /// <summary>Calls a lifecycle method by name, as Unity does (any access level).</summary>
        public static void Call(MonoBehaviour mb, string method)
        {
            var m = mb.GetType().GetMethod(method, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (m == null) return;
            object r = m.Invoke(mb, null);
            if (r is IEnumerator e) mb.StartCoroutine(e);
        }

        /// <summary>One frame: time moves on by dt, then Start, Update, coroutines, LateUpdate and OnGUI (each event in guiEvents).</summary>
        public static void Frame(float dt, params Event[] guiEvents)
        {
            Time.Advance(dt);
            // Start is called here even for a disabled behaviour; Unity waits until the script is
            // enabled.
            foreach (MonoBehaviour mb in Live()) if (started.Add(mb)) Call(mb, "Start");
            foreach (MonoBehaviour mb in Live()) if (mb.enabled) Call(mb, "Update");
            foreach (Coroutine co in coroutines.ToArray()) co.Step();
            coroutines.RemoveAll(c => c.done);
            foreach (MonoBehaviour mb in Live()) if (mb.enabled) Call(mb, "LateUpdate");
            foreach (Event e in guiEvents)
            {
                GUI.BeginPass(e);
                foreach (MonoBehaviour mb in Live()) if (mb.enabled) Call(mb, "OnGUI");
            }
        }

        private static List<MonoBehaviour> Live()
        {
            behaviours.RemoveAll(b => b.destroyed);
            return behaviours.FindAll(b => b.gameObject.activeInHierarchy);
        }

        /// <summary>Ends the run: OnApplicationQuit, OnDisable and OnDestroy for each live behaviour.</summary>
        public static void Quit()
        {
            foreach (MonoBehaviour mb in Live()) { Call(mb, "OnApplicationQuit"); Call(mb, "OnDisable"); Call(mb, "OnDestroy"); }
            behaviours.Clear(); started.Clear(); coroutines.Clear();
        }
    }

    public static class Time
    {
        private static readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
        public static float timeScale = 1f;
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static int frameCount { get; private set; }
        /// <summary>
        /// Follows the simulated clock that Advance moves on, not wall-clock time as in Unity, so
        /// WaitForSecondsRealtime counts frames times dt.
        /// </summary>
        public static float realtimeSinceStartup => unscaledTime;
        internal static void Advance(float dt)
        {
            unscaledDeltaTime = dt; unscaledTime += dt;
            deltaTime = dt * timeScale; time += deltaTime;
            frameCount++;
        }
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        public static string streamingAssetsPath = "StreamingAssets";
        public static string persistentDataPath = System.IO.Path.GetTempPath();
        public static string dataPath = ".";
        public static bool isEditor => false;
        public static string version = "1.0";
        public static string unityVersion => "stand-in";
        public static int targetFrameRate = -1;
        public static bool quitRequested;
        /// <summary>
        /// Only sets a flag that the host loop checks, whereas Unity ends the player.
        /// </summary>
        public static void Quit() => quitRequested = true;
        /// <summary>
        /// Logs the address instead of opening it.
        /// </summary>
        public static void OpenURL(string url) => Debug.Log("OpenURL " + url);
        internal static void Raise(string message, string stack, LogType type) => logMessageReceived?.Invoke(message, stack, type);
    }

    public static class Debug
    {
        public static bool isDebugBuild => true;
        public static void Log(object message) => Write(message, LogType.Log);
        public static void LogWarning(object message) => Write(message, LogType.Warning);
        public static void LogError(object message) => Write(message, LogType.Error);
        public static void LogException(Exception e) => Write(e.Message, LogType.Exception, e.StackTrace);
        private static void Write(object message, LogType type, string stack = "")
        {
            string s = message == null ? "Null" : message.ToString();
            if (type != LogType.Log) Console.Error.WriteLine("[" + type + "] " + s);
            Application.Raise(s, stack ?? "", type);
        }
    }

    /// <summary>No asset bundle ships with this project: every asset lookup finds nothing.</summary>
    public static class Resources
    {
        public static T Load<T>(string path) where T : Object => null;
        public static Object Load(string path) => null;
    }

    public static class Random
    {
        private static System.Random rng = new System.Random();
        /// <summary>
        /// The same seed gives a different sequence from Unity's generator, because System.Random
        /// is used.
        /// </summary>
        public static void InitState(int seed) => rng = new System.Random(seed);
        public static float value => (float)rng.NextDouble();
        public static float Range(float min, float max) => min + (float)rng.NextDouble() * (max - min);
        public static int Range(int min, int max) => max <= min ? min : rng.Next(min, max);
        public static Vector2 insideUnitCircle
        {
            get { float a = Range(0f, 2f * Mathf.PI), r = Mathf.Sqrt(value); return new Vector2(Mathf.Cos(a) * r, Mathf.Sin(a) * r); }
        }
    }

    public static class SystemInfo
    {
        public static string operatingSystem => Environment.OSVersion.ToString();
        public static string processorType => Environment.ProcessorCount + " cores";
        public static int systemMemorySize => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes >> 20);
        public static string graphicsDeviceName => "none (stand-in)";
    }

    /// <summary>Unity's JsonUtility reads and writes public (and [SerializeField]) fields; this hands the work to Newtonsoft.Json.</summary>
    public static class JsonUtility
    {
        private sealed class FieldsOnly : DefaultContractResolver
        {
            protected override List<System.Reflection.MemberInfo> GetSerializableMembers(Type t)
            {
                var list = new List<System.Reflection.MemberInfo>();
                foreach (var f in t.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
                    if ((f.IsPublic || f.IsDefined(typeof(SerializeField), true)) && !f.IsNotSerialized && !typeof(Object).IsAssignableFrom(f.FieldType)) list.Add(f);
                return list;
            }
            protected override JsonProperty CreateProperty(System.Reflection.MemberInfo m, MemberSerialization ms)
            {
                JsonProperty p = base.CreateProperty(m, ms);
                p.Readable = p.Writable = true;
                return p;
            }
        }
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
            { ContractResolver = new FieldsOnly(), ObjectCreationHandling = ObjectCreationHandling.Replace };

        public static T FromJson<T>(string json) => JsonConvert.DeserializeObject<T>(json, Settings);
        public static string ToJson(object o, bool pretty = false) => JsonConvert.SerializeObject(o, pretty ? Formatting.Indented : Formatting.None, Settings);
        public static void FromJsonOverwrite(string json, object o) => JsonConvert.PopulateObject(json, o, Settings);
    }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HideInInspector : Attribute { }
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)] public sealed class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class TooltipAttribute : Attribute { public TooltipAttribute(string tooltip) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class RangeAttribute : Attribute { public RangeAttribute(float min, float max) { } }
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)] public sealed class SpaceAttribute : Attribute { public SpaceAttribute(float height = 8f) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class TextAreaAttribute : Attribute { public TextAreaAttribute(int min = 3, int max = 3) { } }
}

// Stand-in for the Unity host (not Unity's code): audio (played clips are recorded, no sound),
// the Animator (a state machine of names and times, no poses), renderers, camera, materials and
// the curve/gradient value types. Only the members the project calls.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        public float length;
        public AudioClip(string name, float length) { this.name = name; this.length = length; }
    }

    public sealed class AudioSource : Behaviour
    {
        /// <summary>Every clip started by any source, in order (name), for the host to show.</summary>
        public static readonly List<string> Played = new List<string>();
        public AudioClip clip;
        public bool loop, playOnAwake = true, mute;
        public float volume = 1f, pitch = 1f, spatialBlend;
        private float endsAt = -1f;
        public bool isPlaying => clip != null && endsAt >= 0f && (loop || Time.unscaledTime < endsAt);
        public void Play()
        {
            if (clip == null) return;
            endsAt = Time.unscaledTime + clip.length / Math.Max(0.1f, Math.Abs(pitch));
            Played.Add(clip.name);
        }
        public void Stop() => endsAt = -1f;
        /// <summary>
        /// Pause is the same as Stop here, so a later Play starts the clip over. Unity keeps the
        /// position so that playback can resume.
        /// </summary>
        public void Pause() => endsAt = -1f;
        public void PlayOneShot(AudioClip c, float volumeScale = 1f) { if (c != null) Played.Add(c.name); }
    }

    public sealed class RuntimeAnimatorController : Object { }
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }

    public struct AnimatorStateInfo
    {
        public int shortNameHash, fullPathHash;
        public float normalizedTime, length;
        public bool IsName(string n) => Animator.StringToHash(n) == shortNameHash;
    }

    /// <summary>
    /// Tracks the current state (by name hash), its normalized time and a cross-fade in progress.
    /// States are those of the controller's clips: a controller is a stand-in holding no clips, so
    /// any state name is taken and every state lasts one second.
    /// </summary>
    public sealed class Animator : Behaviour
    {
        public RuntimeAnimatorController runtimeAnimatorController;
        public Avatar avatar;
        public float speed = 1f;
        public bool applyRootMotion;
        public AnimatorCullingMode cullingMode;
        private AnimatorStateInfo cur, next;
        private float fadeLeft, fadeTotal;
        private int lastFrame = -1;
        private readonly Dictionary<int, float> floats = new Dictionary<int, float>();
        private readonly HashSet<int> triggers = new HashSet<int>();

        public static int StringToHash(string n)
        {
            unchecked { int h = 23; foreach (char ch in n ?? "") h = h * 31 + ch; return h; }
        }
        public bool HasState(int layer, int hash) => runtimeAnimatorController != null;
        public void Play(string state, int layer = -1, float normalizedTime = 0f) => Play(StringToHash(state), layer, normalizedTime);
        public void Play(int hash, int layer = -1, float normalizedTime = 0f)
        {
            Sync();
            cur = new AnimatorStateInfo { shortNameHash = hash, fullPathHash = hash, normalizedTime = normalizedTime, length = 1f };
            fadeLeft = 0f;
        }
        public void CrossFade(string state, float normalizedDuration, int layer = -1, float normalizedTime = 0f) => CrossFadeInFixedTime(StringToHash(state), normalizedDuration, layer, normalizedTime);
        public void CrossFadeInFixedTime(string state, float seconds, int layer = -1, float normalizedTime = 0f) => CrossFadeInFixedTime(StringToHash(state), seconds, layer, normalizedTime);
        public void CrossFadeInFixedTime(int hash, float seconds, int layer = -1, float normalizedTime = 0f)
        {
            Sync();
            next = new AnimatorStateInfo { shortNameHash = hash, fullPathHash = hash, normalizedTime = normalizedTime, length = 1f };
            fadeLeft = fadeTotal = Math.Max(0.0001f, seconds);
        }
        /// <summary>
        /// Triggers and parameters are only stored and nothing reads them. Unlike Unity, no
        /// transition ever follows from them, and states change only through Play or CrossFade.
        /// </summary>
        public void SetTrigger(string n) => triggers.Add(StringToHash(n));
        public void ResetTrigger(string n) => triggers.Remove(StringToHash(n));
        public void SetFloat(string n, float v) => floats[StringToHash(n)] = v;
        public void SetBool(string n, bool v) => floats[StringToHash(n)] = v ? 1f : 0f;
        public void SetInteger(string n, int v) => floats[StringToHash(n)] = v;
        public void Rebind() { cur = default(AnimatorStateInfo); fadeLeft = 0f; }
        public bool IsInTransition(int layer) { Sync(); return fadeLeft > 0f; }
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layer) { Sync(); return cur; }
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layer) { Sync(); return fadeLeft > 0f ? next : default(AnimatorStateInfo); }

        /// <summary>Moves the state on by dt seconds of animation time.</summary>
        public void Update(float dt)
        {
            dt *= speed;
            if (fadeLeft > 0f)
            {
                next.normalizedTime += dt / next.length;
                fadeLeft -= dt;
                if (fadeLeft <= 0f) { cur = next; next = default(AnimatorStateInfo); fadeLeft = 0f; }
            }
            cur.normalizedTime += dt / Math.Max(0.0001f, cur.length);
        }
        private void Sync()
        {
            if (lastFrame < 0) lastFrame = Time.frameCount;
            for (; lastFrame < Time.frameCount; lastFrame++) Update(Time.deltaTime);
        }
    }

    public sealed class Shader : Object
    {
        public static int PropertyToID(string n) => Animator.StringToHash(n);
        /// <summary>
        /// Any name yields a new shader here, whereas Unity's Shader.Find returns null for a shader
        /// it cannot find.
        /// </summary>
        public static Shader Find(string n) => new Shader { name = n };
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<int, Color> colors = new Dictionary<int, Color>();
        public Shader shader;
        public Material(Shader s) { shader = s; }
        public Material(Material m) { shader = m.shader; foreach (var kv in m.colors) colors[kv.Key] = kv.Value; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        /// <summary>
        /// Every property is reported present here, whereas Unity answers according to what the
        /// material's shader declares.
        /// </summary>
        public bool HasProperty(int id) => true;
        public bool HasProperty(string n) => true;
        public void SetColor(string n, Color c) => colors[Shader.PropertyToID(n)] = c;
        public void SetColor(int id, Color c) => colors[id] = c;
        public Color GetColor(string n) => GetColor(Shader.PropertyToID(n));
        public Color GetColor(int id) => colors.TryGetValue(id, out Color c) ? c : Color.white;
    }

    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<int, Color> colors = new Dictionary<int, Color>();
        public void Clear() => colors.Clear();
        public void SetColor(int id, Color c) => colors[id] = c;
        public Color GetColor(int id) => colors.TryGetValue(id, out Color c) ? c : Color.clear;
        public bool isEmpty => colors.Count == 0;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        private Material mat;
        private MaterialPropertyBlock block;
        public Material sharedMaterial { get => mat ?? (mat = new Material((Shader)null)); set => mat = value; }
        /// <summary>
        /// Reading material returns the shared material itself here. Unity makes and returns a
        /// per-renderer copy on first read, but here edits go into the same object that
        /// sharedMaterial returns.
        /// </summary>
        public Material material { get => sharedMaterial; set => mat = value; }
        public Material[] sharedMaterials { get => new[] { sharedMaterial }; set => mat = value.Length > 0 ? value[0] : null; }
        public Material[] materials { get => sharedMaterials; set => sharedMaterials = value; }
        public Bounds bounds => new Bounds(transform.position, transform.lossyScale);
        public void SetPropertyBlock(MaterialPropertyBlock b) => block = b;
        /// <summary>
        /// This leaves b unchanged, whereas Unity copies the renderer's block into it. The block
        /// stored by SetPropertyBlock is never read back.
        /// </summary>
        public void GetPropertyBlock(MaterialPropertyBlock b) { }
        public bool HasPropertyBlock() => block != null;
    }
    public sealed class MeshRenderer : Renderer { }
    public sealed class ParticleSystemRenderer : Renderer { }
    public sealed class Avatar : Object { public bool isHuman; }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    /// <summary>An emitter: only its main module's scaling mode is kept; nothing is emitted.</summary>
    public sealed class ParticleSystem : Component
    {
        public sealed class MainModule { public ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local; }
        public MainModule main { get; } = new MainModule();
    }
    public sealed class SkinnedMeshRenderer : Renderer { }
    public sealed class Light : Behaviour { public Color color = Color.white; public float intensity = 1f; }

    /// <summary>A pinhole camera looking along its forward axis, for WorldToScreenPoint.</summary>
    public sealed class Camera : Behaviour
    {
        public float fieldOfView = 60f, nearClipPlane = 0.3f, farClipPlane = 1000f;
        public Color backgroundColor = Color.black;
        private static Camera mainCam;
        public static Camera main
        {
            get
            {
                // When no camera exists yet, one is created and tagged. Unity's Camera.main
                // returns null when no enabled camera has the MainCamera tag.
                if (mainCam == null)
                {
                    var go = new GameObject("Main Camera") { tag = "MainCamera" };
                    mainCam = go.AddComponent<Camera>();
                }
                return mainCam;
            }
        }
        public int pixelWidth => Screen.width;
        public int pixelHeight => Screen.height;
        /// <summary>Screen pixels from the bottom-left corner, z the distance along the view.</summary>
        public Vector3 WorldToScreenPoint(Vector3 world)
        {
            Vector3 p = Quaternion.Inverse(transform.rotation) * (world - transform.position);
            float f = Screen.height * 0.5f / Mathf.Sin(fieldOfView * 0.5f * Mathf.Deg2Rad) * Mathf.Cos(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float z = Math.Abs(p.z) < 1e-4f ? 1e-4f : p.z;
            return new Vector3(Screen.width * 0.5f + p.x / z * f, Screen.height * 0.5f + p.y / z * f, p.z);
        }
        public Vector3 ScreenToWorldPoint(Vector3 s)
        {
            float f = Screen.height * 0.5f / Mathf.Sin(fieldOfView * 0.5f * Mathf.Deg2Rad) * Mathf.Cos(fieldOfView * 0.5f * Mathf.Deg2Rad);
            var local = new Vector3((s.x - Screen.width * 0.5f) * s.z / f, (s.y - Screen.height * 0.5f) * s.z / f, s.z);
            return transform.position + transform.rotation * local;
        }
    }

    public enum WrapMode { Default = 0, Once = 1, Clamp = 1, Loop = 2, PingPong = 4, ClampForever = 8 }
    public enum GradientMode { Blend, Fixed }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }

    public struct Keyframe
    {
        public float time, value, inTangent, outTangent;
        public int tangentMode;
        public Keyframe(float time, float value) { this.time = time; this.value = value; inTangent = outTangent = 0f; tangentMode = 0; }
        public Keyframe(float time, float value, float inTangent, float outTangent) : this(time, value) { this.inTangent = inTangent; this.outTangent = outTangent; }
    }

    /// <summary>Keys evaluated as a cubic Hermite spline between neighbours, clamped at the ends.</summary>
    public sealed class AnimationCurve
    {
        public Keyframe[] keys;
        public WrapMode preWrapMode, postWrapMode;
        public AnimationCurve(params Keyframe[] keys) { this.keys = (Keyframe[])(keys ?? new Keyframe[0]).Clone(); }
        public int length => keys.Length;
        public static AnimationCurve Linear(float t0, float v0, float t1, float v1)
        {
            float s = t1 == t0 ? 0f : (v1 - v0) / (t1 - t0);
            return new AnimationCurve(new Keyframe(t0, v0, 0f, s), new Keyframe(t1, v1, s, 0f));
        }
        public static AnimationCurve EaseInOut(float t0, float v0, float t1, float v1) => new AnimationCurve(new Keyframe(t0, v0), new Keyframe(t1, v1));
        public float Evaluate(float t)
        {
            // preWrapMode and postWrapMode are ignored, so times outside the keys always clamp to
            // the end values. Unity loops or ping-pongs when those modes ask for it.
            if (keys.Length == 0) return 0f;
            if (t <= keys[0].time) return keys[0].value;
            for (int i = 1; i < keys.Length; i++)
            {
                Keyframe a = keys[i - 1], b = keys[i];
                if (t > b.time) continue;
                float dt = b.time - a.time, u = dt <= 0f ? 1f : (t - a.time) / dt, u2 = u * u, u3 = u2 * u;
                return (2 * u3 - 3 * u2 + 1) * a.value + (u3 - 2 * u2 + u) * dt * a.outTangent + (-2 * u3 + 3 * u2) * b.value + (u3 - u2) * dt * b.inTangent;
            }
            return keys[keys.Length - 1].value;
        }
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color color, float time) { this.color = color; this.time = time; }
    }
    public struct GradientAlphaKey
    {
        public float alpha, time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public sealed class Gradient
    {
        public GradientColorKey[] colorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        public GradientAlphaKey[] alphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
        public GradientMode mode;
        public void SetKeys(GradientColorKey[] c, GradientAlphaKey[] a) { colorKeys = c; alphaKeys = a; }
    }
}

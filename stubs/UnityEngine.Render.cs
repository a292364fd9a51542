// Stand-in for Unity's rendering, audio, particle and UI classes (UnityEngine, UnityEngine.UI,
// UnityEngine.Audio, UnityEngine.Rendering). Nothing is drawn or heard: each holds its state
// (materials their properties by shader, textures their size read from the PNG header, meshes
// their bounds, clips their length) so the plugin's code can set and read it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine.Audio;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture, Int }
    public enum BlendMode { Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine.Audio
{
    public class AudioMixer : Object
    {
        internal readonly List<AudioMixerGroup> groups = new List<AudioMixerGroup>();
        public AudioMixerGroup[] FindMatchingGroups(string subPath) => groups.Where(g => g.name.Contains(subPath)).ToArray();
    }

    public class AudioMixerGroup : Object
    {
        public AudioMixer audioMixer { get; internal set; }
    }
}

namespace UnityEngine.UI
{
    public class RawImage : MonoBehaviour
    {
        internal override bool WantsRectTransform => true;
        public Texture texture { get; set; }
        public bool raycastTarget { get; set; } = true;
        public Color color { get; set; } = Color.white;
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public RectTransform rectTransform => (RectTransform)transform;
    }
}

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, EmissiveIsBlack = 4 }
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5 }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh }
    public enum ParticleSystemRenderSpace { View, World, Local, Facing, Velocity }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        internal readonly List<(string name, ShaderPropertyType type)> properties;
        internal readonly int queue;

        // The game registers each shader it ships with, and the properties it declares.
        internal Shader(string name, int queue, params (string, ShaderPropertyType)[] properties)
        {
            this.name = name;
            this.queue = queue;
            this.properties = properties.ToList();
            shaders[name] = this;
        }

        public static Shader Find(string name) => shaders.TryGetValue(name, out Shader s) && s ? s : null;
        public static int PropertyToID(string name) => ids.TryGetValue(name, out int id) ? id : ids[name] = ids.Count + 1;
        public bool isSupported => true;
        public int GetPropertyCount() => properties.Count;
        public string GetPropertyName(int propertyIndex) => properties[propertyIndex].name;
        public ShaderPropertyType GetPropertyType(int propertyIndex) => properties[propertyIndex].type;
    }

    public class Material : Object
    {
        readonly Dictionary<int, object> values = new Dictionary<int, object>();
        readonly HashSet<string> keywords = new HashSet<string>();
        readonly Dictionary<string, string> tags = new Dictionary<string, string>();
        int queue = -1;

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            values = new Dictionary<int, object>(source.values);
            keywords = new HashSet<string>(source.keywords);
            tags = new Dictionary<string, string>(source.tags);
            queue = source.queue;
            globalIlluminationFlags = source.globalIlluminationFlags;
        }

        public Shader shader { get; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public int renderQueue { get => queue >= 0 ? queue : shader ? shader.queue : 2000; set => queue = value; }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; } = MaterialGlobalIlluminationFlags.EmissiveIsBlack;

        public bool HasProperty(string name) => shader && shader.properties.Any(p => p.name == name);
        public bool HasProperty(int nameID) => shader && shader.properties.Any(p => Shader.PropertyToID(p.name) == nameID);
        public void SetFloat(string name, float value) => values[Shader.PropertyToID(name)] = value;
        public void SetFloat(int nameID, float value) => values[nameID] = value;
        public float GetFloat(string name) => Get(name, 0f);
        public void SetInt(string name, int value) => values[Shader.PropertyToID(name)] = (float)value;
        public void SetColor(string name, Color value) => values[Shader.PropertyToID(name)] = value;
        public Color GetColor(string name) => Get(name, Color.white);
        public void SetTexture(string name, Texture value) => values[Shader.PropertyToID(name)] = value;
        public Texture GetTexture(string name) => Get<Texture>(name, null);
        public void SetTextureScale(string name, Vector2 value) => values[Shader.PropertyToID(name + "_ST.scale")] = value;
        public void SetTextureOffset(string name, Vector2 value) => values[Shader.PropertyToID(name + "_ST.offset")] = value;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public void SetOverrideTag(string tag, string val) => tags[tag] = val;

        T Get<T>(string name, T fallback) => values.TryGetValue(Shader.PropertyToID(name), out object v) && v is T t ? t : fallback;
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; }
    }

    public class Texture2D : Texture
    {
        Color32[] pixels;
        static Texture2D white;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            Resize(width, height);
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (white) return white;
                white = new Texture2D(4, 4) { name = "UnityWhite" };
                white.SetPixels32(Enumerable.Repeat(new Color32(255, 255, 255, 255), 16).ToArray());
                return white;
            }
        }

        void Resize(int w, int h)
        {
            width = w;
            height = h;
            pixels = new Color32[w * h];
        }

        // Reads the image's size from its PNG header; the pixels themselves aren't decoded.
        public bool LoadImage(byte[] data)
        {
            byte[] png = { 137, 80, 78, 71, 13, 10, 26, 10 };
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(png)) return false;
            int Big(int at) => data[at] << 24 | data[at + 1] << 16 | data[at + 2] << 8 | data[at + 3];
            Resize(Big(16), Big(20));
            return true;
        }

        public Color32[] GetPixels32() => (Color32[])pixels.Clone();
        public void SetPixels32(Color32[] colors) => Array.Copy(colors, pixels, Math.Min(colors.Length, pixels.Length));
        public void SetPixels(Color[] colors) => SetPixels32(colors.Select(c => (Color32)c).ToArray());
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
    }

    public class Mesh : Object
    {
        Vector3[] verts = new Vector3[0];
        int[] tris = new int[0];

        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set => verts = (Vector3[])value.Clone(); }
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public int[] triangles { get => (int[])tris.Clone(); set => tris = (int[])value.Clone(); }
        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }

        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = default; return; }
            var b = new Bounds(verts[0], Vector3.zero);
            foreach (Vector3 v in verts) b.Encapsulate(v);
            bounds = b;
        }

        public void RecalculateNormals() => normals = new Vector3[verts.Length];
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        Material[] materials = new Material[0];
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get => materials.Length > 0 ? materials[0] : null; set => materials = new[] { value }; }
        public Material[] sharedMaterials { get => (Material[])materials.Clone(); set => materials = (Material[])value.Clone(); }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        internal virtual Mesh DrawnMesh => null;

        // The world box around the drawn mesh's bounds.
        public Bounds bounds
        {
            get
            {
                Mesh m = DrawnMesh;
                Bounds local = m ? m.bounds : default;
                var b = new Bounds(transform.TransformPoint(local.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(transform.TransformPoint(local.center + Vector3.Scale(local.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                return b;
            }
        }
    }

    public class MeshRenderer : Renderer
    {
        internal override Mesh DrawnMesh => GetComponent<MeshFilter>()?.sharedMesh;
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        internal override Mesh DrawnMesh => sharedMesh;
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public ParticleSystemRenderSpace alignment { get; set; }
        public float maxParticleSize { get; set; } = 0.5f;
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float range { get; set; } = 10f;
        public float intensity { get; set; } = 1f;
        public LightShadows shadows { get; set; }
    }

    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float aspect { get; set; } = 16f / 9f;

        public static Camera main => Object.Live.OfType<Camera>().FirstOrDefault(c => c && c.enabled && c.gameObject.InScene
            && c.gameObject.activeInHierarchy && c.gameObject.tag == "MainCamera");

        // x and y from 0 to 1 across the view, z the distance in front of the camera.
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 p = transform.InverseTransformDirection(position - transform.position);
            float h = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) * p.z, w = h * aspect;
            return p.z <= 0f ? new Vector3(0.5f, 0.5f, p.z) : new Vector3(0.5f + p.x / (2f * w), 0.5f + p.y / (2f * h), p.z);
        }
    }

    public class Canvas : Behaviour
    {
        internal override bool WantsRectTransform => true;
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }

    public class AudioClip : Object
    {
        float[] data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };

        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, this.data, offsetSamples, Math.Min(data.Length, this.data.Length - offsetSamples));
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        AudioClip source;
        public AudioClip clip { get => source; set { source = value; isPlaying = false; } }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float dopplerLevel { get; set; } = 1f;
        public AudioMixerGroup outputAudioMixerGroup { get; set; }
        public bool loop { get; set; }
        public float time { get; set; }
        public bool mute { get; set; }
        public bool isPlaying { get; private set; }

        public void Play() => isPlaying = true;
        public void Stop() { isPlaying = false; time = 0f; }
        public void Pause() => isPlaying = false;
        public void UnPause() => isPlaying = true;
    }

    public static class AudioListener
    {
        public static bool pause { get; set; }
    }

    public static class ScreenCapture
    {
        public static Texture2D CaptureScreenshotAsTexture() => new Texture2D(16, 9) { name = "Screenshot" };
    }

    // Particles are settings only: the modules are views onto the system's own tables, so a module
    // copied to a local and then set still changes the system.
    public class ParticleSystem : Component
    {
        internal Dictionary<string, Dictionary<string, object>> modules = new Dictionary<string, Dictionary<string, object>>();
        internal bool playing = true;

        internal override void Added()
        {
            if (!GetComponent<ParticleSystemRenderer>()) gameObject.AddComponent<ParticleSystemRenderer>();
        }

        Dictionary<string, object> Module([CallerMemberName] string name = null)
            => modules.TryGetValue(name, out var m) ? m : modules[name] = new Dictionary<string, object>();

        public MainModule main => new MainModule { d = Module() };
        public EmissionModule emission => new EmissionModule { d = Module() };
        public ShapeModule shape => new ShapeModule { d = Module() };
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule { d = Module() };
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule { d = Module() };
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule { d = Module() };
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule { d = Module() };
        public bool isPlaying => playing;

        public void Play() => playing = true;
        public void Stop() => playing = false;
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) => playing = false;

        public struct MainModule
        {
            internal Dictionary<string, object> d;
            public bool loop { get => d.Get<bool>(); set => d.Set(value); }
            public bool prewarm { get => d.Get<bool>(); set => d.Set(value); }
            public bool playOnAwake { get => d.Get<bool>(); set => d.Set(value); }
            public bool startSize3D { get => d.Get<bool>(); set => d.Set(value); }
            public float duration { get => d.Get<float>(); set => d.Set(value); }
            public int maxParticles { get => d.Get<int>(); set => d.Set(value); }
            public ParticleSystemSimulationSpace simulationSpace { get => d.Get<ParticleSystemSimulationSpace>(); set => d.Set(value); }
            public MinMaxCurve startLifetime { get => d.Get<MinMaxCurve>(); set => d.Set(value); }
            public MinMaxCurve startSpeed { get => d.Get<MinMaxCurve>(); set => d.Set(value); }
            public MinMaxCurve startSize { get => d.Get<MinMaxCurve>(); set => d.Set(value); }
            public MinMaxCurve startSizeX { get => d.Get<MinMaxCurve>(); set => d.Set(value); }
            public MinMaxCurve startSizeY { get => d.Get<MinMaxCurve>(); set => d.Set(value); }
            public MinMaxCurve startSizeZ { get => d.Get<MinMaxCurve>(); set => d.Set(value); }
            public MinMaxCurve startRotation { get => d.Get<MinMaxCurve>(); set => d.Set(value); }
            public MinMaxCurve gravityModifier { get => d.Get<MinMaxCurve>(); set => d.Set(value); }
            public MinMaxGradient startColor { get => d.Get<MinMaxGradient>(); set => d.Set(value); }
        }

        public struct EmissionModule
        {
            internal Dictionary<string, object> d;
            public bool enabled { get => d.Get<bool>(); set => d.Set(value); }
            public MinMaxCurve rateOverTime { get => d.Get<MinMaxCurve>(); set => d.Set(value); }
            public void SetBursts(Burst[] bursts) => d["bursts"] = bursts.ToArray();
        }

        public struct ShapeModule
        {
            internal Dictionary<string, object> d;
            public bool enabled { get => d.Get<bool>(); set => d.Set(value); }
            public ParticleSystemShapeType shapeType { get => d.Get<ParticleSystemShapeType>(); set => d.Set(value); }
            public float radius { get => d.Get<float>(); set => d.Set(value); }
            public float radiusThickness { get => d.Get<float>(); set => d.Set(value); }
        }

        public struct SizeOverLifetimeModule
        {
            internal Dictionary<string, object> d;
            public bool enabled { get => d.Get<bool>(); set => d.Set(value); }
            public MinMaxCurve size { get => d.Get<MinMaxCurve>(); set => d.Set(value); }
        }

        public struct ColorOverLifetimeModule
        {
            internal Dictionary<string, object> d;
            public bool enabled { get => d.Get<bool>(); set => d.Set(value); }
            public MinMaxGradient color { get => d.Get<MinMaxGradient>(); set => d.Set(value); }
        }

        public struct VelocityOverLifetimeModule
        {
            internal Dictionary<string, object> d;
            public bool enabled { get => d.Get<bool>(); set => d.Set(value); }
            public ParticleSystemSimulationSpace space { get => d.Get<ParticleSystemSimulationSpace>(); set => d.Set(value); }
            public MinMaxCurve orbitalX { get => d.Get<MinMaxCurve>(); set => d.Set(value); }
            public MinMaxCurve orbitalY { get => d.Get<MinMaxCurve>(); set => d.Set(value); }
            public MinMaxCurve orbitalZ { get => d.Get<MinMaxCurve>(); set => d.Set(value); }
            public MinMaxCurve radial { get => d.Get<MinMaxCurve>(); set => d.Set(value); }
        }

        public struct RotationOverLifetimeModule
        {
            internal Dictionary<string, object> d;
            public bool enabled { get => d.Get<bool>(); set => d.Set(value); }
            public MinMaxCurve z { get => d.Get<MinMaxCurve>(); set => d.Set(value); }
        }

        [Serializable]
        public struct MinMaxCurve
        {
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve;
            public MinMaxCurve(float constant) : this(constant, constant) { }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; curveMultiplier = 1f; curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { constantMin = constantMax = 0f; curveMultiplier = multiplier; this.curve = curve; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        [Serializable]
        public struct MinMaxGradient
        {
            public Color colorMin, colorMax;
            public Gradient gradient;
            public MinMaxGradient(Color color) : this(color, color) { }
            public MinMaxGradient(Color min, Color max) { colorMin = min; colorMax = max; gradient = null; }
            public MinMaxGradient(Gradient gradient) { colorMin = colorMax = Color.white; this.gradient = gradient; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        [Serializable]
        public struct Burst
        {
            public float time;
            public short count;
            public Burst(float _time, short _count) { time = _time; count = _count; }
        }
    }

    static class ModuleTable
    {
        internal static T Get<T>(this Dictionary<string, object> d, [CallerMemberName] string key = null) => d.TryGetValue(key, out object v) ? (T)v : default;
        internal static void Set(this Dictionary<string, object> d, object value, [CallerMemberName] string key = null) => d[key] = value;
    }
}

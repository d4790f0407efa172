// Stand-in for Unity's rendering, camera, light, audio, animation and resource types (UnityEngine.CoreModule,
// AudioModule, AnimationModule): plain data the mod reads and writes, a perspective Camera projection, an Animator
// that keeps the parameters its controller declares, and a Resources registry the game's stand-in fills.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine
{
    public class Shader : Object
    {
        private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        /// <summary>
        /// In this stub Find always returns a new Shader with the given name, even for a name no
        /// shader has, unlike Unity, which returns null for an unknown shader.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1;
            return id;
        }
    }

    public class Material : Object
    {
        public Shader shader;
        /// <summary>The colour properties this material's shader has, by property id, with their values.</summary>
        public readonly Dictionary<int, Color> colors = new Dictionary<int, Color>();
        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : "Material"; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name + " (Instance)";
            foreach (var pair in source.colors) colors[pair.Key] = pair.Value;
        }
        public Color color
        {
            get => GetColor(Shader.PropertyToID("_Color"));
            set => SetColor(Shader.PropertyToID("_Color"), value);
        }
        /// <summary>
        /// Here a property exists only once a colour has been set for it, unlike Unity, where
        /// HasProperty reports whether the shader declares the property at all.
        /// </summary>
        public bool HasProperty(int id) => colors.ContainsKey(id);
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        public void SetColor(int id, Color value) => colors[id] = value;
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public Color GetColor(int id) => colors.TryGetValue(id, out Color c) ? c : default;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
        public bool receiveShadows = true;
        [SerializeField] private Material shared;
        [NonSerialized] private bool ownMaterial;

        public Material sharedMaterial { get => shared; set { shared = value; ownMaterial = false; } }
        /// <summary>The first read gives the renderer its own copy, as Unity does.</summary>
        public Material material
        {
            get
            {
                if (!ownMaterial && shared != null)
                {
                    shared = new Material(shared);
                    ownMaterial = true;
                }
                return shared;
            }
            set { shared = value; ownMaterial = true; }
        }
        /// <summary>
        /// Here bounds are centred on the transform and sized by its lossy scale, unlike Unity,
        /// which derives them from the rendered geometry.
        /// </summary>
        public Bounds bounds => new Bounds(transform.position, transform.lossyScale);
    }

    public class MeshRenderer : Renderer { }
    public class ParticleSystemRenderer : Renderer { }

    public class LineRenderer : Renderer
    {
        private Vector3[] points = new Vector3[2];
        public bool useWorldSpace = true;
        public float widthMultiplier = 1f;
        public int numCapVertices;
        public Color startColor = Color.white;
        public Color endColor = Color.white;
        public int positionCount
        {
            get => points.Length;
            set => Array.Resize(ref points, Math.Max(0, value));
        }
        public void SetPosition(int index, Vector3 position) => points[index] = position;
    }

    public enum LightType { Spot, Directional, Point, Area }
    public enum LightShadows { None, Hard, Soft }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public float range = 10f;
        public Color color = Color.white;
        public float intensity = 1f;
        public LightShadows shadows = LightShadows.None;
    }

    public class Camera : Behaviour
    {
        public float fieldOfView = 60f;
        public float nearClipPlane = 0.3f;
        public float farClipPlane = 1000f;
        public float aspect = 16f / 9f;

        /// <summary>The first enabled camera tagged MainCamera.</summary>
        public static Camera main
        {
            get
            {
                foreach (Camera c in FindObjectsOfType<Camera>())
                    if (c.enabled && c.CompareTag("MainCamera")) return c;
                return null;
            }
        }

        /// <summary>x and y from 0 to 1 across the view, z the distance in front of the camera.</summary>
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 local = transform.InverseTransformDirection(position - transform.position);
            float halfHeight = (float)Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            if (Math.Abs(local.z) < 1e-6f) local.z = 1e-6f;
            float vx = local.x / (local.z * halfHeight * aspect);
            float vy = local.y / (local.z * halfHeight);
            return new Vector3(0.5f + vx * 0.5f, 0.5f + vy * 0.5f, local.z);
        }
    }

    public static class RenderSettings
    {
        public static bool fog;
        public static float fogStartDistance;
    }

    public class AudioClip : Object { }

    public class AudioSource : Behaviour
    {
        public float volume = 1f;
        public float pitch = 1f;
        public AudioClip clip;
        /// <summary>Set by whatever plays through this source (the TTS stand-in while it talks).</summary>
        public bool isPlaying;
    }

    public class AudioListener : Behaviour { }

    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public class AnimatorControllerParameter
    {
        public string name;
        public AnimatorControllerParameterType type;
    }

    /// <summary>
    /// Keyframe is a class here, so copies share one instance, unlike Unity, where it is a struct
    /// and keeps no tangents only in this stub.
    /// </summary>
    [Serializable]
    public class Keyframe
    {
        public float time, value;
        public Keyframe() { }
        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }

    [Serializable]
    public class AnimationCurve
    {
        public Keyframe[] keys;
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys ?? new Keyframe[0]; }
        public static AnimationCurve Linear(float t0, float v0, float t1, float v1) =>
            new AnimationCurve(new Keyframe(t0, v0), new Keyframe(t1, v1));
        /// <summary>Linear between the keys, held flat beyond them.</summary>
        public float Evaluate(float time)
        {
            // Unity interpolates between keys along their tangents, so its curves can differ from
            // these straight segments.
            if (keys.Length == 0) return 0f;
            if (time <= keys[0].time) return keys[0].value;
            for (int i = 1; i < keys.Length; i++)
                if (time <= keys[i].time)
                    return Mathf.Lerp(keys[i - 1].value, keys[i].value,
                        Mathf.InverseLerp(keys[i - 1].time, keys[i].time, time));
            return keys[keys.Length - 1].value;
        }
    }

    public static class Resources
    {
        private static readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();

        /// <summary>
        /// Host entry: makes an object loadable by path. A GameObject becomes an asset: asleep, not found by
        /// FindObjectsOfType, only copied by Instantiate.
        /// </summary>
        public static void Register(string path, Object asset)
        {
            if (asset is GameObject go) go.asset = true;
            assets[path] = asset;
        }

        public static T Load<T>(string path) where T : Object =>
            assets.TryGetValue(path, out Object o) ? o as T : null;
    }
}

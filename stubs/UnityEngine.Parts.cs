// Stand-in for Unity's components and assets: meshes, materials and shaders (a property bag),
// textures (PNG decoded for real by StbImageSharp), sprites, audio clips and sources (playing
// prints one line), colliders and Physics.Raycast (rays against box colliders), camera, character
// controller, animator, particles, and IMGUI (labels drawn in the last frame are kept). Not Unity.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using StbImageSharp;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        private Vector3[] _vertices = new Vector3[0];
        private int[] _triangles = new int[0];

        public Vector3[] vertices
        {
            // Returns the stored array itself, so edits to it change this mesh. Unity's getter
            // returns a fresh copy on each call.
            get => _vertices;
            set => _vertices = value;
        }

        public Vector3[] normals { get; set; }
        public Vector2[] uv { get; set; }
        public int vertexCount => _vertices.Length;

        public int[] triangles
        {
            get => _triangles;
            // Unity refuses indices past the vertices set so far.
            set
            {
                if (value.Length % 3 != 0 || value.Any(i => i < 0 || i >= _vertices.Length))
                    throw new ArgumentException("Mesh.triangles: indices out of bounds or not a multiple of 3");
                _triangles = value;
            }
        }

        /// <summary>
        /// Both recalculate methods do nothing in this stub. In Unity, RecalculateBounds refits the
        /// bounds to the vertices and RecalculateTangents fills the tangents.
        /// </summary>
        public void RecalculateBounds() { }
        public void RecalculateTangents() { }
    }

    public class Renderer : Component
    {
        public Material sharedMaterial { get; set; }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> Loaded = new Dictionary<string, Shader>();

        /// <summary>
        /// Any name yields a shader, made and cached on first request. Unity returns null for a
        /// shader it cannot find.
        /// </summary>
        public static Shader Find(string name)
        {
            if (!Loaded.TryGetValue(name, out Shader s)) Loaded[name] = s = new Shader { name = name };
            return s;
        }
    }

    public sealed class Material : Object
    {
        // A property exists once it has been given a value.
        private readonly Dictionary<string, object> _properties = new Dictionary<string, object>();
        private readonly HashSet<string> _keywords = new HashSet<string>();

        public Shader shader { get; set; }

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            _properties = new Dictionary<string, object>(source._properties);
            _keywords = new HashSet<string>(source._keywords);
        }

        /// <summary>
        /// True only for names set through the setters here. Unity answers from the properties the
        /// material's shader declares.
        /// </summary>
        public bool HasProperty(string name) => _properties.ContainsKey(name);
        public float GetFloat(string name) => _properties.TryGetValue(name, out object v) && v is float f ? f : 0f;
        public Texture GetTexture(string name) => _properties.TryGetValue(name, out object v) ? v as Texture : null;
        public void SetFloat(string name, float value) => _properties[name] = value;
        public void SetColor(string name, Color value) => _properties[name] = value;
        public void SetTexture(string name, Texture value) => _properties[name] = value;
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => _keywords.Contains(keyword);
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
        public int anisoLevel { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        /// <summary>
        /// Format and mip chain are ignored, and no pixel storage is made.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }

        /// <summary>Decodes PNG (or JPG) data and takes its size; false when it can't.</summary>
        public bool LoadImage(byte[] data, bool markNonReadable)
        {
            try
            {
                // Only the size is kept and the decoded pixels are dropped. Unity replaces the
                // texture's contents with them.
                ImageResult image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
                width = image.Width;
                height = image.Height;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        /// <summary>
        /// Rect, pivot and pixelsPerUnit are ignored here. Unity uses them to cut the sprite from
        /// the texture and place it.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
            => new Sprite { texture = texture };
    }

    public sealed class AudioClip : Object
    {
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? samples / (float)frequency : 0f;
        internal float[] data;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };

        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, this.data, offsetSamples * channels, Math.Min(data.Length, this.data.Length - offsetSamples * channels));
            return true;
        }
    }

    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float dopplerLevel { get; set; } = 1f;
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }

        public void Play() => Print(clip, volume);

        public void PlayOneShot(AudioClip clip, float volumeScale = 1f) => Print(clip, volume * volumeScale);

        private void Print(AudioClip c, float v)
        {
            if (c == null) return;
            Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "[Audio] {0} plays {1} at volume {2:0.##}", gameObject.name, c.name, v));
        }
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
    }

    public static class Physics
    {
        /// <summary>
        /// Casts against the box colliders of active objects whose layer is in the mask. Boxes
        /// are taken unrotated, at their world position and scale.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance,
                                   int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            Vector3 dir = direction.normalized;
            float best = maxDistance;
            bool found = false;
            foreach (BoxCollider box in Object.FindObjectsOfType<BoxCollider>())
            {
                if (!box.enabled || (layerMask & (1 << box.gameObject.layer)) == 0) continue;
                if (box.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore) continue;
                Vector3 c = box.transform.TransformPoint(box.center);
                Vector3 half = Vector3.Scale(box.size, box.transform.lossyScale) * 0.5f;
                if (Slab(origin, dir, c - half, c + half, out float d) && d <= best)
                {
                    best = d;
                    found = true;
                    hitInfo = new RaycastHit { point = origin + dir * d, distance = d, collider = box };
                }
            }
            return found;
        }

        private static bool Slab(Vector3 o, Vector3 d, Vector3 min, Vector3 max, out float near)
        {
            // The near distance starts at 0, so a ray starting inside a box hits it at distance 0.
            // Unity's raycasts miss colliders that contain the origin.
            float tMin = 0f, tMax = float.MaxValue;
            float[] os = { o.x, o.y, o.z }, ds = { d.x, d.y, d.z }, mins = { min.x, min.y, min.z }, maxs = { max.x, max.y, max.z };
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(ds[i]) < 1e-8f)
                {
                    if (os[i] < mins[i] || os[i] > maxs[i]) { near = 0f; return false; }
                    continue;
                }
                float t1 = (mins[i] - os[i]) / ds[i], t2 = (maxs[i] - os[i]) / ds[i];
                tMin = Math.Max(tMin, Math.Min(t1, t2));
                tMax = Math.Min(tMax, Math.Max(t1, t2));
            }
            near = tMin;
            return tMin <= tMax;
        }
    }

    public sealed class Camera : Behaviour
    {
        public float nearClipPlane { get; set; } = 0.3f;
    }

    public sealed class CharacterController : Collider
    {
        public float stepOffset { get; set; } = 0.3f;
        public float height { get; set; } = 2f;
        public bool isGrounded { get; internal set; } = true;
    }

    public sealed class Animator : Behaviour
    {
        private readonly Dictionary<string, bool> _bools = new Dictionary<string, bool>();
        public void SetBool(string name, bool value) => _bools[name] = value;
    }

    public sealed class ParticleSystem : Component
    {
        public void Play() => Console.WriteLine("[Particles] " + gameObject.name + " plays");
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public sealed class GUIStyleState
    {
        public Color textColor;
    }

    public sealed class GUIStyle
    {
        public TextAnchor alignment;
        public FontStyle fontStyle;
        public bool wordWrap;
        public int fontSize;
        public GUIStyleState normal = new GUIStyleState();

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            alignment = other.alignment;
            fontStyle = other.fontStyle;
            wordWrap = other.wordWrap;
            fontSize = other.fontSize;
            normal = new GUIStyleState { textColor = other.normal.textColor };
        }
    }

    public sealed class GUISkin
    {
        public GUIStyle label = new GUIStyle();
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class GUI
    {
        public static GUISkin skin { get; } = new GUISkin();

        /// <summary>The labels drawn in the last frame's OnGUI, for the example to show.</summary>
        public static readonly List<(string text, Color color)> Drawn = new List<(string, Color)>();

        public static void Label(Rect position, string text, GUIStyle style) => Drawn.Add((text, style.normal.textColor));
    }
}

namespace UnityEngine.Audio
{
    public sealed class AudioMixerGroup : Object { }
}

namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position;
        public bool hit;
    }
}

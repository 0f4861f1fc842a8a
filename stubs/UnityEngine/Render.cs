// Stand-in for the game engine's renderer and sound device. Nothing is drawn or heard: meshes,
// materials, lights, particles, textures and sounds hold what they are given, and sources
// remember what they played.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Audio;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Mesh : Object
    {
        readonly List<int[]> m_triangles = new List<int[]>();

        /// <summary>
        /// The array itself is kept and returned, unlike Unity, which copies vertices in and out,
        /// so edits to it show here at once.
        /// </summary>
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Bounds bounds { get; private set; }

        public int subMeshCount
        {
            get => m_triangles.Count;
            set { while (m_triangles.Count < value) m_triangles.Add(new int[0]); m_triangles.RemoveRange(value, m_triangles.Count - value); }
        }

        /// <summary>
        /// Bounds are not recalculated here, unlike Unity's SetTriangles by default, and
        /// GetTriangles returns the caller's array itself rather than a copy.
        /// </summary>
        public void SetTriangles(int[] triangles, int submesh) => m_triangles[submesh] = triangles;
        public int[] GetTriangles(int submesh) => m_triangles[submesh];

        public Vector3[] normals { get; private set; } = new Vector3[0];

        // Each vertex takes the normals of the triangles around it.
        public void RecalculateNormals()
        {
            var sum = new Vector3[vertices.Length];
            foreach (int[] t in m_triangles)
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    Vector3 n = Vector3.Cross(vertices[t[i + 1]] - vertices[t[i]], vertices[t[i + 2]] - vertices[t[i]]);
                    sum[t[i]] += n;
                    sum[t[i + 1]] += n;
                    sum[t[i + 2]] += n;
                }
            normals = sum.Select(n => n.normalized).ToArray();
        }

        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            var min = new Vector3(vertices.Min(v => v.x), vertices.Min(v => v.y), vertices.Min(v => v.z));
            var max = new Vector3(vertices.Max(v => v.x), vertices.Max(v => v.y), vertices.Max(v => v.z));
            bounds = new Bounds((min + max) / 2f, max - min);
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material[] sharedMaterials { get; set; } = new Material[0];
        /// <summary>
        /// The getter gives the shared first material, unlike Unity, which gives this renderer its
        /// own copy, so a change here reaches every renderer sharing it.
        /// </summary>
        public Material material { get => sharedMaterials.FirstOrDefault(); set => sharedMaterials = new[] { value }; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
    }

    public class MeshRenderer : Renderer { }

    public class LineRenderer : Renderer
    {
        Vector3[] m_positions = new Vector3[2];

        public bool useWorldSpace { get; set; } = true;
        public float startWidth { get; set; }
        public float endWidth { get; set; }
        public Color startColor { get; set; }
        public Color endColor { get; set; }
        public int numCapVertices { get; set; }
        public int positionCount { get => m_positions.Length; set => Array.Resize(ref m_positions, value); }

        public void SetPosition(int index, Vector3 position) => m_positions[index] = position;
        public Vector3 GetPosition(int index) => m_positions[index];
    }

    public class LODGroup : Component { }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();

        // Every shader is built in here.
        public static Shader Find(string name)
        {
            // An unknown name makes a new shader, unlike Unity, which returns null.
            if (!s_shaders.TryGetValue(name, out Shader shader)) s_shaders[name] = shader = new Shader { name = name };
            return shader;
        }
    }

    public class Material : Object
    {
        readonly Dictionary<string, float> m_floats = new Dictionary<string, float>();

        public Material(Shader shader) { this.shader = shader; }

        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            color = source.color;
            m_floats = new Dictionary<string, float>(source.m_floats);
        }

        public Shader shader { get; }
        public Color color { get; set; } = Color.white;

        /// <summary>
        /// Only _Color and floats already set count here, unlike Unity, which checks the shader's
        /// properties.
        /// </summary>
        public bool HasProperty(string name) => name == "_Color" || m_floats.ContainsKey(name);
        public void SetFloat(string name, float value) => m_floats[name] = value;
        public float GetFloat(string name) => m_floats.TryGetValue(name, out float value) ? value : 0f;
    }

    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }

    public class Light : Behaviour
    {
        public LightType type { get; set; }
        public Color color { get; set; } = Color.white;
        public float range { get; set; } = 10f;
        public float intensity { get; set; } = 1f;
        public LightShadows shadows { get; set; }
    }

    public class ParticleSystem : Component
    {
        internal Color m_startColor = Color.white;
        internal bool m_loop = true, m_playOnAwake = true;
        internal float m_rate = 10f;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);

        // The modules write through to their system, as in the engine.
        public struct MainModule
        {
            readonly ParticleSystem m_system;
            internal MainModule(ParticleSystem system) { m_system = system; }
            public MinMaxGradient startColor { get => m_system.m_startColor; set => m_system.m_startColor = value.color; }
            public bool loop { get => m_system.m_loop; set => m_system.m_loop = value; }
            public bool playOnAwake { get => m_system.m_playOnAwake; set => m_system.m_playOnAwake = value; }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem m_system;
            internal EmissionModule(ParticleSystem system) { m_system = system; }
            public MinMaxCurve rateOverTime { get => m_system.m_rate; set => m_system.m_rate = value.constant; }
        }

        public struct MinMaxCurve
        {
            public float constant;
            public static implicit operator MinMaxCurve(float value) => new MinMaxCurve { constant = value };
        }

        public struct MinMaxGradient
        {
            public Color color;
            public static implicit operator MinMaxGradient(Color value) => new MinMaxGradient { color = value };
        }
    }

    public class Texture2D : Object
    {
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
        public int width { get; internal set; }
        public int height { get; internal set; }
    }

    public static class ImageConversion
    {
        // Reads the size from a PNG's header; the pixels are not decoded, nothing draws them.
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            // JPG data returns false here, unlike Unity, which also loads JPG.
            byte[] signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
            if (data.Length < 24 || !data.Take(8).SequenceEqual(signature)) return false;
            int Read(int at) => data[at] << 24 | data[at + 1] << 16 | data[at + 2] << 8 | data[at + 3];
            tex.width = Read(16);
            tex.height = Read(20);
            return true;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        /// <summary>
        /// The pivot is ignored here; Unity keeps it on the sprite.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect };
    }

    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public class AudioSource : Behaviour
    {
        /// <summary>What this source played, in order, as the stand-in's record of the sound.</summary>
        public readonly List<AudioClip> Played = new List<AudioClip>();

        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        /// <summary>
        /// Nothing plays on awake here even when this is true, unlike Unity, which plays the clip.
        /// </summary>
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public AudioMixerGroup outputAudioMixerGroup { get; set; }

        public void Play() => Played.Add(clip);
        public void PlayOneShot(AudioClip clip) => Played.Add(clip);
    }

    public class AudioClip : Object
    {
        float[] m_data;

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, m_data = new float[lengthSamples * channels] };

        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, m_data, offsetSamples * channels, Math.Min(data.Length, m_data.Length - offsetSamples * channels));
            return true;
        }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

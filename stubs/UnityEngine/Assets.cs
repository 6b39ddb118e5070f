// Stand-in for the Unity engine: meshes, materials, textures, cameras, lights and audio, written from
// what the game calls. Data the game builds is kept; there is no renderer or audio device, so drawing
// and playing do nothing.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    /// <summary>Whether a renderer casts shadows.</summary>
    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine
{
    /// <summary>Vertex data; kept as given.</summary>
    public sealed class Mesh : Object
    {
        public Vector3[] vertices;
        public int[] triangles;

        // Normals and bounds only feed the renderer.
        public void RecalculateNormals() { }
        public void RecalculateBounds() { }
    }

    /// <summary>Holds the mesh of an object.</summary>
    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    /// <summary>Draws an object's mesh with a material; here it only keeps its settings.</summary>
    public sealed class MeshRenderer : Component
    {
        public Material sharedMaterial { get; set; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public bool enabled { get; set; } = true;
    }

    /// <summary>A shader, known by name only.</summary>
    public sealed class Shader : Object
    {
        public static Shader Find(string name) => new Shader { name = name };
    }

    /// <summary>A shader with its property values.</summary>
    public sealed class Material : Object
    {
        readonly Dictionary<string, object> _props = new Dictionary<string, object>();

        // The shader only matters to a renderer.
        public Material(Shader shader) { }

        public int renderQueue { get; set; } = 2000;

        public Color color { set => SetColor("_Color", value); }

        public void SetColor(string name, Color value) => _props[name] = value;
        public void SetFloat(string name, float value) => _props[name] = value;

        // Keywords only select shader variants.
        public void EnableKeyword(string keyword) { }
    }

    /// <summary>How a camera clears the screen before drawing.</summary>
    public enum CameraClearFlags { Skybox, SolidColor }

    /// <summary>A perspective camera; it draws nothing but turns screen points into rays.</summary>
    public sealed class Camera : Behaviour
    {
        static Camera _main;

        public float fieldOfView { get; set; } = 60f;
        public Color backgroundColor { get; set; }
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;

        // The first live, active and enabled camera; looked up again once the cached one is gone or off.
        public static Camera main
        {
            get
            {
                if (_main == null || !_main.Live) _main = Host.All<Camera>().Find(c => c.Live);
                return _main;
            }
        }

        internal static void Forget() => _main = null;
        bool Live => enabled && gameObject.activeInHierarchy;

        // Screen pixels (origin bottom-left) to a ray from the near plane through that point.
        public Ray ScreenPointToRay(Vector3 p)
        {
            float ty = (float)Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float tx = ty * Screen.width / Screen.height;
            var local = new Vector3((p.x / Screen.width * 2f - 1f) * tx, (p.y / Screen.height * 2f - 1f) * ty, 1f);
            Quaternion rot = transform.rotation;
            return new Ray(transform.position, rot * local);
        }
    }

    /// <summary>The kinds of light.</summary>
    public enum LightType { Directional, Point }

    /// <summary>A light source; kept for its settings only.</summary>
    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
    }

    /// <summary>How texture coordinates outside 0..1 are read.</summary>
    public enum TextureWrapMode { Repeat, Clamp }

    /// <summary>How texels are sampled.</summary>
    public enum FilterMode { Point, Bilinear }

    /// <summary>Pixel layouts of a texture.</summary>
    public enum TextureFormat { RGBA32 }

    /// <summary>Base of textures.</summary>
    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    /// <summary>A 2D texture whose pixels are kept in memory.</summary>
    public sealed class Texture2D : Texture
    {
        readonly Color[] _pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color[width * height];
        }

        public void SetPixel(int x, int y, Color color) => _pixels[y * width + x] = color;

        public void SetPixels32(Color32[] colors)
        {
            for (int i = 0; i < colors.Length; i++)
                _pixels[i] = new Color(colors[i].r / 255f, colors[i].g / 255f, colors[i].b / 255f, colors[i].a / 255f);
        }

        // Apply uploads to the GPU; there is none.
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    /// <summary>Sound samples, interleaved by channel, kept in memory.</summary>
    public sealed class AudioClip : Object
    {
        float[] _data;

        int _channels;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) => new AudioClip
        {
            name = name,
            _channels = channels,
            _data = new float[lengthSamples * channels],
        };

        public bool SetData(float[] data, int offsetSamples)
        {
            int at = offsetSamples * _channels;
            Array.Copy(data, 0, _data, at, Math.Min(data.Length, _data.Length - at));
            return true;
        }
    }

    /// <summary>Plays clips; silent here, as there is no audio device.</summary>
    public sealed class AudioSource : Behaviour
    {
        public bool playOnAwake { get; set; } = true;
        public void PlayOneShot(AudioClip clip, float volumeScale) { }
    }
}

// Stand-in for the Unity engine: rendering data without a renderer. Shader property ids, materials that
// keep their property values, renderers with their own material copies, sprites, meshes, lights, particle
// systems and an orthographic camera.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Shader
    {
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();

        /// <summary>
        /// Ids count up from 1 by first request, so one name always keeps one id, though the
        /// numbers differ from Unity's.
        /// </summary>
        public static int PropertyToID(string name)
        {
            lock (Ids)
            {
                if (!Ids.TryGetValue(name, out int id))
                {
                    id = Ids.Count + 1;
                    Ids.Add(name, id);
                }

                return id;
            }
        }
    }

    public class Material : Object
    {
        [NonSerialized] private readonly Dictionary<int, object> _values = new Dictionary<int, object>();

        public Material(string name)
        {
            this.name = name;
        }

        public Material(Material source)
        {
            name = source.name;
            mainTexture = source.mainTexture;
            _values = new Dictionary<int, object>(source._values);
        }

        public Texture mainTexture { get; set; }

        public void SetVector(int nameID, Vector4 value) => _values[nameID] = value;
        public Vector4 GetVector(int nameID) => _values.TryGetValue(nameID, out var value) ? (Vector4)value : default;
        public void SetColor(int nameID, Color value) => _values[nameID] = value;
        public Color GetColor(int nameID) => _values.TryGetValue(nameID, out var value) ? (Color)value : default;
        public void SetFloat(int nameID, float value) => _values[nameID] = value;
        public float GetFloat(int nameID) => _values.TryGetValue(nameID, out var value) ? (float)value : 0f;
    }

    public enum FilterMode
    {
        Point,
        Bilinear
    }

    public enum TextureWrapMode
    {
        Repeat,
        Clamp
    }

    public enum TextureFormat
    {
        RGBA32 = 4,
        RGBAHalf = 17,
        RGBAFloat = 20
    }

    public class Texture : Object
    {
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public sealed class Texture2D : Texture
    {
        private readonly Color[] _pixels;
        private readonly TextureFormat _format;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            _format = textureFormat;
            _pixels = new Color[width * height];
        }

        private int Wrap(int coordinate, int size)
        {
            if (wrapMode == TextureWrapMode.Clamp)
            {
                return Math.Clamp(coordinate, 0, size - 1);
            }

            return ((coordinate % size) + size) % size;
        }

        public void SetPixel(int x, int y, Color color) => _pixels[Wrap(y, height) * width + Wrap(x, width)] = color;
        public Color GetPixel(int x, int y) => _pixels[Wrap(y, height) * width + Wrap(x, width)];
        /// <summary>
        /// Empty here: pixels that are set are read straight back, where Unity uploads them to the
        /// GPU.
        /// </summary>
        public void Apply() { }

        /// <summary>
        /// RGBA32 falls into the two-byte half branch here, whereas Unity stores it as one byte per
        /// channel.
        /// </summary>
        private int ChannelBytes => _format == TextureFormat.RGBAFloat ? 4 : 2;

        /// <summary>Row by row, four channels a pixel: 32-bit floats for RGBAFloat, halves for RGBAHalf.</summary>
        public void LoadRawTextureData(byte[] data)
        {
            for (int i = 0; i < _pixels.Length; i++)
            {
                var channels = new float[4];
                for (int c = 0; c < 4; c++)
                {
                    int offset = (i * 4 + c) * ChannelBytes;
                    channels[c] = ChannelBytes == 4 ? BitConverter.ToSingle(data, offset) : (float)BitConverter.ToHalf(data, offset);
                }

                _pixels[i] = new Color(channels[0], channels[1], channels[2], channels[3]);
            }
        }

        public byte[] GetRawTextureData()
        {
            var data = new List<byte>();
            foreach (var pixel in _pixels)
            {
                foreach (float channel in new[] { pixel.r, pixel.g, pixel.b, pixel.a })
                {
                    data.AddRange(ChannelBytes == 4 ? BitConverter.GetBytes(channel) : BitConverter.GetBytes((Half)channel));
                }
            }

            return data.ToArray();
        }
    }

    public sealed class Sprite : Object
    {
        /// <summary>
        /// Only the texture's name is kept; rect and pivot are ignored, where Unity stores them on
        /// the sprite.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { name = texture.name };
    }

    public class Renderer : Component
    {
        public Material sharedMaterial { get; set; }
        [NonSerialized] private Material _material;

        /// <summary>This renderer's own copy of its shared material, made on first use.</summary>
        public Material material => _material ??= new Material(sharedMaterial);
        /// <summary>
        /// The copy keeps the shared material's name, where Unity adds an instance suffix to it.
        /// </summary>
        public Material[] materials => new[] { material };
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public bool flipX { get; set; }
    }

    public sealed class ParticleSystemRenderer : Renderer { }

    public sealed class ParticleSystem : Component
    {
        public bool isPlaying { get; private set; }

        /// <summary>
        /// Nothing here ever clears isPlaying, while Unity's turns false once the system stops.
        /// </summary>
        public void Play() => isPlaying = true;
    }

    public sealed class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public int[] triangles { get; set; } = new int[0];
        public Vector3[] normals { get; set; } = new Vector3[0];
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        [NonSerialized] private Mesh _mesh;

        /// <summary>This filter's own copy of its shared mesh, made on first use.</summary>
        public Mesh mesh => _mesh ??= new Mesh { name = sharedMesh.name, vertices = sharedMesh.vertices.ToArray(), triangles = sharedMesh.triangles.ToArray(), normals = sharedMesh.normals.ToArray() };
    }

    public sealed class Font : Object
    {
        public Material material { get; set; }
    }

    public sealed class Light : Behaviour
    {
        public Color color { get; set; } = Color.white;
    }

    [Flags]
    public enum DepthTextureMode
    {
        None = 0,
        Depth = 1,
        DepthNormals = 2
    }

    public sealed class Camera : Behaviour
    {
        public static Camera main => Object.FindObjectsOfType<Camera>().FirstOrDefault(camera => camera.enabled && camera.CompareTag("MainCamera"));

        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public DepthTextureMode depthTextureMode { get; set; }

        /// <summary>Set by the host: the screen's size in pixels.</summary>
        public int pixelHeight { get; set; } = 1080;
        public int pixelWidth { get; set; } = 1920;

        /// <summary>For an orthographic camera: 0..1 across the view, z the distance in front of it.</summary>
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            // The orthographic flag is not read, so a perspective camera maps as orthographic too,
            // unlike Unity.
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float halfHeight = orthographicSize;
            float halfWidth = orthographicSize * pixelWidth / pixelHeight;
            return new Vector3(local.x / halfWidth * 0.5f + 0.5f, local.y / halfHeight * 0.5f + 0.5f, local.z);
        }
    }
}

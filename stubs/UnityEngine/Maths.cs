// Stand-in for the Unity engine: Color, Mathf, Random, Ray, Rect and LayerMask.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Colors compare exactly, channel by channel, whereas Unity's == counts colors within a small
    /// epsilon of each other as equal.
    /// </summary>
    [Serializable]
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

        public Color(float r, float g, float b) : this(r, g, b, 1f) { }

        public static Color white => new Color(1f, 1f, 1f, 1f);

        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }

        public static bool operator ==(Color a, Color b) => a.r == b.r && a.g == b.g && a.b == b.b && a.a == b.a;
        public static bool operator !=(Color a, Color b) => !(a == b);
        public override bool Equals(object other) => other is Color c && this == c;
        public override int GetHashCode() => HashCode.Combine(r, g, b, a);
        public override string ToString() => $"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})";
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public const float Deg2Rad = PI / 180f;

        public static float Abs(float f) => Math.Abs(f);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Pow(float f, float p) => (float)Math.Pow(f, p);
        public static float Floor(float f) => (float)Math.Floor(f);
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static float Sign(float f) => f >= 0f ? 1f : -1f;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);

        private static readonly int[] Permutation = CreatePermutation();

        private static int[] CreatePermutation()
        {
            var random = new System.Random(1031);
            var table = new int[512];
            var values = new int[256];
            for (int i = 0; i < 256; i++)
            {
                values[i] = i;
            }

            for (int i = 255; i > 0; i--)
            {
                int j = random.Next(i + 1);
                (values[i], values[j]) = (values[j], values[i]);
            }

            for (int i = 0; i < 512; i++)
            {
                table[i] = values[i & 255];
            }

            return table;
        }

        /// <summary>2D gradient noise in 0..1, smooth and repeatable for the same coordinates.</summary>
        public static float PerlinNoise(float x, float y)
        {
            // These values come from this stub's own table and do not match Unity's for the same
            // coordinates, and they are clamped to 0..1, where Unity's may fall slightly outside
            // that range.
            int xi = (int)Math.Floor(x) & 255;
            int yi = (int)Math.Floor(y) & 255;
            float xf = x - (float)Math.Floor(x);
            float yf = y - (float)Math.Floor(y);
            float u = Fade(xf);
            float v = Fade(yf);
            int aa = Permutation[Permutation[xi] + yi];
            int ab = Permutation[Permutation[xi] + yi + 1];
            int ba = Permutation[Permutation[xi + 1] + yi];
            int bb = Permutation[Permutation[xi + 1] + yi + 1];
            float bottom = Lerp(Gradient(aa, xf, yf), Gradient(ba, xf - 1f, yf), u);
            float top = Lerp(Gradient(ab, xf, yf - 1f), Gradient(bb, xf - 1f, yf - 1f), u);
            float noise = bottom + (top - bottom) * v;
            return Clamp01((noise + 1f) * 0.5f);
        }

        private static float Fade(float t) => t * t * t * (t * (t * 6f - 15f) + 10f);

        private static float Gradient(int hash, float x, float y)
        {
            switch (hash & 3)
            {
                case 0: return x + y;
                case 1: return -x + y;
                case 2: return x - y;
                default: return -x - y;
            }
        }
    }

    public static class Random
    {
        private static System.Random _random = new System.Random();

        public static void InitState(int seed) => _random = new System.Random(seed);

        /// <summary>Both ends included.</summary>
        public static float Range(float minInclusive, float maxInclusive)
            => minInclusive + (maxInclusive - minInclusive) * (float)(_random.Next(0, 16777217) / 16777216.0);
    }

    public struct Ray
    {
        public Ray(Vector3 origin, Vector3 direction)
        {
            this.origin = origin;
            this.direction = direction.normalized;
        }

        public Vector3 origin { get; }
        public Vector3 direction { get; }

        public Vector3 GetPoint(float distance) => origin + direction * distance;
    }

    [Serializable]
    public struct Rect
    {
        /// <summary>
        /// Every argument is ignored here, whereas Unity's Rect stores x, y, width and height.
        /// </summary>
        public Rect(float x, float y, float width, float height)
        {
        }
    }

    [Serializable]
    public struct LayerMask
    {
        /// <summary>
        /// Only Unity's built-in layer names are known here; Unity's GetMask also finds layers
        /// named in the project's settings.
        /// </summary>
        private static readonly string[] BuiltinLayers = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };

        public int value;

        public static implicit operator int(LayerMask mask) => mask.value;

        /// <summary>Names that no layer has add nothing, as in Unity.</summary>
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string layerName in layerNames)
            {
                int layer = Array.IndexOf(BuiltinLayers, layerName);
                if (layer >= 0 && layerName.Length > 0)
                {
                    mask |= 1 << layer;
                }
            }

            return mask;
        }
    }
}

// Stand-in for the Unity engine: AnimationCurve (Hermite segments, clamped at the ends) and Gradient
// (blended colour and alpha keys).
using System;
using System.Linq;

namespace UnityEngine
{
    [Serializable]
    public struct Keyframe
    {
        public Keyframe(float time, float value) : this(time, value, 0f, 0f) { }

        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            this.time = time;
            this.value = value;
            this.inTangent = inTangent;
            this.outTangent = outTangent;
        }

        public float time;
        public float value;
        public float inTangent;
        public float outTangent;
    }

    [Serializable]
    public sealed class AnimationCurve
    {
        [SerializeField] private Keyframe[] _keys;

        public AnimationCurve(params Keyframe[] keys)
        {
            _keys = keys.OrderBy(key => key.time).ToArray();
        }

        /// <summary>A straight line: both keys' tangents are its slope.</summary>
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            float slope = (valueEnd - valueStart) / (timeEnd - timeStart);
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, slope), new Keyframe(timeEnd, valueEnd, slope, 0f));
        }

        public float Evaluate(float time)
        {
            if (_keys.Length == 0)
            {
                return 0f;
            }

            if (time <= _keys[0].time)
            {
                return _keys[0].value;
            }

            if (time >= _keys[_keys.Length - 1].time)
            {
                return _keys[_keys.Length - 1].value;
            }

            int next = 1;
            while (_keys[next].time < time)
            {
                next++;
            }

            Keyframe a = _keys[next - 1];
            Keyframe b = _keys[next];
            float span = b.time - a.time;
            float t = (time - a.time) / span;
            float t2 = t * t;
            float t3 = t2 * t;
            return (2f * t3 - 3f * t2 + 1f) * a.value + (t3 - 2f * t2 + t) * span * a.outTangent
                + (-2f * t3 + 3f * t2) * b.value + (t3 - t2) * span * b.inTangent;
        }
    }

    [Serializable]
    public struct GradientColorKey
    {
        public GradientColorKey(Color color, float time)
        {
            this.color = color;
            this.time = time;
        }

        public Color color;
        public float time;
    }

    [Serializable]
    public struct GradientAlphaKey
    {
        public GradientAlphaKey(float alpha, float time)
        {
            this.alpha = alpha;
            this.time = time;
        }

        public float alpha;
        public float time;
    }

    [Serializable]
    public sealed class Gradient
    {
        [SerializeField] private GradientColorKey[] _colorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        [SerializeField] private GradientAlphaKey[] _alphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            _colorKeys = colorKeys.OrderBy(key => key.time).ToArray();
            _alphaKeys = alphaKeys.OrderBy(key => key.time).ToArray();
        }

        /// <summary>
        /// This stub always blends between neighbouring keys; Unity's Gradient also has a Fixed
        /// mode that holds each key's colour until the next key, and this stub has no mode to
        /// choose it.
        /// </summary>
        public Color Evaluate(float time)
        {
            Color color = Blend(_colorKeys.Select(key => (key.time, key.color)).ToArray(), time, Color.Lerp);
            float alpha = Blend(_alphaKeys.Select(key => (key.time, key.alpha)).ToArray(), time, (a, b, t) => a + (b - a) * t);
            return new Color(color.r, color.g, color.b, alpha);
        }

        private static T Blend<T>((float time, T value)[] keys, float time, Func<T, T, float, T> lerp)
        {
            if (time <= keys[0].time)
            {
                return keys[0].value;
            }

            for (int i = 1; i < keys.Length; i++)
            {
                if (time <= keys[i].time)
                {
                    float t = (time - keys[i - 1].time) / (keys[i].time - keys[i - 1].time);
                    return lerp(keys[i - 1].value, keys[i].value, t);
                }
            }

            return keys[keys.Length - 1].value;
        }
    }
}

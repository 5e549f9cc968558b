// Blank placeholder art with names, and the small builders the scene uses for the game's assets.
using UnityEngine;

namespace Example
{
    public static class Art
    {
        /// <summary>
        /// Each call makes a new 1x1 RGBA32 texture that carries the given name. The sprite covers
        /// that single texel, with its pivot at the centre. The name goes on the texture, not on
        /// the sprite.
        /// </summary>
        public static Sprite Sprite(string name)
        {
            var texture = new Texture2D(1, 1, TextureFormat.RGBA32, false) { name = name };
            return UnityEngine.Sprite.Create(texture, new Rect(0f, 0f, 1f, 1f), new Vector2(0.5f, 0.5f));
        }

        /// <summary>
        /// Every call makes a new material with its own 1x1 texture, so two materials asked for
        /// under one name are still separate objects.
        /// </summary>
        public static Material Material(string name) => new Material(name) { mainTexture = new Texture2D(1, 1, TextureFormat.RGBA32, false) };

        /// <summary>Frames named name_0, name_1, ... each lasting frameDuration.</summary>
        public static SpriteAnimationData Animation(string name, int frames, float frameDuration, bool looped)
        {
            // A frames count of 0 gives an empty Frames array. A negative count throws when the
            // array is created.
            var animation = ScriptableObject.CreateInstance<SpriteAnimationData>();
            animation.name = name;
            var animationFrames = new SpriteAnimationData.SpriteAnimationFrame[frames];
            for (int i = 0; i < frames; i++)
            {
                animationFrames[i] = new SpriteAnimationData.SpriteAnimationFrame();
                // For example, name "cain_slash_a" with 5 frames gives sprites whose textures are
                // named cain_slash_a_0 through cain_slash_a_4. GameScene.Frame picks them out
                // again by index.
                Set(animationFrames[i], "Sprite", Sprite($"{name}_{i}"));
                Set(animationFrames[i], "Duration", frameDuration);
            }

            Set(animation, "Frames", animationFrames);
            Set(animation, "Looped", looped);
            return animation;
        }

        /// <summary>
        /// The curve goes from `from` at time 0 to `to` at time 1.
        /// </summary>
        public static AnimationCurve Line(float from, float to) => AnimationCurve.Linear(0f, from, 1f, to);

        /// <summary>
        /// The colour keys keep the order and times given. Alpha is fixed at 1 at both ends, so
        /// every gradient built here is fully opaque.
        /// </summary>
        public static Gradient Gradient(params (float time, Color color)[] keys)
        {
            var colorKeys = new GradientColorKey[keys.Length];
            for (int i = 0; i < keys.Length; i++)
            {
                colorKeys[i] = new GradientColorKey(keys[i].color, keys[i].time);
            }

            var gradient = new Gradient();
            gradient.SetKeys(colorKeys, new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) });
            return gradient;
        }

        /// <summary>
        /// Every serialized field the scene builders fill is written here, by its field name as a
        /// string, through EngineHost.SetField.
        /// </summary>
        public static void Set(object target, string field, object value) => EngineHost.SetField(target, field, value);

        public static T Component<T>(string name, Transform parent = null) where T : Component
        {
            // UI types (RectTransform itself, or any Graphic such as Image, Text or
            // TextMeshProUGUI) need the RectTransform when the GameObject is created. Every other
            // type gets a plain Transform.
            var gameObject = typeof(RectTransform).IsAssignableFrom(typeof(T)) || typeof(UnityEngine.UI.Graphic).IsAssignableFrom(typeof(T))
                ? new GameObject(name, typeof(RectTransform))
                : new GameObject(name);
            // Passing false keeps the local position, rotation and scale. A null parent leaves the
            // object at the scene root.
            gameObject.transform.SetParent(parent, false);
            return gameObject.GetComponent<T>() ?? gameObject.AddComponent<T>();
        }
    }
}

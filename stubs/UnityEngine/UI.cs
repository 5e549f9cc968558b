// Stand-in for uGUI and TextMeshPro: Canvas, Image, Text and TextMeshProUGUI keep what the game sets on
// them; nothing is drawn.
using UnityEngine;

namespace UnityEngine
{
    public sealed class Canvas : Behaviour { }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public sealed class Image : Graphic
    {
        public Sprite sprite { get; set; }
    }

    public sealed class Text : Graphic
    {
        public string text { get; set; } = "";
    }
}

namespace TMPro
{
    public sealed class TextMeshProUGUI : UnityEngine.UI.Graphic
    {
        public string text { get; set; } = "";
    }
}

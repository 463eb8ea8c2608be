// Stand-in for the Unity engine's UI (UnityEngine.UI) and TextMeshPro (TMPro): components that keep
// what is set on them. Nothing is drawn.
using UnityEngine;

namespace UnityEngine.UI
{
    /// <summary>
    /// Unlike Unity's Graphic, a MonoBehaviour that redraws on change, this one only holds assigned
    /// values.
    /// </summary>
    public class Graphic : Component
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class Image : Graphic
    {
        public Sprite sprite;
        public bool preserveAspect;
    }

    public class RawImage : Graphic
    {
        public Rect uvRect = new Rect(0f, 0f, 1f, 1f);
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        Center
    }

    public enum TextWrappingModes
    {
        Normal,
        NoWrap
    }

    public class TMP_FontAsset : Object
    {
    }

    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text = "";
        public TMP_FontAsset font;
        public Material fontSharedMaterial;
        public float fontSize = 36f;
        public TextAlignmentOptions alignment;
        public TextWrappingModes textWrappingMode;
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}

// Stand-in for the text rendering library's text components, font asset and alignment options, written from how
// the mod and the menu library use them: plain text objects (a text component gets a RectTransform).
using UnityEngine;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        Center,
    }

    public class TMP_FontAsset : Object
    {
    }

    [RequireComponent(typeof(RectTransform))]
    public class TMP_Text : MonoBehaviour
    {
        public string text;
        public TMP_FontAsset font;
        public float fontSize;
        public TextAlignmentOptions alignment;
        public bool enableWordWrapping;
        public Color color = Color.white;
        public float alpha { get => color.a; set => color.a = value; }
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class TextMeshPro : TMP_Text
    {
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}

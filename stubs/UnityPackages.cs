// Stand-ins for Unity's UI package (UnityEngine.UI), its Input System (UnityEngine.InputSystem) and TextMeshPro
// (TMPro): a text holds its settings and its string; nothing is drawn, and the host presses the keys.
using UnityEngine;

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
    }
}

namespace UnityEngine.InputSystem
{
    public class Keyboard
    {
        /// <summary>Null until the host attaches a keyboard.</summary>
        public static Keyboard current;

        public readonly KeyControl f8Key = new KeyControl();
    }

    public class KeyControl
    {
        int pressedFrame = -1;

        public bool wasPressedThisFrame => pressedFrame == Time.frameCount;

        /// <summary>The host presses the key: it reads as pressed in the next frame only.</summary>
        public void Press() => pressedFrame = Time.frameCount + 1;
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions { Center, Top }
    public enum TextWrappingModes { Normal, NoWrap }
    public enum TextOverflowModes { Ellipsis, Overflow }
    public enum VerticalAlignmentOptions { Middle, Top }

    public class TMP_FontAsset : Object { }

    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text = "";
        public TMP_FontAsset font;
        public Material fontSharedMaterial;
        public float fontSize = 36f;
        public TextAlignmentOptions alignment;
        public TextWrappingModes textWrappingMode;
        public TextOverflowModes overflowMode;
        public VerticalAlignmentOptions verticalAlignment;

        public void SetText(string sourceText) => text = sourceText;
    }

    public class TextMeshProUGUI : TMP_Text { }
}

// Stand-in for Unity's UI, TextMeshPro and input system packages (UnityEngine.UI, TMPro,
// UnityEngine.InputSystem), which can't be had here: only the members the plugin and the host use.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace UnityEngine.UI
{
    public class Image : MonoBehaviour
    {
        public enum Type { Simple, Sliced }

        public Sprite? sprite { get; set; }
        public Type type { get; set; }
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft, Left, Center }

    public enum TextOverflowModes { Overflow, Ellipsis }

    public enum TextWrappingModes { NoWrap, Normal }

    public class TMP_FontAsset : UnityEngine.Object
    {
    }

    public class TMP_Text : MonoBehaviour
    {
        public string text { get; set; } = "";
        public float fontSize { get; set; } = 36f;
        public TMP_FontAsset? font { get; set; }
        public Material? fontSharedMaterial { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public bool richText { get; set; }
        public bool raycastTarget { get; set; } = true;
        public TextWrappingModes textWrappingMode { get; set; }
        public TextOverflowModes overflowMode { get; set; }

        public RectTransform rectTransform => (RectTransform)transform;

        /// <summary>A plain estimate: half the font size per character, 1.2 font sizes per line.</summary>
        public Vector2 GetPreferredValues(string value)
        {
            string[] lines = value.Split('\n');
            return new Vector2(lines.Max(l => l.Length) * fontSize * 0.5f, lines.Length * fontSize * 1.2f);
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}

namespace UnityEngine.InputSystem
{
    /// <summary>Keys of the input system; the names match KeyCode's for the keys both have.</summary>
    public enum Key
    {
        None, Space, Tab, Return, Escape,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt
    }

    public class InputControl
    {
    }

    public class InputAction(IEnumerable<InputControl> controls)
    {
        public IReadOnlyList<InputControl> controls { get; } = controls.ToList();
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class KeyControl(Key keyCode) : InputControl
    {
        public Key keyCode { get; } = keyCode;
    }
}

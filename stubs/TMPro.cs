// Stand-in for TextMesh Pro's UI text: the properties the HUD message sets by name, no rendering.
using UnityEngine;

namespace TMPro
{
    public enum TextAlignmentOptions { Left = 257, Center = 514, Right = 516 }

    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate }

    public class TextMeshProUGUI : MonoBehaviour
    {
        public string text { get; set; } = "";
        public float fontSize { get; set; } = 20f;
        /// <summary>
        /// Auto-sizing starts on in this stub; TextMesh Pro's own text starts with it off.
        /// </summary>
        public bool enableAutoSizing { get; set; } = true;
        public bool enableWordWrapping { get; set; }
        public bool richText { get; set; } = true;
        public bool raycastTarget { get; set; } = true;
        public Color color { get; set; } = Color.white;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.Left;
        public TextOverflowModes overflowMode { get; set; } = TextOverflowModes.Truncate;

        public float alpha
        {
            get => color.a;
            set => color = new Color(color.r, color.g, color.b, value);
        }
    }
}

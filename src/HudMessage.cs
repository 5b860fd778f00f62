/*
 * Shows a short centred message by cloning the first entry of HUDManager's controlTipLines through
 * reflection, restyling the clone through reflected properties, and fading its alpha as the time
 * runs out. Show stores the text and expiry first, so both display paths share _current and
 * _until. Ensure builds the clone lazily and throws when the HUD is not ready. Any failure in Show
 * sets _useFallback and destroys the clone, after which only OnGUI draws a shadowed label. Tick
 * must run every frame to fade and hide the clone, and OnGUI must be called from a GUI callback.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace PoisonMysteryPizza
{
    /// <summary>
    /// A short message near the middle of the screen. It shows the game's own kind of HUD text and
    /// fades away, falling back to plain on-screen text if the HUD text cannot be copied.
    /// </summary>
    internal static class HudMessage
    {
        /// <summary>
        /// Length of the fade at the end of the display time; both paths use remaining /
        /// FadeSeconds as alpha, so with 0.1 s left alpha is about 0.29.
        /// </summary>
        private const float FadeSeconds = 0.35f;

        /// <summary>
        /// Built once by Ensure and reused until the clone is destroyed.
        /// </summary>
        private static GameObject _go;
        private static Component _text;
        private static PropertyInfo _textProp;
        private static PropertyInfo _alphaProp;
        /// <summary>
        /// Once true, Show no longer touches the cloned HUD text and OnGUI does the drawing;
        /// nothing in this class sets it back to false.
        /// </summary>
        private static bool _useFallback;

        /// <summary>
        /// Measured in realtimeSinceStartup, so the countdown ignores Time.timeScale.
        /// </summary>
        private static float _until;
        private static string _current = "";
        /// <summary>
        /// Created on first use inside OnGUI, because GUI.skin is only available during a GUI call.
        /// </summary>
        private static GUIStyle _style;
        private static GUIStyle _shadow;

        public static void Show(string message, float seconds)
        {
            _current = message ?? "";
            // Duration is floored at half a second, so Show(text, 0) still shows for 0.5 s.
            _until = Time.realtimeSinceStartup + Mathf.Max(0.5f, seconds);

            // In fallback mode the stored text and expiry are all OnGUI needs.
            if (_useFallback) return;
            try
            {
                Ensure();
                _textProp.SetValue(_text, _current, null);
                SetAlpha(1f);
                // Last sibling is drawn above the other children of the same parent.
                _go.transform.SetAsLastSibling();
                _go.SetActive(true);
            }
            catch (Exception e)
            {
                // Destroying the half-built clone and nulling _go keeps Tick from acting on it.
                _useFallback = true;
                if (_go != null) UnityEngine.Object.Destroy(_go);
                _go = null;
                Plugin.Log.LogWarning($"HUD text unavailable, using plain text instead: {e.Message}");
            }
        }

        public static void Tick()
        {
            // Nothing to fade when the clone is hidden or was never built, which includes fallback
            // mode.
            if (_go == null || !_go.activeSelf) return;
            var remaining = _until - Time.realtimeSinceStartup;
            if (remaining <= 0f)
            {
                _go.SetActive(false);
                return;
            }
            if (remaining < FadeSeconds) SetAlpha(remaining / FadeSeconds);
        }

        private static void SetAlpha(float a)
        {
            try
            {
                if (_alphaProp != null && _text != null)
                    _alphaProp.SetValue(_text, Mathf.Clamp01(a), null);
            }
            catch { /* some HUD texts do not expose alpha */ }
        }

        private static void Ensure()
        {
            // A destroyed clone compares equal to null under Unity's overloaded ==, so it is
            // rebuilt after a scene change.
            if (_go != null && _text != null) return;

            var hud = HUDManager.Instance;
            // Throwing here makes Show switch to the fallback.
            if (hud == null || hud.HUDContainer == null) throw new InvalidOperationException("HUD not ready");

            // A copy of one of the game's own lines, so the font and style are the game's.
            var field = typeof(HUDManager).GetField("controlTipLines",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            // The field is read whether it is public or not, and must hold an array.
            var lines = field != null ? field.GetValue(hud) as Array : null;
            if (lines == null || lines.Length == 0) throw new InvalidOperationException("no HUD text to copy");

            // The explicit null check also catches a destroyed Unity object that is still
            // referenced.
            if (!(lines.GetValue(0) is Component source) || source == null) throw new InvalidOperationException("HUD text is missing");

            // The clone goes beside HUDContainer under its parent, or inside the container when
            // there is no parent.
            var parent = hud.HUDContainer.transform.parent != null
                ? hud.HUDContainer.transform.parent
                : hud.HUDContainer.transform;

            _go = UnityEngine.Object.Instantiate(source.gameObject, parent, false);
            _go.name = "PoisonMysteryPizzaMessage";

            // Looked up by the source component's exact type, so whatever text class the game uses
            // is matched.
            _text = _go.GetComponent(source.GetType());
            if (_text == null) throw new InvalidOperationException("copied HUD text has no text component");

            if (_text is Behaviour b && b != null) b.enabled = true;

            var type = _text.GetType();
            // Properties are found by name; text is required, while alpha may be missing and
            // SetAlpha then does nothing.
            _textProp = type.GetProperty("text");
            _alphaProp = type.GetProperty("alpha");
            if (_textProp == null) throw new InvalidOperationException("text property not found");

            // Bigger than the control-tips line, and centred on the screen.
            var baseSize = 16f;
            var fontSizeProp = type.GetProperty("fontSize");
            try
            {
                // A source size of 16 gives 24 after scaling; a size of 30 would give 45, which is
                // clamped to 40.
                if (fontSizeProp != null) baseSize = (float)fontSizeProp.GetValue(source, null);
            }
            catch { /* keep the default size */ }

            TrySet(type, "enableAutoSizing", false);
            TrySet(type, "fontSize", Mathf.Clamp(baseSize * 1.5f, 14f, 40f));
            TrySet(type, "enableWordWrapping", true);
            TrySet(type, "richText", false);
            TrySet(type, "raycastTarget", false);
            TrySet(type, "color", new Color(1f, 0.93f, 0.35f, 1f));
            // The enum value is parsed by name against whatever enum type the property has.
            TrySetEnum(type, "alignment", "Center");
            TrySetEnum(type, "overflowMode", "Overflow");

            var rt = _go.GetComponent<RectTransform>();
            if (rt != null)
            {
                // Centre anchors and pivot give a 520 by 90 box placed 70 units above the parent's
                // centre.
                rt.anchorMin = new Vector2(0.5f, 0.5f);
                rt.anchorMax = new Vector2(0.5f, 0.5f);
                rt.pivot = new Vector2(0.5f, 0.5f);
                rt.sizeDelta = new Vector2(520f, 90f);
                rt.anchoredPosition3D = new Vector3(0f, 70f, 0f);
                rt.localRotation = Quaternion.identity;
                rt.localScale = Vector3.one;
            }
        }

        private static void TrySet(Type t, string name, object value)
        {
            try
            {
                var p = t.GetProperty(name);
                // Only existing, writable properties are set, so a text type without one of them
                // keeps its copied value.
                if (p != null && p.CanWrite) p.SetValue(_text, value, null);
            }
            catch { /* the copied component already has a sensible value for this */ }
        }

        private static void TrySetEnum(Type t, string name, string value)
        {
            try
            {
                var p = t.GetProperty(name);
                if (p != null && p.CanWrite && p.PropertyType.IsEnum)
                    p.SetValue(_text, Enum.Parse(p.PropertyType, value), null);
            }
            catch { /* keep whatever the copied text had */ }
        }

        // ----- Fallback, if the HUD text cannot be copied -----

        public static void OnGUI()
        {
            // Drawn only in fallback mode, and only while text is stored and unexpired.
            if (!_useFallback || string.IsNullOrEmpty(_current)) return;
            var remaining = _until - Time.realtimeSinceStartup;
            if (remaining <= 0f) return;

            if (_style == null)
            {
                _style = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleCenter,
                    fontStyle = FontStyle.Bold,
                    wordWrap = true
                };
                _shadow = new GUIStyle(_style);
            }

            // Scales with the screen: 1080 pixels high gives size 36, and small screens are held
            // at 16.
            _style.fontSize = _shadow.fontSize = Mathf.Max(16, Screen.height / 30);
            var alpha = Mathf.Clamp01(remaining / FadeSeconds);
            _style.normal.textColor = new Color(1f, 0.93f, 0.35f, alpha);
            _shadow.normal.textColor = new Color(0f, 0f, 0f, alpha);

            var w = Screen.width * 0.7f;
            var h = Screen.height * 0.12f;
            var rect = new Rect((Screen.width - w) * 0.5f, Screen.height * 0.36f, w, h);
            // The black copy is drawn first, offset by 2 pixels, so it shows as a shadow behind
            // the yellow text.
            GUI.Label(new Rect(rect.x + 2, rect.y + 2, rect.width, rect.height), _current, _shadow);
            GUI.Label(rect, _current, _style);
        }
    }
}

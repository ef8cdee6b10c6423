/* Stand-in for UnityEngine's immediate-mode GUI, the screen size and the Input System's keyboard.
 * Labels drawn in a frame are kept in GUI.Drawn for the host to print; the host presses keys for
 * the next frame with Keyboard.Press. */
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, MiddleCenter }
    public enum FontStyle { Normal, Bold }

    /// <summary>How a label looks.</summary>
    public class GUIStyle
    {
        public TextAnchor alignment;
        public int fontSize;
        public FontStyle fontStyle;
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) { alignment = other.alignment; fontSize = other.fontSize; fontStyle = other.fontStyle; }
    }

    /// <summary>The default styles.</summary>
    public class GUISkin
    {
        public GUIStyle label = new GUIStyle();
    }

    /// <summary>Draws labels; what a frame draws is kept in Drawn.</summary>
    public static class GUI
    {
        public static readonly List<string> Drawn = new List<string>();
        public static GUISkin skin { get; } = new GUISkin();
        public static Color color = Color.white;
        public static void Label(Rect position, string text, GUIStyle style) => Drawn.Add(text);
    }

    /// <summary>The game window.</summary>
    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }
}

namespace UnityEngine.InputSystem
{
    public enum Key { None, Space, Enter, Escape, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z }

    /// <summary>One key's state this frame.</summary>
    public class KeyControl
    {
        public bool wasPressedThisFrame { get; internal set; }
    }

    /// <summary>The keyboard; a pressed key reads as pressed for one frame.</summary>
    public class Keyboard
    {
        readonly Dictionary<Key, KeyControl> _keys = new Dictionary<Key, KeyControl>();
        public static Keyboard current { get; } = new Keyboard();
        Keyboard() => Loop.EndOfFrame += () => { foreach (var k in _keys.Values) k.wasPressedThisFrame = false; };

        public KeyControl this[Key key] => _keys.TryGetValue(key, out var k) ? k : _keys[key] = new KeyControl();

        /// <summary>Presses a key for the next frame.</summary>
        public void Press(Key key) => this[key].wasPressedThisFrame = true;
    }
}

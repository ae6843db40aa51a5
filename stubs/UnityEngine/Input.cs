// Stand-in for UnityEngine's Input, GUI (which records what each frame's OnGUI drew), Screen,
// Debug, Application, Resources and AssetBundle.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> pendingDown = new HashSet<KeyCode>(), pendingUp = new HashSet<KeyCode>();
        private static HashSet<KeyCode> down = new HashSet<KeyCode>(), up = new HashSet<KeyCode>();

        // The host presses or releases a key; GetKeyDown/GetKeyUp see it for the next frame.
        public static void SetKey(KeyCode key, bool pressed)
        {
            if (pressed && held.Add(key)) pendingDown.Add(key);
            if (!pressed && held.Remove(key)) pendingUp.Add(key);
        }

        /// <summary>
        /// Unity's Input has no SetKey or BeginFrame and reads the device itself. Here keys change
        /// only through SetKey, and GetKeyDown/GetKeyUp stay false until BeginFrame moves the
        /// pending presses and releases into the frame's sets.
        /// </summary>
        internal static void BeginFrame()
        {
            down = new HashSet<KeyCode>(pendingDown);
            up = new HashSet<KeyCode>(pendingUp);
            pendingDown.Clear();
            pendingUp.Clear();
        }

        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => up.Contains(key);
    }

    public static class Screen
    {
        /// <summary>
        /// Unity's Screen.width and height are read-only and report the real window. Here they can
        /// be set and start at a fixed 1920 by 1080.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public class GUIStyleState
    {
        public Color textColor = Color.white;
    }

    public class GUIStyle
    {
        public TextAnchor alignment;
        public int fontSize;
        public FontStyle fontStyle;
        public GUIStyleState normal = new GUIStyleState();
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            alignment = other.alignment;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            normal = new GUIStyleState { textColor = other.normal.textColor };
        }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle();
    }

    public static class GUI
    {
        public static Color color = Color.white;
        public static Matrix4x4 matrix = Matrix4x4.identity;
        public static GUISkin skin { get; } = new GUISkin();

        // What the last frame's OnGUI calls drew, one line each.
        public static IReadOnlyList<string> Drawn => last;
        private static List<string> current = new List<string>(), last = new List<string>();

        internal static void BeginFrame()
        {
            current = new List<string>();
            color = Color.white;
            matrix = Matrix4x4.identity;
        }

        internal static void EndFrame() => last = current;

        private static float Rotation => Mathf.Atan2(matrix[1, 0], matrix[0, 0]) * Mathf.Rad2Deg;

        /// <summary>
        /// Unity draws the text with the given style. This stub ignores style and only records the
        /// text and position.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) => current.Add($"label \"{text}\" at {position}");
        public static void Label(Rect position, string text) => Label(position, text, skin.label);

        public static void DrawTexture(Rect position, Texture image)
        {
            float angle = Mathf.Repeat(Mathf.Round(Rotation), 360f);
            string name = !image ? "none" : image.name != "" ? image.name : image.width + "x" + image.height;
            current.Add($"texture {name} at {position} rotated {angle:0} color {color}");
        }
    }

    public static class GUIUtility
    {
        public static void RotateAroundPivot(float angle, Vector2 pivot)
        {
            var p = new Vector3(pivot.x, pivot.y, 0f);
            GUI.matrix = Matrix4x4.Translate(p) * Matrix4x4.TRS(Vector3.zero, Quaternion.AngleAxis(angle, Vector3.forward), Vector3.one) * Matrix4x4.Translate(-p) * GUI.matrix;
        }
    }

    public static class Debug
    {
        public static event Action<string> onLog;
        private static void Write(string text)
        {
            if (onLog != null) onLog(text);
            else Console.WriteLine(text);
        }
        public static void Log(object message) => Write(message?.ToString());
        public static void LogWarning(object message) => Write("Warning: " + message);
        public static void LogError(object message) => Write("Error: " + message);
        public static void LogException(Exception e) => Write("Exception: " + e);
    }

    public static class Application
    {
        /// <summary>
        /// This is always true here. In Unity it is false in the editor outside play mode.
        /// </summary>
        public static bool isPlaying => true;
    }

    // The engine's asset bundle: the assets a loader registered under the bundle's file.
    public class AssetBundle : Object
    {
        // Fills a bundle with its assets when its file is loaded; the bundle's placeholder registers one.
        public static Func<string, IEnumerable<Object>> loader;
        private readonly List<Object> assets = new List<Object>();

        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path) || loader == null) return null;
            var bundle = new AssetBundle { name = Path.GetFileName(path) };
            bundle.assets.AddRange(loader(path));
            return bundle;
        }

        public T LoadAsset<T>(string name) where T : Object => assets.OfType<T>().FirstOrDefault(a => a.name == name)
            ?? (assets.FirstOrDefault(a => a.name == name) is GameObject go ? go.GetComponent<T>() : null);
        public Object LoadAsset(string name) => assets.FirstOrDefault(a => a.name == name);
        public T[] LoadAllAssets<T>() where T : Object => assets.OfType<T>().ToArray();
    }

    public static class Resources
    {
        /// <summary>
        /// This always gives null, whatever the path. Unity loads the asset from a Resources
        /// folder.
        /// </summary>
        public static T Load<T>(string path) where T : Object => null;
    }
}

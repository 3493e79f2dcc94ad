// Stand-in for Unity's immediate-mode GUI (UnityEngine.GUI), its scene manager
// (UnityEngine.SceneManagement) and its input system (UnityEngine.InputSystem): only the members
// the plugin and the example host call. GUI.Drawn keeps what was drawn in the last frame;
// InputAction.Set and Perform are host-side, standing in for the player's devices.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum FontStyle { Normal, Bold }
    public enum TextAnchor { UpperLeft, UpperRight }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f, 1f);
    }

    public class GUIStyle
    {
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap;
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) { fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; wordWrap = other.wordWrap; }
    }

    public class GUISkin { public GUIStyle label = new GUIStyle(); }

    public static class GUI
    {
        public static readonly List<string> Drawn = new List<string>();
        public static GUISkin skin { get; } = new GUISkin();
        public static Color color { get; set; } = new Color(1f, 1f, 1f, 1f);
        public static void Label(Rect position, string text, GUIStyle style) => Drawn.Add(text);
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene { public string name { get; internal set; } }

    public static class SceneManager
    {
        static Scene _current = new Scene { name = "MainMenu" };
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static int sceneCount => 1;
        public static Scene GetSceneAt(int index) => _current;

        // Destroys every object not kept with DontDestroyOnLoad, runs content to build the new
        // scene's objects, then raises sceneLoaded.
        public static void LoadScene(string sceneName, Action content = null)
        {
            foreach (var go in GameObject.All.Where(g => g.transform.parent == null && !g.dontDestroy).ToList()) Object.Destroy(go);
            _current = new Scene { name = sceneName };
            content?.Invoke();
            sceneLoaded?.Invoke(_current, LoadSceneMode.Single);
        }
    }
}

namespace UnityEngine.InputSystem
{
    public class InputAction
    {
        object _value;
        public struct CallbackContext { }
        public event Action<CallbackContext> performed;

        public T ReadValue<T>() where T : struct => _value is T v ? v : default;

        // Host side: the control's current value, and a completed press.
        public void Set(object value) => _value = value;
        public void Perform() => performed?.Invoke(new CallbackContext());
    }
}

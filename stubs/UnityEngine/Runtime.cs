// Stand-in for the Unity engine: time, input, screen, prefs, logging, application and scenes, written
// from what the game calls. The host fills in time, input and the screen each frame.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace UnityEngine
{
    /// <summary>Frame timing; deltaTime is the unscaled step times timeScale.</summary>
    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float time { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float timeScale { get; set; } = 1f;
    }

    /// <summary>Keyboard keys and mouse buttons.</summary>
    public enum KeyCode
    {
        None, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Space, Return, Escape, Tab, Backspace, UpArrow, DownArrow, LeftArrow, RightArrow,
        LeftShift, RightShift, LeftControl, Mouse0,
    }

    /// <summary>Key and mouse state of the current frame, fed by the host.</summary>
    public static class Input
    {
        internal static readonly HashSet<KeyCode> _held = new HashSet<KeyCode>(), _down = new HashSet<KeyCode>();
        // Presses (true) and releases (false) waiting for the next frame.
        internal static readonly List<(KeyCode key, bool press)> _queued = new List<(KeyCode, bool)>();
        // GUI pixels, origin top-left.
        internal static Vector2 _mouse;

        public static bool GetKey(KeyCode key) => _held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => _down.Contains(key);

        // Screen pixels with the origin bottom-left.
        public static Vector3 mousePosition => new Vector3(_mouse.x, Screen.height - _mouse.y, 0f);

        // Turns the queued presses and releases into this frame's held keys and edges.
        internal static void Step()
        {
            _down.Clear();
            foreach (var (key, press) in _queued)
            {
                if (press && _held.Add(key)) _down.Add(key);
                else if (!press) _held.Remove(key);
            }
            _queued.Clear();
        }

        internal static void Clear()
        {
            _held.Clear();
            _down.Clear();
            _queued.Clear();
        }
    }

    /// <summary>The window size in pixels.</summary>
    public static class Screen
    {
        public static int width { get; internal set; }
        public static int height { get; internal set; }
    }

    /// <summary>Small saved settings, kept in memory and written as key=value lines by Save.</summary>
    public static class PlayerPrefs
    {
        static readonly Dictionary<string, string> _values = new Dictionary<string, string>();

        static string FilePath => Path.Combine(Application.persistentDataPath, "prefs.txt");

        public static int GetInt(string key, int defaultValue) =>
            _values.TryGetValue(key, out var s) && int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : defaultValue;

        public static void SetInt(string key, int value) => _values[key] = value.ToString(CultureInfo.InvariantCulture);

        public static void Save()
        {
            var lines = new List<string>();
            foreach (var kv in _values) lines.Add(kv.Key + "=" + kv.Value);
            File.WriteAllLines(FilePath, lines);
        }

        internal static void Load()
        {
            _values.Clear();
            if (!File.Exists(FilePath)) return;
            foreach (var line in File.ReadAllLines(FilePath))
            {
                int eq = line.IndexOf('=');
                if (eq > 0) _values[line.Substring(0, eq)] = line.Substring(eq + 1);
            }
        }

        internal static void Clear() => _values.Clear();
    }

    /// <summary>Log lines, written to standard output as they happen.</summary>
    public static class Debug
    {
        // The player is a release build.
        public static bool isDebugBuild => false;

        public static void Log(object message) => Console.WriteLine(message);
    }

    /// <summary>Facts about the running player.</summary>
    public static class Application
    {
        public static string persistentDataPath { get; internal set; }
    }
}

namespace UnityEngine.SceneManagement
{
    /// <summary>How a scene is loaded.</summary>
    public enum LoadSceneMode { Single }

    /// <summary>A scene of the build.</summary>
    public struct Scene
    {
        internal Scene(int buildIndex) { this.buildIndex = buildIndex; }

        public int buildIndex { get; }
    }

    /// <summary>The game has one scene; loading it again rebuilds it at the end of the frame.</summary>
    public static class SceneManager
    {
        internal static readonly Scene Main = new Scene(0);
        internal static bool _pending;

        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene() => Main;

        public static void LoadScene(int sceneBuildIndex) => _pending = true;

        internal static void Loaded() => sceneLoaded?.Invoke(Main, LoadSceneMode.Single);

        internal static void Clear()
        {
            sceneLoaded = null;
            _pending = false;
        }
    }
}

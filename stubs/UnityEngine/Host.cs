// Stand-in for the Unity engine: the player loop. Boots the game's assemblies, runs frames (Start,
// Update, LateUpdate, OnGUI, deferred destroys, scene loads) and takes input from a player or a test.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>Drives the engine: what the Unity player does around the game's scripts.</summary>
    public static class Host
    {
        // Every live game object, and every script in the order it was added.
        internal static readonly List<GameObject> _objects = new List<GameObject>();
        static readonly List<MonoBehaviour> _scripts = new List<MonoBehaviour>();
        // Destroyed this frame, to be removed at its end.
        static readonly List<Object> _doomed = new List<Object>();
        static readonly Dictionary<Type, MethodInfo[]> _methods = new Dictionary<Type, MethodInfo[]>();
        static readonly string[] Messages = { "Awake", "Start", "Update", "LateUpdate", "OnGUI", "OnDestroy" };
        const int Awake = 0, Start = 1, Update = 2, LateUpdate = 3, OnGUI = 4, OnDestroy = 5;

        static bool _click;
        // Where the queued click was made: the mouse may move on before its frame runs.
        static Vector2 _clickAt;
        // True during the repaint pass, the only one whose labels are recorded.
        internal static bool _painting;

        public static List<(Rect rect, string text)> Labels { get; } = new List<(Rect rect, string text)>();

        public static void Boot(string dataPath, int width, int height, params Assembly[] game)
        {
            Directory.CreateDirectory(dataPath);
            Application.persistentDataPath = dataPath;
            Screen.width = width;
            Screen.height = height;
            Input._mouse = new Vector2(width * 0.5f, height * 0.5f);
            PlayerPrefs.Load();

            var before = new List<MethodInfo>();
            var after = new List<MethodInfo>();
            foreach (var asm in game)
                foreach (var type in asm.GetTypes())
                    foreach (var m in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var a = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                        if (a != null) (a.loadType == RuntimeInitializeLoadType.BeforeSceneLoad ? before : after).Add(m);
                    }
            foreach (var m in before) Invoke(m, null);
            SceneManager.Loaded();
            foreach (var m in after) Invoke(m, null);
        }

        public static void Frame(float dt)
        {
            Input.Step();
            Time.unscaledDeltaTime = dt;
            Time.unscaledTime += dt;
            Time.deltaTime = dt * Time.timeScale;
            Time.time += Time.deltaTime;

            // Scripts added during this frame wait for the next one.
            _scripts.RemoveAll(s => s._dead);
            var scripts = _scripts.ToArray();
            foreach (var s in scripts)
                if (!s._started && Runs(s))
                {
                    s._started = true;
                    Call(s, Start);
                }
            Pass(scripts, Update);
            Pass(scripts, LateUpdate);

            if (_click)
            {
                _click = false;
                Event.current = new Event { type = EventType.MouseDown, button = 0, mousePosition = _clickAt };
                Pass(scripts, OnGUI);
            }
            Labels.Clear();
            Event.current = new Event { type = EventType.Repaint, mousePosition = Input._mouse };
            _painting = true;
            Pass(scripts, OnGUI);
            _painting = false;
            Event.current = null;

            Flush();
            if (SceneManager._pending)
            {
                SceneManager._pending = false;
                // Everything not kept by DontDestroyOnLoad goes with the old scene; assets stay.
                foreach (var go in _objects.ToArray())
                    if (!go._dead && !go._keep && go.transform.parent == null) Kill(go);
                Flush();
                SceneManager.Loaded();
            }
        }

        public static void Run(float seconds)
        {
            for (int i = 0, n = (int)Math.Round(seconds * 60f); i < n; i++) Frame(1f / 60f);
        }

        public static void Press(KeyCode key) => Input._queued.Add((key, true));
        public static void Release(KeyCode key) => Input._queued.Add((key, false));
        public static void MoveMouse(float x, float y) => Input._mouse = new Vector2(x, y);

        public static void Click(float x, float y)
        {
            MoveMouse(x, y);
            _clickAt = new Vector2(x, y);
            _click = true;
        }

        public static List<T> All<T>() where T : Component
        {
            var all = new List<T>();
            foreach (var go in _objects)
                if (!go._dead)
                    foreach (var c in go._components)
                        if (c is T t && !c._dead) all.Add(t);
            return all;
        }

        public static void Reset()
        {
            foreach (var go in _objects)
            {
                foreach (var c in go._components) c._dead = true;
                go._dead = true;
            }
            _objects.Clear();
            _scripts.Clear();
            _doomed.Clear();
            Labels.Clear();
            _click = false;
            _painting = false;
            Time.deltaTime = Time.time = Time.unscaledDeltaTime = Time.unscaledTime = 0f;
            Time.timeScale = 1f;
            Input.Clear();
            Event.current = null;
            GUI.color = Color.white;
            GUI.skin = new GUISkin();
            PlayerPrefs.Clear();
            SceneManager.Clear();
            Camera.Forget();
        }

        // Called by AddComponent: Awake runs at once, as in Unity.
        internal static void Added(MonoBehaviour s)
        {
            if (!_methods.TryGetValue(s.GetType(), out s._calls)) _methods[s.GetType()] = s._calls = Find(s.GetType());
            _scripts.Add(s);
            Call(s, Awake);
        }

        internal static void Doom(Object obj) => _doomed.Add(obj);

        // A script's private message methods, looked up the class chain down to MonoBehaviour.
        static MethodInfo[] Find(Type type)
        {
            var found = new MethodInfo[Messages.Length];
            for (int i = 0; i < Messages.Length; i++)
                for (var t = type; t != typeof(MonoBehaviour) && found[i] == null; t = t.BaseType)
                    found[i] = t.GetMethod(Messages[i], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
            return found;
        }

        // Runs this frame: enabled, on an active object, and not destroyed by anything before it.
        static bool Runs(MonoBehaviour s)
        {
            if (s._doomed || !s.enabled) return false;
            for (var t = s.transform; t != null; t = t.parent)
                if (t.gameObject._doomed || !t.gameObject.activeSelf) return false;
            return true;
        }

        static void Pass(MonoBehaviour[] scripts, int message)
        {
            foreach (var s in scripts)
                if (s._started && Runs(s)) Call(s, message);
        }

        static void Call(MonoBehaviour s, int message)
        {
            if (s._calls[message] != null) Invoke(s._calls[message], s);
        }

        // As in Unity, an exception in one script is logged and the frame goes on.
        static void Invoke(MethodInfo m, object target)
        {
            try
            {
                m.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                Console.WriteLine(e.InnerException);
            }
        }

        // Ends everything destroyed this frame, including whatever OnDestroy destroys in turn.
        static void Flush()
        {
            for (int i = 0; i < _doomed.Count; i++) Kill(_doomed[i]);
            _doomed.Clear();
            _objects.RemoveAll(go => go._dead);
        }

        static void Kill(Object obj)
        {
            if (obj._dead) return;
            obj._doomed = true;
            if (obj is GameObject go)
            {
                foreach (var child in go.transform.Children) Kill(child.gameObject);
                foreach (var c in go._components.ToArray()) Kill(c);
                go.transform.Detach();
            }
            else if (obj is Component c)
            {
                // A transform only goes with its object.
                if (c is Transform && !c.gameObject._doomed) return;
                if (c is MonoBehaviour s) Call(s, OnDestroy);
                c.gameObject._components.Remove(c);
            }
            obj._dead = true;
        }
    }
}

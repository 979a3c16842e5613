// Stand-in for the engine's player loop, time, input, screen and logging. EngineLoop is this
// stand-in's own driver: the host and the tests step frames and feed input through it.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class EngineLoop
    {
        internal static readonly List<(Object obj, float at)> Pending = new List<(Object, float)>();
        public const float FrameTime = 1f / 60f;

        static IEnumerable<MonoBehaviour> Live() =>
            GameObject.All.ToArray().Where(g => g && g.activeInHierarchy)
                .SelectMany(g => g.Components.ToArray()).OfType<MonoBehaviour>();

        static void Each(string method)
        {
            foreach (var mb in Live())
                if (mb && mb.enabled && mb.Started && mb.gameObject.activeInHierarchy) mb.Call(method);
        }

        /// <summary>One frame: Start, the fixed steps with physics, Update, LateUpdate, OnGUI, destruction.</summary>
        public static void Frame(float dt = FrameTime)
        {
            Input.BeginFrame();
            Time.frameCount++;
            float target = Time.time + dt;
            foreach (var mb in Live())
                if (mb && mb.enabled && !mb.Started) { mb.Wake(); mb.Started = true; mb.Call("Start"); }
            Time.deltaTime = Time.fixedDeltaTime;
            while (Time.fixedTime + Time.fixedDeltaTime <= target + 1e-5f)
            {
                Time.fixedTime += Time.fixedDeltaTime;
                Time.time = Time.fixedTime;
                Each("FixedUpdate");
                Physics.Step(Time.fixedDeltaTime);
            }
            Time.time = target;
            Time.deltaTime = dt;
            Each("Update");
            Each("LateUpdate");
            GUI.BeginFrame();
            // OnGUI runs once per frame with a Repaint event. Unity calls it at least twice per
            // frame, for a Layout pass and a Repaint pass, plus once per input event.
            Event.current = new Event { type = EventType.Repaint };
            Each("OnGUI");
            foreach (var p in Pending.ToArray())
                if (p.at <= Time.time + 1e-5f) { Pending.Remove(p); if (p.obj) p.obj.DestroyNow(); }
            Input.EndFrame();
        }

        public static void Run(float seconds)
        {
            int n = Mathf.RoundToInt(seconds / FrameTime);
            for (int i = 0; i < n; i++) Frame();
        }

        /// <summary>Like a scene load: every object not kept by DontDestroyOnLoad goes.</summary>
        public static void UnloadScene()
        {
            foreach (var g in GameObject.All.ToArray())
                if (g && g.transform.parent == null && !g.Persistent) g.DestroyNow();
        }

        /// <summary>The active objects as a tree of names.</summary>
        public static string Describe(Func<GameObject, string> extra)
        {
            var sb = new System.Text.StringBuilder();
            void Walk(Transform t, int depth)
            {
                if (!t.gameObject.activeSelf) return;
                sb.Append(new string(' ', depth * 2)).Append(t.name);
                if (depth == 0) sb.Append(" ").Append(t.position);
                string x = extra?.Invoke(t.gameObject);
                if (!string.IsNullOrEmpty(x)) sb.Append(" ").Append(x);
                sb.AppendLine();
                foreach (Transform c in t) Walk(c, depth + 1);
            }
            foreach (var g in GameObject.All.ToArray())
                if (g && g.transform.parent == null) Walk(g.transform, 0);
            return sb.ToString();
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; } = EngineLoop.FrameTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Debug
    {
        /// <summary>
        /// Writes only to standard output. Unity's Debug.Log also goes to the player log and
        /// reaches Application.logMessageReceived handlers.
        /// </summary>
        public static void Log(object m) => Console.WriteLine(m);
        public static void LogWarning(object m) => Console.WriteLine("[Warning] " + m);
        public static void LogError(object m) => Console.WriteLine("[Error] " + m);
        public static void LogException(Exception e) => Console.WriteLine("[Exception] " + e);
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080, where Unity reports the actual window or screen size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        /// <summary>
        /// Starts hidden and, on the next line, locked. In Unity the cursor starts visible with
        /// lockState None.
        /// </summary>
        public static bool visible { get; set; }
        public static CursorLockMode lockState { get; set; } = CursorLockMode.Locked;
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4
    }

    /// <summary>Keys and mouse: held, down this frame, and the mouse delta, fed by EngineLoop's callers.</summary>
    public static class Input
    {
        static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>(), Down = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> Queued = new HashSet<KeyCode>(), Released = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> Tapped = new HashSet<KeyCode>();
        static Vector2 _queuedMouse;
        public static Vector2 mouseDelta { get; private set; }
        /// <summary>
        /// Always the screen centre, where Unity reports the pointer's actual position in pixels.
        /// </summary>
        public static Vector3 mousePosition => new Vector3(Screen.width / 2f, Screen.height / 2f, 0);

        /// <summary>KEY down for one frame.</summary>
        public static void Press(KeyCode k) { Queued.Add(k); Tapped.Add(k); }
        public static void Hold(KeyCode k) => Queued.Add(k);
        public static void Release(KeyCode k) => Released.Add(k);
        public static void MoveMouse(float dx, float dy) => _queuedMouse += new Vector2(dx, dy);
        public static void ReleaseAll() { foreach (var k in Held) Released.Add(k); }

        internal static void BeginFrame()
        {
            foreach (var k in Released) Held.Remove(k);
            foreach (var k in Queued) if (Held.Add(k)) Down.Add(k);
            Queued.Clear(); Released.Clear();
            mouseDelta = _queuedMouse; _queuedMouse = Vector2.zero;
        }
        internal static void EndFrame()
        {
            Down.Clear();
            foreach (var k in Tapped) Released.Add(k);
            Tapped.Clear();
        }

        public static bool GetKey(KeyCode k) => Held.Contains(k);
        public static bool GetKeyDown(KeyCode k) => Down.Contains(k);
        public static bool GetMouseButton(int b) => GetKey(KeyCode.Mouse0 + b);
        public static bool GetMouseButtonDown(int b) => GetKeyDown(KeyCode.Mouse0 + b);
    }
}

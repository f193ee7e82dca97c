// Stand-in for UnityEngine's runtime services (namespace UnityEngine): Time, Input, KeyCode, Screen, Application,
// Debug, Resources, Camera. Values the engine would produce are driven by the host (HostLoop, Input.HostPress,
// settable Screen size). Plain working replacement written from the plugin's use; not the engine's code.
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace UnityEngine
{
    public static class Time
    {
        private static readonly Stopwatch s_Clock = Stopwatch.StartNew();
        private static float s_DeltaTime = 1f / 60f;

        public static int frameCount { get; internal set; }
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }

        // Host-facing: the step HostLoop.Frame adds to time (default 1/60 s).
        public static float deltaTime { get { return s_DeltaTime; } set { s_DeltaTime = value; } }
        public static float unscaledDeltaTime { get { return s_DeltaTime; } }
        public static float realtimeSinceStartup { get { return (float)s_Clock.Elapsed.TotalSeconds; } }
    }

    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Tab = 9,
        Clear = 12,
        Return = 13,
        Pause = 19,
        Escape = 27,
        Space = 32,
        Quote = 39,
        Comma = 44,
        Minus = 45,
        Period = 46,
        Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Semicolon = 59,
        Equals = 61,
        LeftBracket = 91,
        Backslash = 92,
        RightBracket = 93,
        BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266,
        KeypadDivide = 267,
        KeypadMultiply = 268,
        KeypadMinus = 269,
        KeypadPlus = 270,
        KeypadEnter = 271,
        KeypadEquals = 272,
        UpArrow = 273,
        DownArrow = 274,
        RightArrow = 275,
        LeftArrow = 276,
        Insert = 277,
        Home = 278,
        End = 279,
        PageUp = 280,
        PageDown = 281,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300,
        CapsLock = 301,
        ScrollLock = 302,
        RightShift = 303,
        LeftShift = 304,
        RightControl = 305,
        LeftControl = 306,
        RightAlt = 307,
        LeftAlt = 308,
        RightCommand = 309,
        LeftCommand = 310,
        LeftWindows = 311,
        RightWindows = 312,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> s_Held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_Down = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_Up = new HashSet<KeyCode>();

        // Host-facing: settable pointer position in screen pixels.
        public static Vector3 mousePosition { get; set; }

        public static bool GetKey(KeyCode key) { return s_Held.Contains(key); }
        public static bool GetKeyDown(KeyCode key) { return s_Down.Contains(key); }
        public static bool GetKeyUp(KeyCode key) { return s_Up.Contains(key); }
        public static bool GetMouseButton(int button) { return GetKey(KeyCode.Mouse0 + button); }
        public static bool GetMouseButtonDown(int button) { return GetKeyDown(KeyCode.Mouse0 + button); }
        public static bool GetMouseButtonUp(int button) { return GetKeyUp(KeyCode.Mouse0 + button); }
        public static bool anyKey { get { return s_Held.Count > 0; } }
        public static bool anyKeyDown { get { return s_Down.Count > 0; } }

        // Host-facing: a press is "down" during the next HostLoop.Frame and held until released
        // (mouse buttons are KeyCode.Mouse0..Mouse6).
        public static void HostPress(KeyCode key)
        {
            if (s_Held.Add(key)) s_Down.Add(key);
        }

        public static void HostRelease(KeyCode key)
        {
            if (s_Held.Remove(key)) s_Up.Add(key);
        }

        internal static void EndFrame()
        {
            s_Down.Clear();
            s_Up.Clear();
        }
    }

    public static class Screen
    {
        // Host-facing: settable.
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Application
    {
        // Host-facing: settable.
        public static string version { get; set; } = "0.0.0";
        public static string unityVersion { get; set; } = "stand-in";
        public static string productName { get; set; } = "";
        public static string dataPath { get; set; } = Environment.CurrentDirectory;
        public static string persistentDataPath { get; set; } = Environment.CurrentDirectory;
        public static bool isPlaying { get { return true; } }
    }

    // Writes each message to the console.
    public static class Debug
    {
        public static void Log(object message) { Console.WriteLine(message); }
        public static void LogWarning(object message) { Console.WriteLine("Warning: " + message); }
        public static void LogError(object message) { Console.WriteLine("Error: " + message); }
        public static void LogException(Exception exception) { Console.WriteLine(exception); }
    }

    public static class Resources
    {
        private static readonly Dictionary<string, Object> s_Assets = new Dictionary<string, Object>();
        private static readonly Dictionary<string, Object> s_Builtin = new Dictionary<string, Object>();

        // Host-facing: makes an asset loadable under a path.
        public static void HostAdd(string path, Object asset)
        {
            lock (s_Assets) { s_Assets[path] = asset; }
        }

        public static Object Load(string path)
        {
            lock (s_Assets)
            {
                Object asset;
                return s_Assets.TryGetValue(path, out asset) && asset != null ? asset : null;
            }
        }

        public static Object Load(string path, Type systemTypeInstance)
        {
            Object asset = Load(path);
            return asset != null && systemTypeInstance.IsInstanceOfType(asset) ? asset : null;
        }

        public static T Load<T>(string path) where T : Object { return Load(path, typeof(T)) as T; }

        // Built-in assets are plain holders made on first request (named after the file) and kept.
        public static Object GetBuiltinResource(Type type, string path)
        {
            lock (s_Builtin)
            {
                string key = type.FullName + "|" + path;
                Object asset;
                if (!s_Builtin.TryGetValue(key, out asset) || asset == null)
                {
                    asset = (Object)Activator.CreateInstance(type, true);
                    asset.name = System.IO.Path.GetFileNameWithoutExtension(path);
                    s_Builtin[key] = asset;
                }
                return asset;
            }
        }

        public static T GetBuiltinResource<T>(string path) where T : Object { return (T)GetBuiltinResource(typeof(T), path); }

        // Every live object of the type, active or not.
        public static Object[] FindObjectsOfTypeAll(Type type)
        {
            List<Object> result = new List<Object>();
            foreach (Object o in Object.LiveSnapshot()) if (type.IsInstanceOfType(o)) result.Add(o);
            return result.ToArray();
        }

        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            Object[] all = FindObjectsOfTypeAll(typeof(T));
            T[] result = new T[all.Length];
            for (int i = 0; i < all.Length; i++) result[i] = (T)all[i];
            return result;
        }
    }

    // A full-screen perspective camera: looks along transform.forward, screen size from Screen.
    public sealed class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public int pixelWidth { get { return Screen.width; } }
        public int pixelHeight { get { return Screen.height; } }
        public float aspect { get { return Screen.height > 0 ? (float)Screen.width / Screen.height : 1f; } }

        // The first enabled camera on an active game object tagged "MainCamera".
        public static Camera main
        {
            get
            {
                foreach (Object o in Object.LiveSnapshot())
                {
                    Camera c = o as Camera;
                    if (c != null && c.isActiveAndEnabled && c.CompareTag("MainCamera")) return c;
                }
                return null;
            }
        }

        // x, y in pixels from the bottom-left; z = distance along the view direction.
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float focal = pixelHeight * 0.5f / Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float z = local.z;
            float d = z != 0f ? z : 1E-06f;
            return new Vector3(pixelWidth * 0.5f + local.x * focal / d, pixelHeight * 0.5f + local.y * focal / d, z);
        }
    }
}

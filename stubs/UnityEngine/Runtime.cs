// Stand-in for UnityEngine's runtime services (namespace UnityEngine): Time, Input, KeyCode, Screen, Application,
// Debug, Resources, Camera. Values the engine would produce are driven by the host (HostLoop, Input.HostPress,
// settable Screen size). Plain working replacement written from the plugin's use; not the engine's code.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Time
    {
        public static int frameCount { get; internal set; }
        public static float time { get; internal set; }

        // Host-facing: the step HostLoop.Frame adds to time (default 1/60 s).
        public static float deltaTime { get; set; } = 1f / 60f;
    }

    // Only the keys the plugin and its tests read.
    public enum KeyCode { F5, F6, F7, F8, F9, F10, F11, F12, LeftShift, RightShift, LeftControl, RightControl }

    public static class Input
    {
        private static readonly HashSet<KeyCode> s_Held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_Down = new HashSet<KeyCode>();

        public static bool GetKey(KeyCode key) { return s_Held.Contains(key); }
        public static bool GetKeyDown(KeyCode key) { return s_Down.Contains(key); }

        // Host-facing: a press is "down" during the next HostLoop.Frame and held until released.
        public static void HostPress(KeyCode key)
        {
            if (s_Held.Add(key)) s_Down.Add(key);
        }

        public static void HostRelease(KeyCode key) { s_Held.Remove(key); }

        internal static void EndFrame() { s_Down.Clear(); }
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
    }

    // Writes each message to the console.
    public static class Debug
    {
        public static void LogError(object message) { Console.WriteLine("Error: " + message); }
        public static void LogException(Exception exception) { Console.WriteLine(exception); }
    }

    public static class Resources
    {
        private static readonly Dictionary<string, Object> s_Builtin = new Dictionary<string, Object>();

        // Built-in assets are plain holders made on first request (named after the file) and kept.
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            lock (s_Builtin)
            {
                string key = typeof(T).FullName + "|" + path;
                Object asset;
                if (!s_Builtin.TryGetValue(key, out asset) || asset == null)
                {
                    asset = (Object)Activator.CreateInstance(typeof(T), true);
                    asset.name = System.IO.Path.GetFileNameWithoutExtension(path);
                    s_Builtin[key] = asset;
                }
                return (T)asset;
            }
        }
    }

    // A full-screen perspective camera: looks along transform.forward, screen size from Screen.
    public sealed class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public int pixelWidth { get { return Screen.width; } }
        public int pixelHeight { get { return Screen.height; } }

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

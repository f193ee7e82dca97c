// Stand-in for UnityEngine's asset and drawing types (namespaces UnityEngine, UnityEngine.Rendering): Texture,
// Texture2D, Material, Shader, Mesh, MeshFilter, Renderer, MeshRenderer, Font, Canvas, RectTransformUtility
// and their enums (only the values the plugin names). There is no renderer: each object only holds what is set on it.
// Plain working replacement written from the plugin's use; not the engine's code.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum CompareFunction { Always }
    public enum CullMode { Off }
    public enum ShadowCastingMode { Off }
    public enum LightProbeUsage { Off }
    public enum ReflectionProbeUsage { Off }
}

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 }
    public enum TextureWrapMode { Clamp }
    public enum FilterMode { Bilinear }
    public enum RenderMode { ScreenSpaceOverlay }
    public enum FontStyle { Bold }
    public enum TextAnchor { UpperLeft, MiddleLeft, MiddleCenter }
    public enum HorizontalWrapMode { Overflow }
    public enum VerticalWrapMode { Overflow }

    public class Texture : Object
    {
        protected Texture() { }

        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        private readonly Color[] m_Pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { m_Pixels = new Color[width * height]; }

        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length != m_Pixels.Length) throw new ArgumentException("SetPixels: expected " + m_Pixels.Length + " colors");
            Array.Copy(colors, m_Pixels, colors.Length);
        }

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    // Holds a shader name; Find gives the same holder for the same name. The built-in shaders named
    // below declare the properties the plugin looks for (a material made from one holds them); others declare none.
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> s_Shaders = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, string[]> s_BuiltinProperties = new Dictionary<string, string[]>
        {
            { "Legacy Shaders/Particles/Additive", new[] { "_TintColor", "_MainTex" } },
            { "Sprites/Default", new[] { "_MainTex", "_Color" } },
            { "Unlit/Transparent", new[] { "_MainTex" } },
        };

        internal string[] properties = new string[0];

        private Shader() { }

        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            lock (s_Shaders)
            {
                Shader s;
                if (!s_Shaders.TryGetValue(name, out s) || s == null)
                {
                    s = new Shader();
                    s.name = name;
                    string[] props;
                    if (s_BuiltinProperties.TryGetValue(name, out props)) s.properties = props;
                    s_Shaders[name] = s;
                }
                return s;
            }
        }
    }

    // Holds its shader's property values (colors start white, textures empty, then what is set);
    // HasProperty tells whether one is held.
    public class Material : Object
    {
        private readonly Dictionary<string, object> m_Values = new Dictionary<string, object>();

        public Material(Shader shader)
        {
            this.shader = shader;
            if (shader != null)
                foreach (string p in shader.properties)
                    m_Values[p] = p.EndsWith("Color") ? (object)Color.white : null;
        }

        public Material(Material source)
        {
            shader = source.shader;
            renderQueue = source.renderQueue;
            name = source.name;
            foreach (KeyValuePair<string, object> kv in source.m_Values) m_Values[kv.Key] = kv.Value;
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; }

        public bool HasProperty(string name) { return m_Values.ContainsKey(name); }

        public void SetInt(string name, int value) { m_Values[name] = value; }
        public void SetColor(string name, Color value) { m_Values[name] = value; }
        public Color GetColor(string name) { object v; return m_Values.TryGetValue(name, out v) && v is Color ? (Color)v : default(Color); }
        public void SetTexture(string name, Texture value) { m_Values[name] = value; }
    }

    public sealed class Mesh : Object
    {
        public Vector3[] vertices { get; set; }
        public Vector2[] uv { get; set; }
        public int[] triangles { get; set; }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; }
        public Material sharedMaterial { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; }
        public LightProbeUsage lightProbeUsage { get; set; }
        public ReflectionProbeUsage reflectionProbeUsage { get; set; }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class Font : Object { }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }

    public static class RectTransformUtility
    {
        // Screen-space overlay mapping: the screen point taken into the rect's local space (cam is not used).
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (rect == null) return false;
            localPoint = rect.InverseTransformPoint(new Vector3(screenPoint.x, screenPoint.y, 0f));
            return true;
        }
    }
}

/*
 * Floats a ring marker above the local planet's buildings that QualityData reports at
 * QualityConfig.MaxLevel. Install builds a procedural ring texture and a quad mesh. If a shader is
 * available, it makes a material for pooled world-space quads; otherwise it creates an overlay
 * canvas with a HaloSpriteGraphic. Each Tick gathers those entity ids and computes a lifted marker
 * point, a radius and a camera distance for each. It drops points that are too far away or off
 * screen, lets QualityMath pick up to the configured maximum, and draws them in the chosen mode.
 * Every early exit and every failure calls Hide, so no ring from an earlier tick remains.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.UI;

namespace DSPQualitySystem.Patches
{
    // 最高品質の建物の上に金色のリング（ヘイロー）を浮かべる。
    //   使えるシェーダーがあればワールド空間の四角メッシュで描き、
    //   無ければスクリーン空間スプライト（Overlay Canvas）で描く。
    //   カメラから近い順に最大数まで表示する。建物のレンダラーには触れない。
    internal static class TenPointHalo
    {
        /// <summary>
        /// Dev-mode mark lines are limited to 20 per session.
        /// </summary>
        private const int MarkLogLimit = 20;
        /// <summary>
        /// A summary line is printed on every 300th call of LogEffective. Only ticks that reach the
        /// id collection step make that call.
        /// </summary>
        private const int EffectiveLogEvery = 300;
        private const int TextureSize = 256;
        /// <summary>
        /// Upper bound on pooled world quads. Selections past this index get no quad and are
        /// skipped in DrawWorld.
        /// </summary>
        private const int MaxPoolSize = 256;

        private static readonly List<HaloInstance> Pool = new List<HaloInstance>(64);
        private static readonly List<int> Ids = new List<int>(128);
        /// <summary>
        /// CandidateIds, Positions, Tops, Distances and Radii are parallel lists: index i in each
        /// describes the same candidate. _selected stores these indices.
        /// </summary>
        private static readonly List<int> CandidateIds = new List<int>(128);
        private static readonly List<UnityEngine.Vector3> Positions = new List<UnityEngine.Vector3>(128);
        private static readonly List<UnityEngine.Vector3> Tops = new List<UnityEngine.Vector3>(128);
        private static readonly List<float> Distances = new List<float>(128);
        private static readonly List<float> Radii = new List<float>(128);
        private static readonly List<HaloSprite> Sprites = new List<HaloSprite>(64);
        /// <summary>
        /// Both arrays start with 256 entries and are only grown by EnsureBuffers, never shrunk.
        /// </summary>
        private static int[] _selected = new int[MaxPoolSize];
        private static float[] _distanceBuffer = new float[MaxPoolSize];

        private static bool _installed;
        private static string _reason;

        private static Transform _root;
        private static Texture2D _texture;
        private static Mesh _quadMesh;
        private static Material _materialTemplate;
        /// <summary>
        /// Name of the shader in use, or screenspace in the fallback. It is shown in the logs and
        /// in Describe.
        /// </summary>
        private static string _shaderName = "screenspace";

        /// <summary>
        /// Chosen once in Install: true means the overlay canvas path, false means pooled world
        /// quads.
        /// </summary>
        private static bool _screenSpace;
        private static Canvas _canvas;
        private static HaloSpriteGraphic _graphic;

        /// <summary>
        /// _marked and _visible hold the counts from the last draw for the periodic log. Hide
        /// resets both to 0.
        /// </summary>
        private static int _marked;
        private static int _visible;
        private static long _tickCounter;
        private static int _markLogCount;
        private static bool _disabledLogged;
        private static bool _tickWarned;
        private static bool _projectionLogged;

        /// <summary>
        /// Shared with HaloSpriteGraphic, which draws with the same texture in the canvas path.
        /// </summary>
        internal static Texture2D RingTexture { get { return _texture; } }

        private static UnityEngine.Texture2D BuildRingTexture()
        {
            Texture2D texture = new Texture2D(TextureSize, TextureSize, UnityEngine.TextureFormat.RGBA32, false);
            texture.name = "DSPQualitySystem.HaloRing";
            texture.wrapMode = UnityEngine.TextureWrapMode.Clamp;
            texture.filterMode = UnityEngine.FilterMode.Bilinear;

            UnityEngine.Color haloColor = HaloColor;
            UnityEngine.Color[] pixels = new UnityEngine.Color[TextureSize * TextureSize];
            float center = TextureSize * 0.5f;
            for (int y = 0; y < TextureSize; y++)
            {
                for (int x = 0; x < TextureSize; x++)
                {
                    // Pixel centers map to the range -1 to 1 across the texture, so distance is 0
                    // at the middle and 1 at each edge midpoint. With 256 px, x = 0 gives (0.5 -
                    // 128) / 128 ≈ -0.996.
                    float dx = (x + 0.5f - center) / center;
                    float dy = (y + 0.5f - center) / center;
                    float distance = UnityEngine.Mathf.Sqrt(dx * dx + dy * dy);
                    float alpha = QualityMath.HaloAlphaAt(distance);

                    // Every pixel carries the same RGB and only alpha varies, so the ring's shape
                    // comes from transparency alone.
                    pixels[y * TextureSize + x] = new UnityEngine.Color(haloColor.r, haloColor.g, haloColor.b, alpha);
                }
            }

            texture.SetPixels(pixels);
            texture.Apply(false, false);
            return texture;
        }

        private static UnityEngine.Mesh BuildQuadMesh()
        {
            // 頂点・UV・三角形の配置は QualityMath.HaloQuadLayout が決める。
            UnityEngine.Mesh mesh = new UnityEngine.Mesh();
            mesh.name = "DSPQualitySystem.HaloQuad";

            float[] vertices;
            float[] uv;
            int[] triangles;
            // The layout arrays are flat, with three floats per vertex and two per UV. They are
            // read here as exactly four vertices.
            QualityMath.HaloQuadLayout(out vertices, out uv, out triangles);

            UnityEngine.Vector3[] meshVertices = new UnityEngine.Vector3[4];
            for (int i = 0; i < 4; i++)
            {
                meshVertices[i] = new UnityEngine.Vector3(vertices[i * 3], vertices[i * 3 + 1], vertices[i * 3 + 2]);
            }

            UnityEngine.Vector2[] meshUv = new UnityEngine.Vector2[4];
            for (int i = 0; i < 4; i++)
            {
                meshUv[i] = new UnityEngine.Vector2(uv[i * 2], uv[i * 2 + 1]);
            }

            mesh.vertices = meshVertices;
            mesh.uv = meshUv;
            mesh.triangles = triangles;
            return mesh;
        }

        internal static UnityEngine.Color HaloColor
        {
            get
            {
                float r;
                float g;
                float b;
                float a;
                // The setting is re-parsed on every read, so a changed color takes effect on the
                // next draw. The three-argument fallback Color has alpha 1.
                if (!QualityMath.TryParseHexColor(QualityConfig.HaloColorHex, out r, out g, out b, out a))
                {
                    return new UnityEngine.Color(1f, 0.8235294f, 0.2901961f); // #FFD24A 既定
                }

                return new UnityEngine.Color(r, g, b, a);
            }
        }

        public static bool Installed
        {
            get { return _installed; }
        }

        public static void Install(UnityEngine.GameObject host)
        {
            // Install is one-shot once it succeeds. A failed call leaves _installed false, so
            // Install can run again.
            if (_installed)
            {
                return;
            }

            if (host == null)
            {
                _reason = "plugin host object is null";
                return;
            }

            try
            {
                GameObject root = new GameObject("DSPQualitySystem.HaloRoot");
                root.transform.SetParent(host.transform, false);
                _root = root.transform;

                _texture = BuildRingTexture();
                _quadMesh = BuildQuadMesh();

                // 加算系シェーダーを優先して探し、見つからなければスクリーン空間スプライトへ縮退する。
                Shader shader = null;
                // The shaders are tried in this order, and the first one found wins.
                string[] shaderNames = new string[] { "Legacy Shaders/Particles/Additive", "Sprites/Default", "Unlit/Transparent" };
                for (int i = 0; i < shaderNames.Length; i++)
                {
                    Shader found = Shader.Find(shaderNames[i]);
                    if (found != null)
                    {
                        shader = found;
                        _shaderName = shaderNames[i];
                        break;
                    }
                }

                if (shader != null)
                {
                    _materialTemplate = new Material(shader);
                    _materialTemplate.name = "DSPQualitySystem.Halo";
                    if (_materialTemplate.HasProperty("_MainTex"))
                    {
                        _materialTemplate.SetTexture("_MainTex", _texture);
                    }

                    // Queue 3100 sorts after Unity's default transparent queue of 3000, so halos
                    // draw after ordinary transparent geometry.
                    _materialTemplate.renderQueue = 3100;
                    // Each property is set only if the shader exposes it. Depth writes are turned
                    // off, the depth test is set to Always so rings are not hidden by geometry,
                    // and culling is turned off so either face renders.
                    if (_materialTemplate.HasProperty("_ZWrite"))
                    {
                        _materialTemplate.SetInt("_ZWrite", 0);
                    }

                    if (_materialTemplate.HasProperty("_ZTest"))
                    {
                        _materialTemplate.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);
                    }

                    if (_materialTemplate.HasProperty("_Cull"))
                    {
                        _materialTemplate.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
                    }

                    _screenSpace = false;
                }
                else
                {
                    _screenSpace = true;
                    _shaderName = "screenspace";

                    GameObject canvasObject = new GameObject("DSPQualitySystem.HaloCanvas");
                    canvasObject.transform.SetParent(host.transform, false);
                    _canvas = canvasObject.AddComponent<Canvas>();
                    _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                    // An Overlay canvas with sorting order -999 draws beneath overlay canvases
                    // with a higher order.
                    _canvas.sortingOrder = -999;

                    GameObject meshObject = new GameObject("HaloMesh");
                    meshObject.transform.SetParent(canvasObject.transform, false);
                    // The rect stretches over the whole canvas with its pivot at the bottom-left
                    // corner. This is the space that local sprite coordinates from DrawScreenSpace
                    // land in.
                    RectTransform rect = meshObject.AddComponent<RectTransform>();
                    rect.anchorMin = Vector2.zero;
                    rect.anchorMax = Vector2.one;
                    rect.pivot = Vector2.zero;
                    rect.offsetMin = Vector2.zero;
                    rect.offsetMax = Vector2.zero;
                    rect.localScale = Vector3.one;

                    _graphic = meshObject.AddComponent<HaloSpriteGraphic>();
                    // Setting raycastTarget to false keeps the full-screen graphic from catching
                    // UI clicks.
                    _graphic.raycastTarget = false;

                    if (Plugin.Log != null)
                    {
                        Plugin.Log.LogWarning("[QSystem][halo] no suitable shader found, falling back to screen space sprites");
                    }
                }

                _installed = true;
                _reason = null;

                if (Plugin.Log != null)
                {
                    Plugin.Log.LogInfo("[QSystem][halo] armed (max=" + QualityConfig.TenPointHaloMaxClamped
                        + " lift=" + QualityConfig.TenPointHaloLiftClamped.ToString("F1")
                        + " size=" + QualityConfig.TenPointHaloSizeClamped.ToString("F1")
                        + " style=" + QualityConfig.MarkerStyleName
                        + " color=" + QualityConfig.HaloColorHex
                        + " pulse=" + QualityConfig.HaloPulseEnabled
                        + " spin=" + QualityConfig.HaloSpinClamped.ToString("F1")
                        + " shader=" + _shaderName + ")");
                }
            }
            catch (Exception e)
            {
                _installed = false;
                _reason = "install failed: " + e.Message;
                if (Plugin.Log != null)
                {
                    Plugin.Log.LogWarning("[QSystem][halo] NOT ARMED (no golden halo): " + e);
                }
            }
        }

        /// <summary>
        /// One screen-space ring in canvas-local pixels: center, radius, alpha, and spin in
        /// degrees.
        /// </summary>
        internal struct HaloSprite
        {
            public float x;
            public float y;
            public float radius;
            public float alpha;
            public float spin;
        }

        public static void Tick()
        {
            if (!_installed)
            {
                return;
            }

            try
            {
                int maxHaloMarkers = QualityConfig.TenPointHaloMaxClamped;
                // A null master switch counts as off. Hide runs before each early return, so rings
                // from an earlier tick do not linger.
                if (QualityConfig.Enabled == null || !QualityConfig.Enabled.Value || !QualityConfig.HaloArmed || maxHaloMarkers <= 0)
                {
                    Hide();
                    LogDisabledOnce();
                    return;
                }

                PlanetData localPlanet = GameMain.localPlanet;
                if (localPlanet == null || localPlanet.factory == null || localPlanet.id <= 0)
                {
                    Hide();
                    return;
                }

                // Falls back to Unity's main camera when the game camera is not set.
                Camera camera = (GameCamera.main != null) ? GameCamera.main : UnityEngine.Camera.main;
                if (camera == null)
                {
                    Hide();
                    return;
                }

                int targetLevel = QualityConfig.MaxLevel;
                if (targetLevel <= 0)
                {
                    Hide();
                    return;
                }

                // Refills Ids with the local planet's entities at targetLevel. Which entities
                // qualify is decided by QualityData.
                QualityData.CollectFullQualityEntities(localPlanet.id, targetLevel, Ids);
                if (Ids.Count == 0)
                {
                    Hide();
                    LogEffective();
                    return;
                }

                EntityData[] entityPool = localPlanet.factory.entityPool;
                if (entityPool == null)
                {
                    Hide();
                    return;
                }

                float screenWidth = UnityEngine.Screen.width;
                float screenHeight = UnityEngine.Screen.height;
                // Lift and size are the clamped config values. The lift is added along the up
                // vector after the top offset.
                float ringHeight = QualityConfig.TenPointHaloLiftClamped;
                float baseSize = QualityConfig.TenPointHaloSizeClamped;
                float seconds = UnityEngine.Time.time;
                // All animation values come from Time.time, so every ring in a tick shares the
                // same pulse, bob and spin.
                float pulseAlpha = QualityMath.HaloPulseAlpha(seconds, QualityConfig.HaloPulseEnabled);
                float bobOffset = QualityMath.HaloBobOffset(seconds);
                float spinDegrees = QualityMath.HaloSpinDegrees(seconds, QualityConfig.HaloSpinClamped);

                CandidateIds.Clear();
                Positions.Clear();
                Tops.Clear();
                Distances.Clear();
                Radii.Clear();
                for (int i = 0; i < Ids.Count; i++)
                {
                    int id = Ids[i];
                    // Id 0 and ids past the end of the pool are skipped.
                    if (id <= 0 || id >= entityPool.Length)
                    {
                        continue;
                    }

                    EntityData entity = entityPool[id];
                    // A slot whose stored id differs from its index, or whose protoId is not
                    // positive, is skipped.
                    if (entity.id != id || entity.protoId <= 0)
                    {
                        continue;
                    }

                    ItemProto proto = LDB.items.Select(entity.protoId);
                    if (proto == null)
                    {
                        continue;
                    }

                    PrefabDesc desc = proto.prefabDesc;
                    Vector3 center = entity.pos;
                    // Fallback box for prefabs without a selection size. Each axis is replaced
                    // only by a size above 0.01.
                    float width = 4f;
                    float depth = 3f;
                    float height = 4f;
                    if (desc != null)
                    {
                        // selectCenter is rotated by the entity's rotation before it offsets the
                        // position.
                        center = center + (entity.rot * desc.selectCenter);
                        if (desc.selectSize.x > 0.01f)
                        {
                            width = desc.selectSize.x;
                        }
                        if (desc.selectSize.y > 0.01f)
                        {
                            depth = desc.selectSize.y;
                        }
                        if (desc.selectSize.z > 0.01f)
                        {
                            height = desc.selectSize.z;
                        }
                        if (width < 0.01f && height < 0.01f && desc.roughRadius > 0.01f)
                        {
                            width = desc.roughRadius * 2f;
                            height = desc.roughRadius * 2f;
                        }
                    }

                    // 建物の天頂から地表の法線方向へ持ち上げた位置にリングを置く。
                    Vector3 normal = (entity.pos.sqrMagnitude > 0.0001f) ? entity.pos.normalized : Vector3.up;
                    // The direction from the world origin to the entity serves as the up vector,
                    // and half of selectSize.y along it gives the top. For example, depth 3, lift
                    // 2 and bob 0.1 put markerTop 1.5 and markerPos 3.6 above the center.
                    Vector3 markerTop = center + normal * (depth * 0.5f);
                    Vector3 markerPos = markerTop + normal * (ringHeight + bobOffset);
                    float distance = Vector3.Distance(camera.transform.position, markerPos);
                    // Candidates beyond QualityMath.HaloMaxDrawDistance are dropped before
                    // projection.
                    if (distance > QualityMath.HaloMaxDrawDistance)
                    {
                        continue;
                    }

                    Vector3 screen = camera.WorldToScreenPoint(markerPos);
                    // z <= 0 means the point is behind the camera. Points outside the screen
                    // rectangle are dropped too, so a ring whose center lies just off screen is
                    // not drawn.
                    if (screen.z <= 0 || screen.x < 0 || screen.y < 0 || screen.x > screenWidth || screen.y > screenHeight)
                    {
                        continue;
                    }

                    CandidateIds.Add(id);
                    Positions.Add(markerPos);
                    Tops.Add(markerTop);
                    Distances.Add(distance);
                    // The radius comes from the footprint width and height together with the
                    // configured base size.
                    Radii.Add(QualityMath.HaloRadius(width, height, baseSize));
                }

                if (CandidateIds.Count == 0)
                {
                    Hide();
                    LogEffective();
                    return;
                }

                // The selection buffers must hold one slot per candidate.
                EnsureBuffers(CandidateIds.Count);

                for (int i = 0; i < CandidateIds.Count; i++)
                {
                    _distanceBuffer[i] = Distances[i];
                }

                // Returns how many entries were written into _selected. Each entry is an index
                // into the candidate lists.
                int selected = QualityMath.SelectHaloTargets(_distanceBuffer, CandidateIds.Count, maxHaloMarkers, _selected);

                if (selected <= 0)
                {
                    Hide();
                    LogEffective();
                    return;
                }

                if (_screenSpace)
                {
                    DrawScreenSpace(camera, selected, pulseAlpha, spinDegrees);
                }
                else
                {
                    DrawWorld(camera, selected, pulseAlpha, spinDegrees);
                }

                _marked = selected;
                LogMarks(selected, pulseAlpha, ringHeight);
                LogEffective();
            }
            catch (Exception e)
            {
                // Any exception hides all rings. Only the first is logged; later failures are
                // silent.
                Hide();
                if (!_tickWarned)
                {
                    _tickWarned = true;
                    if (Plugin.Log != null)
                    {
                        Plugin.Log.LogWarning("[QSystem][halo] tick failed, halo disabled this session: " + e);
                    }
                }
            }
        }

        public static string Describe()
        {
            if (!_installed)
            {
                return "halo NOT ARMED (no golden ring, reason: " + (_reason ?? "not installed") + ")";
            }

            if (QualityConfig.Enabled == null || !QualityConfig.Enabled.Value)
            {
                return "halo armed but disabled by config (enabled=false)";
            }

            if (!QualityConfig.HaloArmed)
            {
                return "halo armed but disabled by config (tenPointMarkerStyle=" + QualityConfig.MarkerStyleName
                    + ", tenPointHalo=" + (QualityConfig.TenPointHalo == null || QualityConfig.TenPointHalo.Value) + ")";
            }

            int maxHaloMarkers = QualityConfig.TenPointHaloMaxClamped;
            if (maxHaloMarkers <= 0)
            {
                return "halo armed but disabled by config (tenPointHaloMax=0)";
            }

            return "halo armed (ring above 10-point buildings: style=" + QualityConfig.MarkerStyleName
                + " max=" + maxHaloMarkers
                + " lift=" + QualityConfig.TenPointHaloLiftClamped.ToString("F1")
                + " size=" + QualityConfig.TenPointHaloSizeClamped.ToString("F1")
                + " color=" + QualityConfig.HaloColorHex
                + " pulse=" + QualityConfig.HaloPulseEnabled
                + " spin=" + QualityConfig.HaloSpinClamped.ToString("F1")
                + " shader=" + _shaderName + ", nearest first; building renderers untouched)";
        }

        private static void LogMarks(int selected, float pulse, float haloLiftForLog)
        {
            if (_markLogCount >= MarkLogLimit || !QualityConfig.DevMode || Plugin.Log == null)
            {
                return;
            }

            // Logs at most 20 marks over the whole session, and only in DevMode.
            for (int i = 0; i < selected && _markLogCount < MarkLogLimit; i++)
            {
                int candidate = _selected[i];
                Plugin.Log.LogInfo("[QSystem][halo] mark eid=" + CandidateIds[candidate]
                    + " world=" + Positions[candidate].ToString("F1")
                    + " top=" + Tops[candidate].ToString("F1")
                    + " lift=" + haloLiftForLog.ToString("F1")
                    + " dist=" + Distances[candidate].ToString("F1")
                    + " radius=" + Radii[candidate].ToString("F2")
                    + " alpha=" + pulse.ToString("F2"));
                _markLogCount++;
            }
        }

        private static void LogProjectionOnce(UnityEngine.Rect canvasRect)
        {
            if (_projectionLogged)
            {
                // Logged once per session, on the first screen-space draw.
                return;
            }

            _projectionLogged = true;
            if (Plugin.Log == null)
            {
                return;
            }

            Plugin.Log.LogInfo("[QSystem][halo] projection: screen=" + UnityEngine.Screen.width + "x" + UnityEngine.Screen.height
                + " canvas=" + canvasRect.width.ToString("F0") + "x" + canvasRect.height.ToString("F0"));
        }

        private static void LogEffective()
        {
            // _tickCounter counts calls of this method, not frames. For example, the 300th and
            // 600th calls print marked and visible.
            _tickCounter++;
            if ((_tickCounter % EffectiveLogEvery) != 0L || Plugin.Log == null)
            {
                return;
            }

            Plugin.Log.LogInfo("[QSystem][halo] marked=" + _marked + " visible=" + _visible + " max=" + QualityConfig.TenPointHaloMaxClamped);
        }

        private static void LogDisabledOnce()
        {
            if (_disabledLogged || Plugin.Log == null)
            {
                return;
            }

            _disabledLogged = true;
            // Names the max setting when it is 0. Otherwise one combined message covers the other
            // off switches.
            string why = (QualityConfig.TenPointHaloMaxClamped <= 0)
                ? "tenPointHaloMax=0"
                : "tenPointMarkerStyle=" + QualityConfig.MarkerStyleName + " / tenPointHalo=false (or master enabled=false)";
            Plugin.Log.LogInfo("[QSystem][halo] hidden (" + why + ")");
        }

        private static void DrawWorld(UnityEngine.Camera camera, int selected, float pulse, float spin)
        {
            _visible = 0;
            // Each quad takes the camera's rotation and then spins about its own Z axis, so it
            // turns with the view.
            UnityEngine.Quaternion cameraRotation = camera.transform.rotation;
            UnityEngine.Color color = HaloColor;
            color.a = pulse;

            for (int i = 0; i < selected; i++)
            {
                int candidate = _selected[i];
                // Slot i maps to pool entry i. A null means the pool is full or no quad could be
                // made, and that ring is skipped.
                HaloInstance instance = GetInstance(i);
                if (instance == null || instance.go == null)
                {
                    continue;
                }

                instance.used = true;
                instance.go.SetActive(true);
                instance.go.transform.position = Positions[candidate];
                instance.go.transform.rotation = cameraRotation * UnityEngine.Quaternion.Euler(0f, 0f, spin);
                float worldSize = Radii[candidate] * 2f;
                // The scale is the diameter, twice the radius from Radii.
                instance.go.transform.localScale = new UnityEngine.Vector3(worldSize, worldSize, worldSize);
                // Every drawn quad gets the same color, with alpha set to the pulse value.
                ApplyColor(instance.material, color);
                instance.renderer.enabled = true;
                _visible++;
            }

            // Quads not marked used in this tick are deactivated, and all used flags are then
            // cleared for the next tick.
            RecycleUnused();
            // The world path keeps the overlay canvas hidden.
            EnsureGraphicHidden();
        }

        private static void DrawScreenSpace(UnityEngine.Camera camera, int selected, float pulse, float spin)
        {
            if (_graphic == null)
            {
                Hide();
                return;
            }

            // canvasRect is used only for the one-time projection log. Sprite placement goes
            // through the rect transform below.
            Rect canvasRect = (_graphic.rectTransform != null)
                ? _graphic.rectTransform.rect
                : new Rect(0f, 0f, UnityEngine.Screen.width, UnityEngine.Screen.height);
            // A canvas rect 1 px wide or high, or smaller, is replaced by the full screen size.
            if (canvasRect.width <= 1f || canvasRect.height <= 1f)
            {
                canvasRect = new Rect(0f, 0f, UnityEngine.Screen.width, UnityEngine.Screen.height);
            }

            LogProjectionOnce(canvasRect);

            Sprites.Clear();

            float screenWidth = UnityEngine.Screen.width;
            float screenHeight = UnityEngine.Screen.height;
            for (int i = 0; i < selected; i++)
            {
                int candidate = _selected[i];
                UnityEngine.Vector3 screen = camera.WorldToScreenPoint(Positions[candidate]);
                if (screen.z <= 0)
                {
                    continue;
                }

                float localX;
                float localY;
                // Maps the point from the camera's pixel size to the full screen size before the
                // canvas conversion.
                QualityMath.CameraPixelsToScreen(screen.x, screen.y, camera.pixelWidth, camera.pixelHeight,
                    (int)screenWidth, (int)screenHeight, out localX, out localY);
                UnityEngine.Vector2 local;
                // A null camera is what RectTransformUtility expects for an Overlay canvas. The
                // result is relative to the graphic's bottom-left pivot.
                UnityEngine.RectTransformUtility.ScreenPointToLocalPointInRectangle(_graphic.rectTransform, new UnityEngine.Vector2(localX, localY), null, out local);
                float pixelRadius = QualityMath.HaloPixelRadius(Radii[candidate], Distances[candidate], screenHeight, camera.fieldOfView);
                // A radius of 0.5 px or less, which makes a ring at most one pixel across, is
                // skipped.
                if (pixelRadius <= 0.5f)
                {
                    continue;
                }

                HaloSprite sprite;
                sprite.x = local.x;
                sprite.y = local.y;
                sprite.radius = pixelRadius;
                sprite.alpha = pulse;
                sprite.spin = spin;
                Sprites.Add(sprite);
            }

            _visible = Sprites.Count;
            // The graphic copies the list, so Sprites can be cleared on the next tick.
            _graphic.SetSprites(Sprites);
            EnsureGraphicVisible(_visible > 0);
            // No world quad is marked used in this path, so this deactivates any quads left over
            // from world drawing.
            RecycleUnused();
        }

        private static void ApplyColor(UnityEngine.Material material, UnityEngine.Color color)
        {
            if (material == null)
            {
                return;
            }

            // Both color properties are set when present, because the candidate shaders name their
            // tint differently.
            if (material.HasProperty("_Color"))
            {
                material.SetColor("_Color", color);
            }

            if (material.HasProperty("_TintColor"))
            {
                material.SetColor("_TintColor", color);
            }
        }

        private static HaloInstance GetInstance(int slot)
        {
            // The pool grows lazily up to the requested slot and stops at MaxPoolSize.
            while (Pool.Count <= slot)
            {
                if (Pool.Count >= MaxPoolSize)
                {
                    break;
                }

                HaloInstance instance = CreateInstance();
                if (instance == null)
                {
                    // Returns null without growing when an instance cannot be made, for example in
                    // the canvas path, where no material template exists.
                    return null;
                }

                Pool.Add(instance);
            }

            return slot < Pool.Count ? Pool[slot] : null;
        }

        private static HaloInstance CreateInstance()
        {
            if (_root == null || _quadMesh == null || _materialTemplate == null)
            {
                return null;
            }

            GameObject go = new GameObject("HaloQuad");
            go.transform.SetParent(_root, false);
            MeshFilter filter = go.AddComponent<MeshFilter>();
            filter.sharedMesh = _quadMesh;

            MeshRenderer renderer = go.AddComponent<MeshRenderer>();
            // Each quad gets its own copy of the material, so ApplyColor on one quad does not
            // recolor the others. Assigning the copy through sharedMaterial avoids a further copy
            // by Unity.
            UnityEngine.Material material = new UnityEngine.Material(_materialTemplate);
            material.name = "DSPQualitySystem.HaloInstance";
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            // New quads start inactive until DrawWorld places them.
            go.SetActive(false);

            HaloInstance halo = new HaloInstance();
            halo.go = go;
            halo.renderer = renderer;
            halo.material = material;
            return halo;
        }

        private static void RecycleUnused()
        {
            for (int i = 0; i < Pool.Count; i++)
            {
                HaloInstance instance = Pool[i];
                if (instance == null || instance.go == null)
                {
                    continue;
                }

                if (!instance.used)
                {
                    if (instance.go.activeSelf)
                    {
                        instance.go.SetActive(false);
                    }
                }
                instance.used = false;
            }
        }

        private static void EnsureGraphicVisible(bool visible)
        {
            if (_canvas == null)
            {
                return;
            }

            // SetActive is called only when the state changes.
            if (_canvas.gameObject.activeSelf != visible)
            {
                _canvas.gameObject.SetActive(visible);
            }
        }

        private static void EnsureGraphicHidden()
        {
            if (_canvas != null && _canvas.gameObject.activeSelf)
            {
                _canvas.gameObject.SetActive(false);
            }
        }

        private static void Hide()
        {
            // Pending sprites in the graphic are left as they are; hiding the canvas removes them
            // from view.
            _marked = 0;
            _visible = 0;

            for (int i = 0; i < Pool.Count; i++)
            {
                HaloInstance instance = Pool[i];
                if (instance != null && instance.go != null && instance.go.activeSelf)
                {
                    instance.go.SetActive(false);
                }
            }

            EnsureGraphicHidden();
        }

        private static void EnsureBuffers(int count)
        {
            // Buffers only ever grow. For example, a tick with 300 candidates replaces both arrays
            // with 300-entry ones.
            if (_distanceBuffer.Length < count)
            {
                _distanceBuffer = new float[count];
            }

            if (_selected.Length < count)
            {
                _selected = new int[count];
            }
        }

        /// <summary>
        /// A pooled world quad with its own renderer and material. used marks that DrawWorld placed
        /// it in the current tick.
        /// </summary>
        private sealed class HaloInstance
        {
            public GameObject go;
            public MeshRenderer renderer;
            public UnityEngine.Material material;
            public bool used;
        }
    }

    /// <summary>
    /// Draws all pending rings as one canvas mesh, using the ring texture.
    /// </summary>
    internal sealed class HaloSpriteGraphic : MaskableGraphic
    {
        /// <summary>
        /// Static, so every instance of the graphic shares the same pending list.
        /// </summary>
        private static readonly List<TenPointHalo.HaloSprite> Pending = new List<TenPointHalo.HaloSprite>(64);

        public void SetSprites(List<TenPointHalo.HaloSprite> sprites)
        {
            Pending.Clear();
            if (sprites != null && sprites.Count > 0)
            {
                Pending.AddRange(sprites);
            }

            // Marks the mesh dirty so the UI system rebuilds it through OnPopulateMesh.
            SetVerticesDirty();
        }

        /// <summary>
        /// Overriding mainTexture makes the canvas render the mesh with the ring texture instead of
        /// the default white one.
        /// </summary>
        public override UnityEngine.Texture mainTexture
        {
            get { return TenPointHalo.RingTexture; }
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();

            if (TenPointHalo.RingTexture == null)
            {
                return;
            }

            // The color is re-read on each rebuild: RGB comes from the setting, and alpha comes
            // from each sprite.
            UnityEngine.Color baseColor = TenPointHalo.HaloColor;
            for (int i = 0; i < Pending.Count; i++)
            {
                TenPointHalo.HaloSprite sprite = Pending[i];
                float radians = sprite.spin * UnityEngine.Mathf.Deg2Rad;
                float cos = UnityEngine.Mathf.Cos(radians);
                float sin = UnityEngine.Mathf.Sin(radians);
                UnityEngine.Color color = new UnityEngine.Color(baseColor.r, baseColor.g, baseColor.b, sprite.alpha);

                float radius = sprite.radius;
                // Corners run counter-clockwise from the bottom-left, matching the UV corners
                // below.
                UnityEngine.Vector2[] points = new UnityEngine.Vector2[]
                {
                    new UnityEngine.Vector2(-radius, -radius),
                    new UnityEngine.Vector2(radius, -radius),
                    new UnityEngine.Vector2(radius, radius),
                    new UnityEngine.Vector2(-radius, radius),
                };
                UnityEngine.Vector2[] uv = new UnityEngine.Vector2[]
                {
                    new UnityEngine.Vector2(0f, 0f),
                    new UnityEngine.Vector2(1f, 0f),
                    new UnityEngine.Vector2(1f, 1f),
                    new UnityEngine.Vector2(0f, 1f),
                };

                int start = vh.currentVertCount;
                for (int p = 0; p < 4; p++)
                {
                    // Rotates each corner about the sprite center. With spin 90, the corner (r,
                    // -r) becomes (r, r).
                    float rotatedX = (points[p].x * cos) - (points[p].y * sin);
                    float rotatedY = (points[p].x * sin) + (points[p].y * cos);
                    vh.AddVert(new UnityEngine.Vector3(sprite.x + rotatedX, sprite.y + rotatedY, 0f), color, (UnityEngine.Vector4)uv[p]);
                }
                // Two triangles, 0-1-2 and 2-3-0, cover the quad.
                vh.AddTriangle(start, start + 1, start + 2);
                vh.AddTriangle(start + 2, start + 3, start);
            }
        }
    }
}

/*
 * Builds and drives one checkbox row in the splitter window that shows and changes the
 * quality-first setting of the splitter on display. Attach builds the row once and reuses it
 * across openings until Unity destroys it, then calls Sync. Build chooses a host transform, lays
 * out the row, tries to clone a vanilla UIToggle and falls back to a plain uGUI toggle, then adds
 * the label and the change listener. Sync copies the stored setting onto the toggle, the label and
 * the fallback colour, raising _suppress so the echo is not saved back. A click goes through
 * OnToggleChanged, which stores the value and refreshes title and row. All state is static and
 * shared by every splitter window.
 */
using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

// The "quality first" checkbox row in the splitter window. The row is built from the
// _OnOpen postfix, under the title text's parent when there is a separate title bar,
// else under windowTrans. The box is a clone of a vanilla UIToggle when one is found,
// else a plain uGUI toggle. The setting itself lives in QualityData.
namespace DSPQualitySystem.Patches
{
    internal static class SplitterPriorityUi
    {
        private const string Tag = "[QSystem][splitters] ";

        // ------ checkbox row, anchored under the title line ---------------
        private const string RowName = "QSystemSplitterQualityRow";
        private const string BoxName = "QSystemSplitterQualityToggle";
        private const string LabelName = "QSystemSplitterQualityLabel";
        /// <summary>
        /// Sizes and offsets are in the host's local UI units. The row is 214 wide, and the 18-unit
        /// box sits 6 in from its left edge. The label starts at 30, which leaves a 6-unit gap
        /// after the box (6 + 18 = 24) and ends at 206, 8 short of the row's right edge.
        /// </summary>
        private const float RowWidth = 214f;
        private const float RowHeight = 28f;
        private const float RowLeft = 12f;
        /// <summary>
        /// Negative because the row is pivoted at its top-left and extends downward: -62 places its
        /// top edge 62 units below the host's top.
        /// </summary>
        private const float RowTop = -62f;
        private const float BoxSize = 18f;
        private const float BoxLeft = 6f;
        private const float LabelLeft = 30f;
        private const float LabelWidth = 176f;
        private const int LabelFontSize = 15;

        /// <summary>
        /// True while the row exists and the handles below point into it. Attach clears it when the
        /// row has been destroyed.
        /// </summary>
        private static bool _built;
        private static bool _cloneUsed;       // the vanilla toggle clone was used instead of the fallback
        /// <summary>
        /// Counts user clicks for Describe and the click log only.
        /// </summary>
        private static int _clicks;
        /// <summary>
        /// Raised while Sync writes isOn, so the onValueChanged callback that write triggers is not
        /// taken for a user click.
        /// </summary>
        private static bool _suppress;
        /// <summary>
        /// The window last synced. OnToggleChanged, ResolveFont and ResolveLabelColor read it, so
        /// it stays null until the first Sync.
        /// </summary>
        private static UISplitterWindow _window;
        private static GameObject _row;
        private static Toggle _toggle;        // interactable checkbox: vanilla clone or uGUI fallback
        private static UIToggle _vanilla;     // the vanilla clone component (null on fallback)
        /// <summary>
        /// Set only on the fallback path. Sync recolours it because the fallback toggle has no
        /// transition and no checkmark of its own.
        /// </summary>
        private static Image _fallbackBg;
        private static Text _label;
        /// <summary>
        /// RGBA in the 0 to 1 range. The row backing is 75% opaque, and the on and off colours
        /// apply only to the fallback box.
        /// </summary>
        private static readonly Color RowBgColor = new Color(0.05f, 0.1f, 0.15f, 0.75f);
        private static readonly Color BoxOnColor = new Color(0.32f, 0.72f, 0.42f, 1f);
        private static readonly Color BoxOffColor = new Color(0.2f, 0.22f, 0.24f, 1f);
        /// <summary>
        /// _reason and _sourceName feed only Describe and the build log.
        /// </summary>
        private static string _reason = "not built";
        private static string _sourceName = "none";

        internal static bool Built { get { return _built; } }

        internal static string Describe()
        {
            if (!_built) return "checkbox NOT BUILT (" + _reason + ")";
            return "in-window checkbox built via " + (_cloneUsed
                ? "cloned UIToggle '" + _sourceName + "'"
                : "uGUI fallback") + " (clicks=" + _clicks + ")";
        }

        internal static void Attach(UISplitterWindow window)
        {
            try
            {
                if (!SplitterPriority.Armed || window == null) return;
                // A destroyed row leaves stale handles; drop them and rebuild against the live window.
                if (_built && _row == null)
                {
                    _built = false;
                    _toggle = null;
                    _vanilla = null;
                    _label = null;
                    _fallbackBg = null;
                    _reason = "row destroyed";
                }
                // A failed Build leaves _built false, so the next window open tries again.
                if (!_built) _built = Build(window);
                Sync(window);
            }
            catch (Exception e) { QualityEnv.WarnOnce("splitters.ui.attach", e); }
        }

        // Mirror the stored setting of the window's splitter onto the row.
        internal static void Sync(UISplitterWindow window)
        {
            try
            {
                if (!_built || _row == null || window == null) return;
                // Remembers the window for the click handler and for the font and colour lookups.
                _window = window;
                int planetId, entityId;
                bool on;
                bool entityKeyed = SplitterPriority.TryGetCurrentSplitter(window, out planetId,
                    out entityId, out on);
                // Visibility is decided before the early return. An unresolved splitter can still
                // hide the row, while the toggle keeps its previous state.
                bool visible = QualityMath.SplitterToggleVisible(true, entityKeyed);
                if (_row.activeSelf != visible) _row.SetActive(visible);
                if (!entityKeyed) return;
                // Setting isOn on a uGUI Toggle fires onValueChanged when the value changes. Both
                // run in the same call, so the flag is already down again when Sync returns.
                _suppress = true;
                if (_toggle != null) _toggle.isOn = on;
                _suppress = false;
                if (_label != null)
                {
                    // The cloned box keeps one fixed caption. The fallback label takes its text
                    // from SplitterToggleLabel with the current state.
                    _label.text = _cloneUsed ? "品质优先 / Quality First" :
                        QualityMath.SplitterToggleLabel(on);
                    Color tc = ResolveLabelColor();
                    // Example: a white title colour gives (1, 1, 1, 1) when on and (0.82, 0.82,
                    // 0.82, 0.95) when off.
                    _label.color = on ? new Color(tc.r, tc.g, tc.b, 1f) : new Color(tc.r * 0.82f,
                        tc.g * 0.82f, tc.b * 0.82f, 0.95f);
                }
                if (_fallbackBg != null) _fallbackBg.color = on ? BoxOnColor : BoxOffColor;
            }
            catch (Exception e) { QualityEnv.WarnOnce("splitters.ui.sync", e); }
        }

        // ---------------------------------------------------------------------
        private static bool Build(UISplitterWindow window)
        {
            // The listener is attached last, after the fallback's isOn = false write and the clone
            // set-up, so building fires nothing into QualityData. Build still returns true when
            // neither toggle could be made, and the row then shows only its backing and label.
            try
            {
                bool viaTitle;
                Transform host = ResolveHost(window, out viaTitle);
                if (host == null) { _reason = "no host transform"; return false; }
                var rowGo = new GameObject(RowName, typeof(RectTransform));
                rowGo.transform.SetParent(host, false);
                ApplyRowLayout(rowGo.transform as RectTransform, viaTitle);
                AddRowBackground(rowGo);
                _row = rowGo;
                _cloneUsed = TryAddVanillaToggle(rowGo.transform);
                if (_toggle == null) AddFallbackToggle(rowGo);
                _label = CreateLabel(rowGo.transform);
                if (_toggle != null) _toggle.onValueChanged.AddListener(OnToggleChanged);
                _built = true;
                _reason = "built";
                // The logged position repeats the values in ApplyRowLayout by hand, so both must
                // be changed together.
                QualityEnv.LogInfo("[QSystem][splitters] in-window checkbox built: " +
                    (_cloneUsed ? "cloned UIToggle '" + _sourceName + "'" : "uGUI fallback") +
                    " under '" + host.name + "' via=" + (viaTitle ? "title-parent" : "windowTrans") +
                    " anchorMin=anchorMax=(0,1) pivot=(0,1) anchoredPosition=(" + (viaTitle ? RowLeft : 18f) +
                    "," + (viaTitle ? RowTop : -64f) + ") size=(" + RowWidth + "," + RowHeight +
                    ") font=" + LabelFontSize + " labelLeft=" + LabelLeft);
                return true;
            }
            catch (Exception e)
            {
                _reason = "EXCEPTION " + e.GetType().Name;
                QualityEnv.WarnOnce("splitters.ui.build", e);
                return false;
            }
        }

        private static Transform ResolveHost(UISplitterWindow window, out bool viaTitle)
        {
            // A title bar becomes the host only when titleText has a parent other than the
            // window's own transform. A null title, a null parent, a shared transform or an
            // exception all fall back to windowTrans, or to the window transform when windowTrans
            // is null.
            viaTitle = false;
            try
            {
                if (window.titleText == null || window.titleText.transform == null)
                {
                    QualityEnv.LogInfo("[QSystem][splitters] titleText is null on this UI skin, checkbox row falls back to windowTrans top-left");
                }
                else
                {
                    Transform titleBar = window.titleText.transform.parent;
                    if (titleBar == null)
                    {
                        QualityEnv.LogInfo("[QSystem][splitters] titleText parent is null on this UI skin, checkbox row falls back to windowTrans top-left");
                    }
                    else if (titleBar != window.transform)
                    {
                        viaTitle = true;
                        return titleBar;
                    }
                    else
                    {
                        QualityEnv.LogInfo("[QSystem][splitters] titleText shares the window transform (no separate title bar), checkbox row falls back to windowTrans top-left");
                    }
                }
            }
            catch (Exception e) { QualityEnv.WarnOnce("splitters.ui.host", e); }
            return window.windowTrans != null ? window.windowTrans : window.transform;
        }

        // Anchors the row at the host's top-left: under the title line when hosted by the
        // title bar, else at a fixed offset inside windowTrans.
        private static void ApplyRowLayout(RectTransform rect, bool viaTitle)
        {
            if (rect == null) return;
            // Anchors and pivot all sit at the top-left corner, so anchoredPosition is a plain
            // offset from that corner: (12, -62) under a title bar, (18, -64) inside windowTrans.
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = viaTitle
                ? new Vector2(RowLeft, RowTop)
                : new Vector2(18f, -64f);
            rect.sizeDelta = new Vector2(RowWidth, RowHeight);
            rect.localScale = Vector3.one;
        }

        // Translucent backing so the checkbox stands out over the window skin.
        private static void AddRowBackground(GameObject row)
        {
            try
            {
                var bg = row.AddComponent<Image>();
                bg.color = RowBgColor;
                // The backing is not a raycast target, so it never takes clicks itself.
                bg.raycastTarget = false;
            }
            catch (Exception e) { QualityEnv.WarnOnce("splitters.ui.rowbg", e); }
        }

        // Clones an existing vanilla UIToggle so the box matches the game's own controls.
        // The clone's serialized listeners, toggle group and on/off object lists are cleared
        // so it cannot drive the source control, and its texts are blanked and disabled.
        // Any failure leaves the caller to build the uGUI fallback.
        private static bool TryAddVanillaToggle(Transform parent)
        {
            try
            {
                UIToggle source = FindSourceToggle();
                if (source == null || source.gameObject == null || source.toggle == null)
                {
                    _reason = "no UIToggle prefab instance found";
                    return false;
                }
                // Instantiating with worldPositionStays false keeps the clone in the row's local
                // space before its layout is overwritten. SetActive(true) covers a source that was
                // found while inactive.
                GameObject clone = UnityEngine.Object.Instantiate(source.gameObject, parent, false);
                if (clone == null) return false;
                clone.name = BoxName;
                clone.SetActive(true);
                RectTransform cr = clone.transform as RectTransform;
                if (cr != null)
                {
                    cr.anchorMin = new Vector2(0f, 0.5f);
                    cr.anchorMax = new Vector2(0f, 0.5f);
                    cr.pivot = new Vector2(0f, 0.5f);
                    cr.anchoredPosition = new Vector2(BoxLeft, 0f);
                    cr.sizeDelta = new Vector2(BoxSize, BoxSize);
                    cr.localScale = Vector3.one;
                }
                var vn = clone.GetComponent<UIToggle>();
                var t = clone.GetComponent<Toggle>();
                if (t == null && vn != null) t = vn.toggle;
                // When no Toggle is found or its listeners cannot be replaced, the clone is
                // destroyed and the false result sends Build to the fallback.
                if (t == null || !ClearSerializedListeners(t))
                {
                    UnityEngine.Object.Destroy(clone);
                    return false;
                }
                // Dropping the toggle group stops the clone from switching off toggles that share
                // the source's group.
                t.group = null;
                t.interactable = true;
                // A raycast-target graphic is what makes the box clickable, so a missing target
                // graphic is replaced by the clone's first child Image.
                Graphic bg = t.targetGraphic;
                if (bg == null)
                {
                    bg = clone.GetComponentInChildren<Image>();
                    t.targetGraphic = bg;
                }
                if (bg != null) bg.raycastTarget = true;
                if (vn != null)
                {
                    vn.onObjects = new GameObject[0];
                    vn.offObjects = new GameObject[0];
                    // References the clone's UIToggle lacks are pointed at the clone's own rect
                    // and first Image, never at the source.
                    if (vn.rectTransform == null) vn.rectTransform = cr;
                    if (vn.image == null) vn.image = clone.GetComponentInChildren<Image>();
                }
                // The clone's own captions are blanked and disabled; the row has its own label.
                var captions = clone.GetComponentsInChildren<Text>(true);
                // The true flag also collects inactive children, so a caption enabled later still
                // shows nothing.
                for (int i = 0; i < captions.Length; i++)
                {
                    if (captions[i] == null) continue;
                    captions[i].text = string.Empty;
                    captions[i].enabled = false;
                }
                _toggle = t;
                _vanilla = vn;
                _sourceName = source.gameObject.name;
                return true;
            }
            catch (Exception e)
            {
                QualityEnv.WarnOnce("splitters.ui.clone", e);
                return false;
            }
        }

        // Source for the clone: known vanilla toggles of the dispenser window and the sandbox
        // menu first, then the first usable UIToggle from a single global search.
        private static UIToggle FindSourceToggle()
        {
            try
            {
                UIGame g = UIRoot.instance == null ? null : UIRoot.instance.uiGame;
                if (g != null)
                {
                    // Named toggles are tried before the global search, which can return any
                    // loaded UIToggle.
                    if (g.dispenserWindow != null)
                    {
                        UIToggle d = g.dispenserWindow.recycleAllToggle;
                        if (IsUsable(d)) return d;
                        d = g.dispenserWindow.playerModeToggle;
                        if (IsUsable(d)) return d;
                    }
                    if (g.sandboxMenu != null)
                    {
                        UIToggle s = g.sandboxMenu.veinFilterToggle;
                        if (IsUsable(s)) return s;
                        s = g.sandboxMenu.veinRandomRotToggle;
                        if (IsUsable(s)) return s;
                    }
                }
                // Resources.FindObjectsOfTypeAll also returns inactive objects and loaded prefab
                // assets, which is why the clone is explicitly activated.
                UIToggle[] all = Resources.FindObjectsOfTypeAll<UIToggle>();
                if (all != null)
                {
                    for (int i = 0; i < all.Length; i++)
                    {
                        if (IsUsable(all[i])) return all[i];
                    }
                }
            }
            catch (Exception e) { QualityEnv.WarnOnce("splitters.ui.source", e); }
            return null;
        }

        private static bool IsUsable(UIToggle toggle)
        {
            // The same three checks guard TryAddVanillaToggle, so any toggle returned here passes
            // that guard.
            return toggle != null && toggle.gameObject != null && toggle.toggle != null;
        }

        // The prefab's serialized onValueChanged listeners would drive the source's vanilla
        // behaviour when the clone flips; replace the event with an empty one.
        private static bool ClearSerializedListeners(Toggle toggle)
        {
            try
            {
                // RemoveAllListeners on a UnityEvent drops only listeners added at runtime, not
                // serialized ones, so the private field is swapped by reflection instead. A
                // missing field returns false, and the fallback is built.
                FieldInfo fi = typeof(Toggle).GetField("m_OnValueChanged",
                    BindingFlags.NonPublic | BindingFlags.Instance);
                if (fi == null) return false;
                fi.SetValue(toggle, new Toggle.ToggleEvent());
                return true;
            }
            catch (Exception e) { QualityEnv.WarnOnce("splitters.ui.listeners", e); return false; }
        }

        // Fallback box: an Image + Toggle whose colour is swapped in Sync.
        private static void AddFallbackToggle(GameObject row)
        {
            try
            {
                var go = new GameObject(BoxName, typeof(RectTransform));
                go.transform.SetParent(row.transform, false);
                RectTransform rt = go.transform as RectTransform;
                if (rt != null)
                {
                    rt.anchorMin = new Vector2(0f, 0.5f);
                    rt.anchorMax = new Vector2(0f, 0.5f);
                    rt.pivot = new Vector2(0f, 0.5f);
                    rt.anchoredPosition = new Vector2(BoxLeft, 0f);
                    rt.sizeDelta = new Vector2(BoxSize, BoxSize);
                    rt.localScale = Vector3.one;
                }
                var img = go.AddComponent<Image>();
                img.color = BoxOffColor;
                img.raycastTarget = true;
                var tog = go.AddComponent<Toggle>();
                tog.targetGraphic = img;
                // No tint transition and no checkmark graphic are set, so the only on or off cue
                // is the colour Sync writes into img.
                tog.transition = Selectable.Transition.None;
                tog.toggleTransition = Toggle.ToggleTransition.None;
                // Written before Build attaches the listener, so it stores nothing.
                tog.isOn = false;
                _toggle = tog;
                _fallbackBg = img;
            }
            catch (Exception e) { QualityEnv.WarnOnce("splitters.ui.fallback", e); }
        }

        // Plain uGUI label, drawn with the window's title font when available, else Arial.ttf.
        private static Text CreateLabel(Transform parent)
        {
            try
            {
                var go = new GameObject(LabelName, typeof(RectTransform));
                go.transform.SetParent(parent, false);
                RectTransform rt = go.transform as RectTransform;
                if (rt != null)
                {
                    rt.anchorMin = new Vector2(0f, 0.5f);
                    rt.anchorMax = new Vector2(0f, 0.5f);
                    rt.pivot = new Vector2(0f, 0.5f);
                    rt.anchoredPosition = new Vector2(LabelLeft, 0f);
                    // 28 minus 4 gives a label 24 units high. The overflow settings below let a
                    // longer caption run past the 176-unit width instead of being cut off.
                    rt.sizeDelta = new Vector2(LabelWidth, RowHeight - 4f);
                    rt.localScale = Vector3.one;
                }
                var t = go.AddComponent<Text>();
                // On the first build _window is still null, because Attach calls Sync only after
                // Build. The font then comes from the UIRoot splitter window or from Arial.
                t.font = ResolveFont();
                t.fontSize = LabelFontSize;
                t.alignment = TextAnchor.MiddleLeft;
                t.horizontalOverflow = HorizontalWrapMode.Overflow;
                t.verticalOverflow = VerticalWrapMode.Overflow;
                t.raycastTarget = false;
                t.text = "品质优先 / Quality First";
                t.color = ResolveLabelColor();
                return t;
            }
            catch (Exception e) { QualityEnv.WarnOnce("splitters.ui.label", e); return null; }
        }

        // The splitter window's title font, else the built-in Arial.ttf.
        private static Font ResolveFont()
        {
            try
            {
                if (_window != null && _window.titleText != null && _window.titleText.font != null)
                    return _window.titleText.font;
                if (UIRoot.instance != null && UIRoot.instance.uiGame != null &&
                    UIRoot.instance.uiGame.splitterWindow != null &&
                    UIRoot.instance.uiGame.splitterWindow.titleText != null &&
                    UIRoot.instance.uiGame.splitterWindow.titleText.font != null)
                    return UIRoot.instance.uiGame.splitterWindow.titleText.font;
            }
            catch (Exception) { }
            return Resources.GetBuiltinResource<Font>("Arial.ttf");
        }

        // The window's title-text colour so the label blends with the skin; white when no
        // visible title colour is reachable.
        private static Color ResolveLabelColor()
        {
            try
            {
                UISplitterWindow w = _window != null ? _window : ((UIRoot.instance == null ||
                    UIRoot.instance.uiGame == null) ? null : UIRoot.instance.uiGame.splitterWindow);
                // A title colour with alpha at or below 0.01 counts as invisible and yields white,
                // so the label never inherits a hidden colour.
                if (w != null && w.titleText != null && w.titleText.color.a > 0.01f)
                    return w.titleText.color;
            }
            catch (Exception) { }
            return UnityEngine.Color.white;
        }

        private static void OnToggleChanged(bool on)
        {
            try
            {
                if (_suppress) return; // programmatic isOn sync
                UISplitterWindow w = _window;
                // Clicks count only while the remembered window is active. Otherwise they are
                // dropped without storing anything.
                if (w == null || !w.active) return;
                int planetId, entityId;
                bool current;
                // When the splitter cannot be resolved, nothing is stored and Sync only re-decides
                // the row's visibility.
                if (!SplitterPriority.TryGetCurrentSplitter(w, out planetId, out entityId, out current))
                {
                    Sync(w);
                    return;
                }
                // The clicked value is stored as given, whereas F3 derives the next value through
                // SplitterToggleNext.
                QualityData.SetSplitterPriority(planetId, entityId, on);
                _clicks++;
                // RefreshTitle ends in Sync, which reads the stored value back and updates the
                // label and colours.
                SplitterPriority.RefreshTitle(w);
                QualityEnv.LogInfo("[QSystem][splitters] checkbox splitter p=" + planetId +
                    " e=" + entityId + " quality-first=" + (on ? "ON" : "OFF") + " clicks=" + _clicks);
            }
            catch (Exception e) { QualityEnv.WarnOnce("splitters.ui.click", e); }
        }
    }
}

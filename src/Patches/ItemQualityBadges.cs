/*
 * Shows each stack's quality points as small coloured labels over storage grid cells and over the
 * held-item icon. The grid postfixes find or attach a QualityBadgeHost on the grid's RectTransform
 * and size its pool of Text labels to the grid's cell count. On content changes they recompute
 * each label from the matching storage grid's inc and count through QualityMath. The hand tip
 * postfix does the same for a single label on a QualityHandBadgeHost, using the player's held
 * stack. The _armed flag and the static counters are shared by all hosts, and Describe reports
 * them.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace DSPQualitySystem.Patches
{
    // v0.19.2
    //
    // Per-item quality point badges drawn over storage grid cells and the
    // hand tip icon.
    //
    // This is display only. It does not mutate storage.
    //
    // Patch surface:
    //   UIStorageGrid.OnStorageSizeChanged() postfix
    //   UIStorageGrid.OnStorageContentChanged() postfix
    //   UIHandTip._OnUpdate() postfix
    //
    // The host owns its badges and parents them to the grid rect.
    // The feature's runtime config switch gives immediate hide/restore;
    // the patches remain registered and cheap while the feature is off.
    internal static class ItemQualityBadges
    {
        /// <summary>
        /// Prefix for every log line written through Info and Warn.
        /// </summary>
        internal const string Tag = "[QSystem][badges] ";
        /// <summary>
        /// Instance members of any visibility, used both for target-method lookups and for the
        /// storage-field lookup.
        /// </summary>
        private const BindingFlags AnyInstance =
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// Upper bound on labels per grid; cells beyond it get no label. A grid of 10 columns and
        /// 50 rows has 500 cells, so only the first 400 in index order (rows 1 to 40) are labelled.
        /// </summary>
        internal const int MaxCells = 400;
        /// <summary>
        /// Refresh counters are logged on the first refresh and then on every 200th.
        /// </summary>
        private const long EffectiveLogEvery = 200L;
        /// <summary>
        /// Alpha given to every label colour that RgbToColor builds.
        /// </summary>
        internal const float BadgeTextAlpha = 0.82f;

        /// <summary>
        /// Resolved once when the class is first used. If the field is absent, GetStorage returns
        /// null and every grid label gets zero points.
        /// </summary>
        private static readonly FieldInfo StorageField =
            typeof(UIStorageGrid).GetField("storage", AnyInstance);

        /// <summary>
        /// Set only after all three postfixes are registered; each postfix returns at once while it
        /// is false.
        /// </summary>
        private static bool _armed;
        /// <summary>
        /// Null once armed; otherwise the reason that Describe shows.
        /// </summary>
        private static string _reason = "not applied yet";

        /// <summary>
        /// _gridRefreshes and _handRefreshes count completed refreshes; _hostsCreated counts grid
        /// hosts and hand hosts together.
        /// </summary>
        private static long _gridRefreshes;
        private static long _handRefreshes;
        private static int _hostsCreated;
        /// <summary>
        /// Lines written by DebugDraw, capped by PatchCommon.DebugLogLimit and cleared by
        /// ResetState.
        /// </summary>
        private static int _debugLogged;

        internal static bool Armed => _armed;
        internal static string Reason => _reason;

        /// <summary>
        /// All three targets are resolved before any is patched, so one missing target leaves
        /// nothing patched. Every failure sets _reason instead of throwing. The setting-change
        /// handler is subscribed only after a successful install, so if the switch is off at
        /// startup, turning it on later does not arm the feature.
        /// </summary>
        internal static void Apply(Harmony harmony)
        {
            try
            {
                if (harmony == null)
                {
                    _reason = "harmony is null";
                    return;
                }

                if (!QualityConfig.ItemQualityBadgesEnabled)
                {
                    _reason = "itemQualityBadges=false (or enabled=false)";
                    Info("NOT ARMED: " + _reason + "; vanilla item icons");
                    return;
                }

                MethodInfo contentTarget = FindNoArg(
                    typeof(UIStorageGrid),
                    "OnStorageContentChanged");
                MethodInfo sizeTarget = FindNoArg(
                    typeof(UIStorageGrid),
                    "OnStorageSizeChanged");
                MethodInfo handTarget = FindNoArg(
                    typeof(UIHandTip),
                    "_OnUpdate");

                if (contentTarget == null || sizeTarget == null || handTarget == null)
                {
                    _reason = "missing target method(s):"
                        + (contentTarget == null ? " OnStorageContentChanged" : string.Empty)
                        + (sizeTarget == null ? " OnStorageSizeChanged" : string.Empty)
                        + (handTarget == null ? " UIHandTip._OnUpdate" : string.Empty);
                    Warn(_reason);
                    return;
                }

                // The postfix methods are private and static, hence the NonPublic | Static
                // lookups.
                harmony.Patch(
                    contentTarget,
                    postfix: new HarmonyMethod(typeof(ItemQualityBadges)
                        .GetMethod("GridContentPostfix", BindingFlags.Static | BindingFlags.NonPublic)));
                harmony.Patch(
                    sizeTarget,
                    postfix: new HarmonyMethod(typeof(ItemQualityBadges)
                        .GetMethod("GridSizePostfix", BindingFlags.Static | BindingFlags.NonPublic)));
                harmony.Patch(
                    handTarget,
                    postfix: new HarmonyMethod(typeof(ItemQualityBadges)
                        .GetMethod("HandTipPostfix", BindingFlags.Static | BindingFlags.NonPublic)));

                _armed = true;
                _reason = null;
                if (QualityConfig.ItemQualityBadges != null)
                {
                    // Lets the runtime switch hide labels at once rather than waiting for the next
                    // postfix.
                    QualityConfig.ItemQualityBadges.SettingChanged += OnSettingChanged;
                }
                Info("patch registered: UIStorageGrid.OnStorageSizeChanged + "
                    + "OnStorageContentChanged + UIHandTip._OnUpdate postfixes "
                    + "(style=" + QualityConfig.ItemQualityBadgeStyleNormalized
                    + " minPoints=" + QualityConfig.ItemQualityBadgeMinPointsClamped + ")");
            }
            catch (Exception ex)
            {
                _reason = ex.GetType().Name + ": " + ex.Message;
                QualityEnv.WarnOnce("badges.apply", ex);
            }
        }

        /// <summary>
        /// Reports the reason when not armed; otherwise it reports the counters and the current
        /// style and minimum-points settings.
        /// </summary>
        internal static string Describe()
        {
            if (!_armed)
            {
                return "badges NOT ARMED (" + _reason + ")";
            }

            return "armed (grid size+content postfix, hand-tip postfix; hosts="
                + _hostsCreated
                + " gridRefreshes=" + _gridRefreshes
                + " handRefreshes=" + _handRefreshes
                + "; style=" + QualityConfig.ItemQualityBadgeStyleNormalized
                + " minPoints=" + QualityConfig.ItemQualityBadgeMinPointsClamped + ")";
        }

        /// <summary>
        /// Clears the refresh counters and the debug-line budget. _armed, _hostsCreated and
        /// existing hosts stay as they are.
        /// </summary>
        internal static void ResetState()
        {
            _gridRefreshes = 0L;
            _handRefreshes = 0L;
            _debugLogged = 0;
        }

        /// <summary>
        /// Only resizes and repositions the label pool. New labels start hidden and get their text
        /// on the next content refresh.
        /// </summary>
        private static void GridSizePostfix(UIStorageGrid __instance)
        {
            try
            {
                if (!_armed || __instance == null)
                {
                    return;
                }

                // With the switch off, existing labels are hidden rather than destroyed, so
                // turning it back on reuses them.
                if (!QualityConfig.ItemQualityBadgesEnabled)
                {
                    HideGrid(__instance);
                    return;
                }

                QualityBadgeHost host = EnsureGridHost(__instance);
                if (host != null)
                {
                    host.SyncCapacity(__instance);
                }
            }
            catch (Exception ex)
            {
                QualityEnv.WarnOnce("badges.gridsize", ex);
            }
        }

        /// <summary>
        /// Capacity is synced before Refresh so the label pool matches the current column and row
        /// counts, even when this is the first postfix to see the grid.
        /// </summary>
        private static void GridContentPostfix(UIStorageGrid __instance)
        {
            try
            {
                if (!_armed || __instance == null)
                {
                    return;
                }

                if (!QualityConfig.ItemQualityBadgesEnabled)
                {
                    HideGrid(__instance);
                    return;
                }

                QualityBadgeHost host = EnsureGridHost(__instance);
                if (host == null)
                {
                    return;
                }

                host.SyncCapacity(__instance);
                host.Refresh(__instance);
                _gridRefreshes++;
                // Logs the first refresh and every 200th after it, for example refreshes 1, 200
                // and 400.
                if (_gridRefreshes == 1L || _gridRefreshes % EffectiveLogEvery == 0L)
                {
                    Info("grid badges effective=" + _gridRefreshes
                        + " badges=" + host.BadgeCount
                        + " size=" + __instance.colCount + "x" + __instance.rowCount);
                }
            }
            catch (Exception ex)
            {
                QualityEnv.WarnOnce("badges.gridcontent", ex);
            }
        }

        /// <summary>
        /// Runs after every hand tip update, so the held-item label follows each change of the held
        /// stack.
        /// </summary>
        private static void HandTipPostfix(UIHandTip __instance)
        {
            try
            {
                if (!_armed || __instance == null)
                {
                    return;
                }

                if (!QualityConfig.ItemQualityBadgesEnabled)
                {
                    HideHandTip();
                    return;
                }

                QualityHandBadgeHost host = EnsureHandHost(__instance);
                if (host == null)
                {
                    return;
                }

                host.Refresh(__instance);
                _handRefreshes++;
                if (_handRefreshes == 1L || _handRefreshes % EffectiveLogEvery == 0L)
                {
                    Info("hand tip badge effective=" + _handRefreshes);
                }
            }
            catch (Exception ex)
            {
                QualityEnv.WarnOnce("badges.handtip", ex);
            }
        }

        /// <summary>
        /// Turning the switch off hides labels at once. Turning it on draws nothing here; labels
        /// come back only when the next grid content change or hand tip update refreshes them.
        /// </summary>
        private static void OnSettingChanged(object sender, EventArgs e)
        {
            try
            {
                if (!_armed)
                {
                    return;
                }

                if (!QualityConfig.ItemQualityBadgesEnabled)
                {
                    HideAllKnownBadges();
                    Info("disabled at runtime: badges hidden; vanilla item icons "
                        + "(patches stay registered but do nothing until the switch is "
                        + "turned back on)");
                }
                else
                {
                    Info("enabled at runtime: badges return with the next grid/tip "
                        + "refresh (no restart needed for the display path)");
                }
            }
            catch (Exception ex)
            {
                QualityEnv.WarnOnce("badges.setting", ex);
            }
        }

        /// <summary>
        /// Keeps one host per grid GameObject: an existing host is reused, and Bind runs only when
        /// the host is first added.
        /// </summary>
        private static QualityBadgeHost EnsureGridHost(UIStorageGrid grid)
        {
            if (grid == null || grid.rectTrans == null)
            {
                return null;
            }

            GameObject go = grid.rectTrans.gameObject;
            QualityBadgeHost host = go.GetComponent<QualityBadgeHost>();
            if (host == null)
            {
                host = go.AddComponent<QualityBadgeHost>();
                host.Bind(grid);
                _hostsCreated++;
            }

            return host;
        }

        /// <summary>
        /// Attaches to the icon's RectTransform, or to the tip's own rect when there is no icon.
        /// HideHandTip picks its target the same way, so it finds this host.
        /// </summary>
        private static QualityHandBadgeHost EnsureHandHost(UIHandTip tip)
        {
            if (tip == null)
            {
                return null;
            }

            RectTransform target = tip.icon != null
                ? tip.icon.rectTransform
                : tip.rtrans;
            if (target == null)
            {
                return null;
            }

            QualityHandBadgeHost host = target.GetComponent<QualityHandBadgeHost>();
            if (host == null)
            {
                host = target.gameObject.AddComponent<QualityHandBadgeHost>();
                _hostsCreated++;
            }

            return host;
        }

        /// <summary>
        /// Never creates a host; a grid without one has nothing to hide.
        /// </summary>
        private static void HideGrid(UIStorageGrid grid)
        {
            if (grid == null || grid.rectTrans == null)
            {
                return;
            }

            QualityBadgeHost host =
                grid.rectTrans.gameObject.GetComponent<QualityBadgeHost>();
            if (host != null)
            {
                host.HideAll();
            }
        }

        /// <summary>
        /// Reaches the hand tip through UIRoot because the setting-change handler has no tip
        /// instance.
        /// </summary>
        private static void HideHandTip()
        {
            try
            {
                UIGame game = UIRoot.instance == null ? null : UIRoot.instance.uiGame;
                if (game == null || game.handTip == null)
                {
                    return;
                }

                UIHandTip tip = game.handTip;
                RectTransform target = tip.icon != null
                    ? tip.icon.rectTransform
                    : tip.rtrans;
                if (target == null)
                {
                    return;
                }

                QualityHandBadgeHost host =
                    target.GetComponent<QualityHandBadgeHost>();
                if (host != null)
                {
                    host.Hide();
                }
            }
            catch (Exception ex)
            {
                QualityEnv.WarnOnce("badges.hidehand", ex);
            }
        }

        /// <summary>
        /// Only grids listed as opened are hidden here; other grids hide their labels on their next
        /// postfix. The hand tip is hidden even if the grid loop throws, because that call sits
        /// outside the try.
        /// </summary>
        private static void HideAllKnownBadges()
        {
            try
            {
                List<UIStorageGrid> opened = UIStorageGrid.openedStorages;
                if (opened != null)
                {
                    for (int i = 0; i < opened.Count; i++)
                    {
                        HideGrid(opened[i]);
                    }
                }
            }
            catch (Exception ex)
            {
                QualityEnv.WarnOnce("badges.hideall", ex);
            }

            HideHandTip();
        }

        /// <summary>
        /// Matches only an instance method with no parameters. Any lookup exception is logged once
        /// per method name and treated as not found.
        /// </summary>
        private static MethodInfo FindNoArg(Type type, string name)
        {
            try
            {
                return type.GetMethod(name, AnyInstance, null, Type.EmptyTypes, null);
            }
            catch (Exception ex)
            {
                QualityEnv.WarnOnce("badges.find." + name, ex);
                return null;
            }
        }

        /// <summary>
        /// Reads the grid's storage field by reflection. A missing field, a thrown exception or a
        /// value of another type all give null.
        /// </summary>
        internal static StorageComponent GetStorage(UIStorageGrid grid)
        {
            if (grid == null || StorageField == null)
            {
                return null;
            }

            try
            {
                return StorageField.GetValue(grid) as StorageComponent;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Splits a 0xRRGGBB integer into its channels and ignores bits above the low 24. For
        /// example, 0xFF8000 gives red 1, green 128/255 (about 0.502), blue 0 and alpha 0.82.
        /// </summary>
        internal static Color RgbToColor(int rgb)
        {
            return new Color(
                ((rgb >> 16) & 0xFF) / 255f,
                ((rgb >> 8) & 0xFF) / 255f,
                (rgb & 0xFF) / 255f,
                BadgeTextAlpha);
        }

        /// <summary>
        /// Reuses any Outline already on the object and sets it to half-transparent black, offset
        /// one unit right and one unit down. useGraphicAlpha is false, so the outline stays at 0.5
        /// alpha instead of being scaled by the label's 0.82.
        /// </summary>
        internal static void EnsureOutline(GameObject go)
        {
            if (go == null)
            {
                return;
            }

            Outline outline = go.GetComponent<Outline>();
            if (outline == null)
            {
                outline = go.AddComponent<Outline>();
            }
            if (outline == null)
            {
                return;
            }

            outline.effectColor = new Color(0f, 0f, 0f, 0.5f);
            outline.effectDistance = new Vector2(1f, -1f);
            outline.useGraphicAlpha = false;
        }

        /// <summary>
        /// Tries the reference text's font first, then the storage window title font, then the
        /// inventory window title font, and finally the built-in Arial font. Errors while reading
        /// the UI are swallowed and fall through to Arial.
        /// </summary>
        internal static Font ResolveFont(Text reference)
        {
            if (reference != null && reference.font != null)
            {
                return reference.font;
            }

            try
            {
                UIGame game = UIRoot.instance == null ? null : UIRoot.instance.uiGame;
                if (game != null)
                {
                    if (game.storageWindow != null && game.storageWindow.titleText != null
                        && game.storageWindow.titleText.font != null)
                    {
                        return game.storageWindow.titleText.font;
                    }
                    if (game.inventoryWindow != null && game.inventoryWindow.titleText != null
                        && game.inventoryWindow.titleText.font != null)
                    {
                        return game.inventoryWindow.titleText.font;
                    }
                }
            }
            catch
            {
            }

            return Resources.GetBuiltinResource<Font>("Arial.ttf");
        }

        /// <summary>
        /// Any logging failure, including a null Plugin.Log, is swallowed.
        /// </summary>
        internal static void Info(string message)
        {
            try { Plugin.Log.LogInfo(Tag + message); } catch { }
        }

        /// <summary>
        /// Writes through Info, so warnings appear at info level with the same tag.
        /// </summary>
        private static void Warn(string message)
        {
            try { Info(message); } catch { }
        }

        /// <summary>
        /// A line is counted against the budget before the log call is tried.
        /// </summary>
        internal static void DebugDraw(string message)
        {
            if (_debugLogged >= PatchCommon.DebugLogLimit)
            {
                return;
            }

            _debugLogged++;
            try { Plugin.Log.LogInfo("[QSystem][badges] debug " + message); } catch { }
        }
    }

    /// <summary>
    /// Pool of label Text objects, one per grid cell up to MaxCells, parented to the grid's rect
    /// and indexed the same way as the storage grids.
    /// </summary>
    internal sealed class QualityBadgeHost : MonoBehaviour
    {
        /// <summary>
        /// Cell pitch in UI units; PlaceBadge steps by this amount in both directions.
        /// </summary>
        private const float CellSize = 50f;
        /// <summary>
        /// Gap between each label and its cell's top-left corner.
        /// </summary>
        private const float BadgeInset = 1f;

        /// <summary>
        /// Set by Bind, SyncCapacity and Refresh.
        /// </summary>
        private UIStorageGrid _grid;
        /// <summary>
        /// Starts empty, so BadgeCount is 0 until the first SyncCapacity.
        /// </summary>
        private Text[] _badges = new Text[0];
        /// <summary>
        /// Resolved for the first label built without a font, then reused.
        /// </summary>
        private Font _fallbackFont;

        internal int BadgeCount { get { return _badges == null ? 0 : _badges.Length; } }

        internal void Bind(UIStorageGrid grid)
        {
            _grid = grid;
        }

        /// <summary>
        /// Grows or shrinks the pool to columns times rows, capped at MaxCells, then repositions
        /// every label. A column count below 1 is treated as 1 and a negative row count as 0; for
        /// example, 0 columns and 3 rows give 3 labels in one column.
        /// </summary>
        internal void SyncCapacity(UIStorageGrid grid)
        {
            _grid = grid;
            if (grid == null || grid.rectTrans == null)
            {
                return;
            }

            int cols = Mathf.Max(1, grid.colCount);
            int rows = Mathf.Max(0, grid.rowCount);
            int target = cols * rows;
            if (target > ItemQualityBadges.MaxCells)
            {
                target = ItemQualityBadges.MaxCells;
            }

            // Existing labels are kept and only the missing indices are created. A slot whose
            // creation failed stays null and is not retried while the pool keeps that length.
            if (_badges.Length < target)
            {
                Text[] grown = new Text[target];
                System.Array.Copy(_badges, grown, _badges.Length);
                for (int i = _badges.Length; i < target; i++)
                {
                    grown[i] = CreateBadge(grid, i, cols);
                }
                _badges = grown;
            }
            else if (_badges.Length > target)
            {
                // Extra labels are destroyed before the array is cut, so no removed slot still
                // owns a live label object.
                for (int i = target; i < _badges.Length; i++)
                {
                    if (_badges[i] != null)
                    {
                        UnityEngine.Object.Destroy(_badges[i].gameObject);
                    }
                }
                Text[] shrunk = new Text[target];
                System.Array.Copy(_badges, shrunk, target);
                _badges = shrunk;
            }

            // Every label is repositioned because the column count can change while the total
            // stays the same; going from 4x6 to 6x4 keeps 24 labels but moves most of them.
            for (int i = 0; i < _badges.Length; i++)
            {
                PlaceBadge(_badges[i], i, cols);
            }
        }

        /// <summary>
        /// Label i shows storage grid i. The point stays 0 when the switch is off, the storage is
        /// not found, i is past the storage size or the grid array, or the cell is empty.
        /// QualityMath.BadgeVisible then decides whether the label is shown.
        /// </summary>
        internal void Refresh(UIStorageGrid grid)
        {
            _grid = grid;
            if (grid == null)
            {
                return;
            }

            StorageComponent storage = ItemQualityBadges.GetStorage(grid);
            bool enabled = QualityConfig.ItemQualityBadgesEnabled;
            string style = QualityConfig.ItemQualityBadgeStyleNormalized;
            int minPoints = QualityConfig.ItemQualityBadgeMinPointsClamped;

            for (int i = 0; i < _badges.Length; i++)
            {
                Text badge = _badges[i];
                if (badge == null)
                {
                    continue;
                }

                int point = 0;
                if (enabled && storage != null && i < storage.size)
                {
                    StorageComponent.GRID[] cells = storage.grids;
                    if (cells != null && i < cells.Length)
                    {
                        StorageComponent.GRID cell = cells[i];
                        if (cell.itemId > 0 && cell.count > 0)
                        {
                            point = QualityMath.BadgePointsFromGrid(cell.inc, cell.count);
                        }
                    }
                }

                if (QualityMath.BadgeVisible(point, enabled, minPoints))
                {
                    badge.text = QualityMath.BadgeLabelText(point, style);
                    badge.color = ItemQualityBadges.RgbToColor(
                        QualityMath.BadgeColorRgb(point));
                    // SetActive is called only when the state changes, so a refresh with unchanged
                    // visibility leaves activation alone.
                    if (!badge.gameObject.activeSelf)
                    {
                        badge.gameObject.SetActive(true);
                    }
                }
                else if (badge.gameObject.activeSelf)
                {
                    badge.gameObject.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Deactivates labels but keeps them and their text, so a later Refresh can show them
        /// again.
        /// </summary>
        internal void HideAll()
        {
            for (int i = 0; i < _badges.Length; i++)
            {
                Text badge = _badges[i];
                if (badge != null && badge.gameObject.activeSelf)
                {
                    badge.gameObject.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Clones the grid's number-text prefab when there is one, otherwise builds a bare Text,
        /// and applies the style below either way. The label starts inactive so that nothing shows
        /// before Refresh decides. Any exception destroys the partly built object and returns null.
        /// </summary>
        private Text CreateBadge(UIStorageGrid grid, int index, int cols)
        {
            Text badge = null;
            try
            {
                if (grid.prefabNumText != null)
                {
                    badge = UnityEngine.Object.Instantiate(
                        grid.prefabNumText,
                        grid.rectTrans);
                }
                else
                {
                    GameObject go = new GameObject(
                        "QSystemQualityBadge",
                        typeof(RectTransform),
                        typeof(Text));
                    go.GetComponent<RectTransform>().SetParent(grid.rectTrans, false);
                    badge = go.GetComponent<Text>();
                    // The fallback font is resolved at most once per host and then cached.
                    badge.font = _fallbackFont != null
                        ? _fallbackFont
                        : (_fallbackFont = ItemQualityBadges.ResolveFont(grid.prefabNumText));
                }

                if (badge == null)
                {
                    return null;
                }

                badge.name = "QSystemQualityBadge";
                badge.text = string.Empty;
                badge.fontSize = 12;
                badge.fontStyle = FontStyle.Bold;
                badge.alignment = TextAnchor.UpperLeft;
                badge.color = Color.white;
                badge.raycastTarget = false;
                badge.supportRichText = false;
                badge.horizontalOverflow = HorizontalWrapMode.Overflow;
                badge.verticalOverflow = VerticalWrapMode.Overflow;
                // Covers a cloned prefab whose Text has no font.
                if (badge.font == null)
                {
                    badge.font = _fallbackFont != null
                        ? _fallbackFont
                        : (_fallbackFont = ItemQualityBadges.ResolveFont(grid.prefabNumText));
                }

                ItemQualityBadges.EnsureOutline(badge.gameObject);
                PlaceBadge(badge, index, cols);
                badge.gameObject.SetActive(false);
                return badge;
            }
            catch (Exception ex)
            {
                QualityEnv.WarnOnce("badges.create", ex);
                if (badge != null)
                {
                    UnityEngine.Object.Destroy(badge.gameObject);
                }
                return null;
            }
        }

        /// <summary>
        /// Anchors a 30 by 16 label at the cell's top-left corner, inset by BadgeInset. Index 7
        /// with 5 columns is column 2, row 1, which gives position (101, -51).
        /// </summary>
        private static void PlaceBadge(Text badge, int index, int cols)
        {
            if (badge == null)
            {
                return;
            }

            RectTransform rt = badge.rectTransform;
            if (rt == null)
            {
                return;
            }

            int col = cols > 0 ? index % cols : 0;
            int row = cols > 0 ? index / cols : 0;
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.sizeDelta = new Vector2(30f, 16f);
            rt.anchoredPosition = new Vector2(
                col * CellSize + BadgeInset,
                -(row * CellSize) - BadgeInset);
            rt.localScale = Vector3.one;
        }
    }

    /// <summary>
    /// Holds the single label for the held item, created on first need on the hand tip's icon or
    /// rect.
    /// </summary>
    internal sealed class QualityHandBadgeHost : MonoBehaviour
    {
        private const float BadgeInset = 2f;

        private Text _badge;
        private Font _fallbackFont;

        /// <summary>
        /// Points come from the main player's held stack and are computed only when both its count
        /// and inc are positive; otherwise they stay 0. The label hides when there is no player,
        /// when the icon is not visible, or when BadgeVisible rejects the points.
        /// </summary>
        internal void Refresh(UIHandTip tip)
        {
            if (tip == null)
            {
                return;
            }

            Player player = GameMain.mainPlayer;
            if (player == null)
            {
                Hide();
                return;
            }

            bool enabled = QualityConfig.ItemQualityBadgesEnabled;
            bool visibleIcon = tip.icon != null
                && tip.icon.enabled
                && tip.icon.gameObject.activeInHierarchy;
            int point = 0;
            if (enabled)
            {
                int inc = player.inhandItemInc;
                int count = player.inhandItemCount;
                if (count > 0 && inc > 0)
                {
                    point = QualityMath.BadgePointsFromGrid(inc, count);
                }
            }

            if (!visibleIcon
                || !QualityMath.BadgeVisible(
                    point,
                    enabled,
                    QualityConfig.ItemQualityBadgeMinPointsClamped))
            {
                Hide();
                return;
            }

            // Creation is tried again on each refresh while _badge is null, so a failed build is
            // retried.
            if (_badge == null)
            {
                _badge = CreateBadge(tip);
            }
            if (_badge == null)
            {
                return;
            }

            _badge.text = QualityMath.BadgeLabelText(
                point,
                QualityConfig.ItemQualityBadgeStyleNormalized);
            _badge.color = ItemQualityBadges.RgbToColor(
                QualityMath.BadgeColorRgb(point));
            if (!_badge.gameObject.activeSelf)
            {
                _badge.gameObject.SetActive(true);
            }
        }

        /// <summary>
        /// Leaves the label and its text in place so it can be shown again.
        /// </summary>
        internal void Hide()
        {
            if (_badge != null && _badge.gameObject.activeSelf)
            {
                _badge.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Clones the tip's text when there is one, otherwise builds a bare Text. It parents the
        /// label to the same target EnsureHandHost chose and places a 26 by 14 label two units in
        /// from the top-left corner. The label starts inactive and is destroyed again if any step
        /// throws.
        /// </summary>
        private Text CreateBadge(UIHandTip tip)
        {
            Text badge = null;
            try
            {
                RectTransform target = tip.icon != null
                    ? tip.icon.rectTransform
                    : tip.rtrans;
                if (target == null)
                {
                    return null;
                }

                if (tip.tipText != null)
                {
                    badge = UnityEngine.Object.Instantiate(tip.tipText, target);
                }
                else
                {
                    GameObject go = new GameObject(
                        "QSystemQualityHandBadge",
                        typeof(RectTransform),
                        typeof(Text));
                    go.GetComponent<RectTransform>().SetParent(target, false);
                    badge = go.GetComponent<Text>();
                    badge.font = _fallbackFont != null
                        ? _fallbackFont
                        : (_fallbackFont = ItemQualityBadges.ResolveFont(tip.tipText));
                }

                if (badge == null)
                {
                    return null;
                }

                RectTransform rt = badge.rectTransform;
                rt.anchorMin = new Vector2(0f, 1f);
                rt.anchorMax = new Vector2(0f, 1f);
                rt.pivot = new Vector2(0f, 1f);
                rt.sizeDelta = new Vector2(26f, 14f);
                rt.anchoredPosition = new Vector2(BadgeInset, -BadgeInset);
                rt.localScale = Vector3.one;

                badge.name = "QSystemQualityHandBadge";
                badge.text = string.Empty;
                badge.fontSize = 11;
                badge.fontStyle = FontStyle.Bold;
                badge.alignment = TextAnchor.UpperLeft;
                badge.color = Color.white;
                badge.raycastTarget = false;
                badge.supportRichText = false;
                badge.horizontalOverflow = HorizontalWrapMode.Overflow;
                badge.verticalOverflow = VerticalWrapMode.Overflow;
                // Covers a cloned tip text that has no font.
                if (badge.font == null)
                {
                    badge.font = _fallbackFont != null
                        ? _fallbackFont
                        : (_fallbackFont = ItemQualityBadges.ResolveFont(tip.tipText));
                }

                ItemQualityBadges.EnsureOutline(badge.gameObject);
                badge.gameObject.SetActive(false);
                return badge;
            }
            catch (Exception ex)
            {
                QualityEnv.WarnOnce("badges.createhand", ex);
                if (badge != null)
                {
                    UnityEngine.Object.Destroy(badge.gameObject);
                }
                return null;
            }
        }
    }
}

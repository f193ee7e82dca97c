/*
 * Adds a quality rule row to the bottom of the game's item picker when the picker is opened from a
 * splitter port filter or a sorter filter. Prefixes on the two window click handlers record the
 * target splitter port or sorter entity in static fields. The Popup postfix then reads the stored
 * rule for that target and builds the row under the picker panel. For splitters it also wraps the
 * picker's return callback, so a picked item becomes the rule item. Row buttons edit the cached on
 * flag and minimum and write them to QualityData at once. The _OnClose hooks first destroy the row
 * and then clear the target, so a popup opened from elsewhere finds Kind.None and gets no row.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace DSPQualitySystem.Patches
{
    /// <summary>
    /// 品质过滤的物品选择器底栏: 在游戏自带的物品选择窗 (UIItemPicker.Popup) 底部加一行规则栏
    /// (分流器: 开关 + 物品 + 下限档; 分拣器: 下限档).
    ///   - 时机: OnCircleFilterClick / OnSelectFilterClick 预处理缓存目标端口/实体, Popup postfix 建行.
    ///   - 清理: _OnClose 前销毁行, 之后清空缓存目标.
    ///   - 读写: GetSplitterRule/GetSorterMin 读规则, 每次改动写 SetSplitterRule / SetSorterMin / ClearSorterMin.
    ///   - Apply() 失败则只在日志里留一条
    /// </summary>
    internal static class QualityFilterPicker
    {
        internal const string Tag = "[QSystem][filterpicker] ";
        /// <summary>
        /// These names are given to the created GameObjects so the row and its controls can be told
        /// apart in the hierarchy.
        /// </summary>
        internal const string RowName = "QSystemFilterPickerRow";
        internal const string SwitchName = "QSystemFilterPickerSwitch";
        internal const string ItemName = "QSystemFilterPickerItem";
        internal const string MinusName = "QSystemFilterPickerMinus";
        internal const string MinName = "QSystemFilterPickerMin";
        internal const string PlusName = "QSystemFilterPickerPlus";
        /// <summary>
        /// The row is 28 units tall and sits 6 units above the bottom edge of the picker panel.
        /// </summary>
        private const float RowHeight = 28f;
        private const float RowBottom = 6f;
        /// <summary>
        /// Row width used when the panel width cannot be read or is 40 or less.
        /// </summary>
        private const float FallbackWidth = 620f;
        /// <summary>
        /// Layer 5 is Unity's built-in UI layer.
        /// </summary>
        private const int LayerUi = 5;

        /// <summary>
        /// _clicks counts every switch, step and pick interaction; _writes counts the rule writes
        /// that reached QualityData.
        /// </summary>
        private static bool _armed;
        private static int _clicks;
        private static int _writes;
        /// <summary>
        /// What the picker was opened for. It is set by the click prefixes and cleared by the close
        /// postfix or by failures. With None, PopupPostfix builds nothing.
        /// </summary>
        private static Kind _kind = Kind.None;
        private static string _reason = "not applied";
        private static int _planetId = -1;
        private static int _entityId;
        /// <summary>
        /// -1 for sorters and when there is no target; otherwise the splitter slot index.
        /// </summary>
        private static int _port = -1;
        /// <summary>
        /// Working copy of the rule being edited. Only WriteSplitterRule and OnStepMin push it to
        /// QualityData.
        /// </summary>
        private static int _itemId;
        private static int _min;
        private static bool _on;
        private static UIItemPicker _picker;
        /// <summary>
        /// _row and the three text references are nulled together in DestroyRow, so RefreshRow
        /// skips labels that do not exist.
        /// </summary>
        private static RectTransform _row;
        private static Text _switchText;
        private static Text _itemText;
        private static Text _minText;

        private enum Kind
        {
            None = 0,
            Splitter = 1,
            Sorter = 2,
        }

        internal static bool Armed { get { return _armed; } }
        internal static string Reason { get { return _reason; } }

        internal static string Describe()
        {
            if (!_armed) { return "NOT ARMED (" + _reason + ")"; }
            return "armed (vanilla item picker footer; clicks=" + _clicks + " writes=" + _writes + ")";
        }

        internal static void Apply(Harmony harmony)
        {
            // Reset first, so a repeated Apply starts from the unarmed state.
            _armed = false;
            _reason = "not applied";
            if (harmony == null) { _reason = "harmony null"; return; }
            bool spl = QualityConfig.SplitterQualityFilterEnabled;
            bool sor = QualityConfig.SorterQualityFilterEnabled;
            if (!spl && !sor)
            {
                _reason = "feature off";
                QualityEnv.LogInfo(Tag + "picker UI NOT ARMED (quality filter features off)");
                return;
            }
            try
            {
                // Each entry hook is installed only for an enabled feature, while the popup and
                // close hooks are always installed. The Patch* helpers warn and return instead of
                // throwing when a method is missing, so only an exception from Harmony itself
                // leaves the feature unarmed.
                if (spl) { PatchSplitterEntry(harmony); }
                if (sor) { PatchSorterEntry(harmony); }
                PatchPopup(harmony);
                PatchClose(harmony);
                _armed = true;
                _reason = "armed";
                QualityEnv.LogInfo(Tag + "picker UI registered: splitter=" + spl + " sorter=" + sor);
            }
            catch (Exception e)
            {
                _reason = "patch failed";
                QualityEnv.WarnOnce("filterpicker.apply", e);
            }
        }

        private static void PatchSplitterEntry(Harmony harmony)
        {
            // Matched by exact signature: an instance method taking a single int slot.
            MethodInfo mi = typeof(UISplitterWindow).GetMethod(
                "OnCircleFilterClick",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null, new Type[] { typeof(int) }, null);
            MethodInfo prefix = typeof(QualityFilterPicker).GetMethod(
                "SplitterClickPrefix", BindingFlags.Static | BindingFlags.NonPublic);
            if (mi == null || prefix == null)
            {
                // "splitter 口过滤" 界面的入口方法改版了 (找不到同名方法).
                QualityEnv.WarnOnce("filterpicker.splitter.entry",
                    Tag + "splitter filter entry not found; splitter rules can still be edited from the splitter window? (no)");
                return;
            }
            // Installed as a prefix so the target is cached before the game's handler opens the
            // picker.
            harmony.Patch(mi, prefix: new HarmonyMethod(prefix));
        }

        private static void PatchSorterEntry(Harmony harmony)
        {
            MethodInfo mi = typeof(UIInserterWindow).GetMethod(
                "OnSelectFilterClick",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null, Type.EmptyTypes, null);
            MethodInfo prefix = typeof(QualityFilterPicker).GetMethod(
                "SorterClickPrefix", BindingFlags.Static | BindingFlags.NonPublic);
            if (mi == null || prefix == null)
            {
                // "分类器物品筛选" 界面的入口方法改版了 (找不到同名方法).
                QualityEnv.WarnOnce("filterpicker.sorter.entry",
                    Tag + "sorter filter entry not found; sorter thresholds cannot be edited from the picker");
                return;
            }
            harmony.Patch(mi, prefix: new HarmonyMethod(prefix));
        }

        private static void PatchPopup(Harmony harmony)
        {
            // Only the public static Popup(Vector2, Action<ItemProto>) overload is patched; picker
            // openings through other overloads get no row.
            MethodInfo mi = typeof(UIItemPicker).GetMethod(
                "Popup",
                BindingFlags.Static | BindingFlags.Public,
                null, new Type[] { typeof(Vector2), typeof(Action<ItemProto>) }, null);
            MethodInfo post = typeof(QualityFilterPicker).GetMethod(
                "PopupPostfix", BindingFlags.Static | BindingFlags.NonPublic);
            if (mi == null || post == null)
            {
                QualityEnv.WarnOnce("filterpicker.popup",
                    Tag + "UIItemPicker.Popup not found; picker footer cannot be attached");
                return;
            }
            harmony.Patch(mi, postfix: new HarmonyMethod(post));
        }

        private static void PatchClose(Harmony harmony)
        {
            // 只 hook _OnClose: 关闭前销毁行, 关闭后清空缓存目标.
            MethodInfo closeMi = typeof(UIItemPicker).GetMethod(
                "_OnClose", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null, Type.EmptyTypes, null);
            if (closeMi == null) { return; }
            MethodInfo pre = typeof(QualityFilterPicker).GetMethod("ClosePrefix", BindingFlags.Static | BindingFlags.NonPublic);
            MethodInfo post = typeof(QualityFilterPicker).GetMethod("ClosePostfix", BindingFlags.Static | BindingFlags.NonPublic);
            // Prefix and postfix go on the same method, so the row is destroyed before the game's
            // close logic and the target is cleared after it.
            if (pre != null && post != null) { harmony.Patch(closeMi, prefix: new HarmonyMethod(pre), postfix: new HarmonyMethod(post)); }
        }

        // 点击分流器口打开「分流物品设置」前, 把缓存目标指向被点的槽位.
        // 只取端口, 不在这里读规则: 规则在 Popup postfix 里读.
        private static void SplitterClickPrefix(UISplitterWindow __instance, int slot)
        {
            try
            {
                // While a picker is already open the cached target is left unchanged.
                if (UIItemPicker.isOpened || __instance == null)
                {
                    return;
                }
                if (!QualityConfig.SplitterQualityFilterEnabled) { return; }
                int id = __instance.splitterId;
                // A splitter id outside the pool, or an id of 0 or less, leaves the previous
                // target in place.
                if (id <= 0 || __instance.traffic == null || __instance.traffic.splitterPool == null
                    || id >= __instance.traffic.splitterPool.Length) { return; }
                PlanetFactory factory = __instance.factory;
                if (factory == null || factory.planet == null) { return; }
                SplitterComponent sp = __instance.traffic.splitterPool[id];
                // A pool slot whose id does not match, or which has no entity, is treated as stale
                // and ignored.
                if (sp.id != id || sp.entityId <= 0) { return; }
                _kind = Kind.Splitter;
                _planetId = factory.planet.id;
                _entityId = sp.entityId;
                // The slot doubles as the port index. It also picks the title letter: slot 0 shows
                // A, slot 1 shows B.
                _port = slot;
                // Placeholders only; the stored rule is read in PopupPostfix once the picker is
                // known to be open.
                _itemId = 0;
                _min = 0;
                _on = false;
            }
            catch (Exception e)
            {
                // A failure clears the kind so the following popup adds no row.
                _kind = Kind.None;
                QualityEnv.WarnOnce("filterpicker.splitter.click", e);
            }
        }

        private static void SorterClickPrefix(UIInserterWindow __instance)
        {
            try
            {
                if (UIItemPicker.isOpened || __instance == null)
                {
                    return;
                }
                if (!QualityConfig.SorterQualityFilterEnabled) { return; }
                int id = __instance.inserterId;
                PlanetFactory factory = __instance.factory;
                if (id <= 0 || factory == null || factory.planet == null) { return; }
                if (__instance.factorySystem == null || __instance.factorySystem.inserterPool == null
                    || id >= __instance.factorySystem.inserterPool.Length) { return; }
                InserterComponent ins = __instance.factorySystem.inserterPool[id];
                if (ins.id != id || ins.entityId <= 0) { return; }
                _kind = Kind.Sorter;
                _planetId = factory.planet.id;
                _entityId = ins.entityId;
                // Sorters have no port, and WriteSplitterRule refuses to write while _port is -1.
                _port = -1;
                _itemId = 0;
                _min = 0;
                _on = false;
            }
            catch (Exception e)
            {
                _kind = Kind.None;
                QualityEnv.WarnOnce("filterpicker.sorter.click", e);
            }
        }

        /// <summary>
        /// Harmony binds __0 and __1 to Popup's arguments by position. The body ignores them and
        /// reads the picker from UIRoot instead.
        /// </summary>
        private static void PopupPostfix(Vector2 __0, Action<ItemProto> __1)
        {
            try
            {
                // A row is only built for a picker opened right after one of the click prefixes
                // cached a target.
                if (_kind == Kind.None || UIRoot.instance == null || UIRoot.instance.uiGame == null)
                {
                    return;
                }
                UIItemPicker picker = UIRoot.instance.uiGame.itemPicker;
                // If the picker did not actually open, the target is dropped so it cannot attach
                // to a later, unrelated popup.
                if (picker == null || !picker.active || picker.pickerTrans == null)
                {
                    _kind = Kind.None;
                    return;
                }
                _picker = picker;
                if (_kind == Kind.Splitter)
                {
                    // The config is checked again because it may have changed between the click
                    // and the popup.
                    if (!QualityConfig.SplitterQualityFilterEnabled || _planetId < 0 || _port < 0)
                    {
                        _kind = Kind.None;
                        return;
                    }
                    int rule = QualityData.GetSplitterRule(_planetId, _entityId, _port);
                    _itemId = QualityMath.SplitterRuleItem(rule);
                    _min = QualityMath.SplitterRuleMin(rule);
                    // The switch reads as on exactly when the stored rule is not empty.
                    _on = !QualityMath.SplitterRuleIsEmpty(rule);
                    BuildRow(picker, true);
                    // Only splitters wrap the return callback; a sorter pick goes straight to the
                    // game's callback.
                    WrapReturn(picker);
                }
                else
                {
                    if (!QualityConfig.SorterQualityFilterEnabled || _planetId < 0)
                    {
                        _kind = Kind.None;
                        return;
                    }
                    _min = QualityData.GetSorterMin(_planetId, _entityId);
                    // A sorter counts as on whenever a positive minimum is stored.
                    _on = _min > 0;
                    BuildRow(picker, false);
                }
                RefreshRow();
            }
            catch (Exception e)
            {
                QualityEnv.WarnOnce("filterpicker.popup", e);
                // On failure any partly built row is removed.
                DestroyRow();
            }
        }

        private static void ClosePrefix()
        {
            DestroyRow();
        }

        private static void ClosePostfix()
        {
            // Clearing the target here means the next popup needs a fresh click prefix before it
            // gets a row.
            _kind = Kind.None;
            _planetId = -1;
            _entityId = 0;
            _port = -1;
            _picker = null;
        }

        // 把 onReturn 挂一层: 选中的物品先写进分流规则, 再交给原回调.
        private static void WrapReturn(UIItemPicker picker)
        {
            // Captures whatever onReturn holds once Popup has returned and chains to it.
            Action<ItemProto> original = picker.onReturn;
            picker.onReturn = delegate (ItemProto proto)
            {
                // The rule write runs first, and its exceptions are swallowed, so the game's own
                // callback always runs afterwards.
                try { OnProtoPicked(proto); }
                catch (Exception e) { QualityEnv.WarnOnce("filterpicker.return", e); }
                if (original != null) { original(proto); }
            };
        }

        private static void OnProtoPicked(ItemProto proto)
        {
            _clicks++;
            // A null pick or a non-splitter target counts as a click but writes nothing.
            if (proto == null || _kind != Kind.Splitter) { return; }
            _itemId = proto.ID;
            // Picking an item implicitly turns the rule on.
            _on = true;
            WriteSplitterRule();
            RefreshRow();
        }

        // ---- UI 构建 (行挂在选择器面板底部) ----
        private static void BuildRow(UIItemPicker picker, bool splitter)
        {
            // Any previous row is removed first, so reopening the picker never stacks rows.
            DestroyRow();
            RectTransform panel = picker.pickerTrans;   // 选择器面板自身, 底部即选择器底部
            float width = FallbackWidth;
            try
            {
                // Leaves an 8-unit margin on each side and clamps to 360–900. For example, a
                // 500-wide panel gives 484, a 300-wide panel gives 360, and a 1000-wide panel
                // gives 900.
                if (panel.rect.width > 40f)
                {
                    width = Mathf.Clamp(panel.rect.width - 16f, 360f, 900f);
                }
            }
            catch (Exception)
            {
                width = FallbackWidth;
            }

            GameObject go = new GameObject(RowName, typeof(RectTransform));
            go.layer = LayerUi;
            RectTransform rt = go.transform as RectTransform;
            rt.SetParent(panel, false);
            // Anchored at bottom-centre with a bottom pivot, so the row is centred horizontally
            // and its lower edge sits RowBottom above the panel bottom.
            rt.anchorMin = new Vector2(0.5f, 0f);
            rt.anchorMax = new Vector2(0.5f, 0f);
            rt.pivot = new Vector2(0.5f, 0f);
            rt.anchoredPosition = new Vector2(0f, RowBottom);
            rt.sizeDelta = new Vector2(width, RowHeight);
            rt.localScale = Vector3.one;
            Image bg = go.AddComponent<Image>();
            bg.color = new Color(0.04f, 0.07f, 0.11f, 0.92f);
            // The background takes pointer events over the row's empty area.
            bg.raycastTarget = true;
            // Moved to last sibling so the row draws above the panel's other children.
            go.transform.SetAsLastSibling();
            // Left-to-right cursor for the title, switch and item label.
            float x = 8f;

            // The splitter title includes the port letter derived from _port.
            Text label = CreateLabel(rt, "QSystemFilterPickerTitle", x, 4f, 118f, 20f, splitter ? ("口" + (char)('A' + _port) + " 品质分流") : "分拣器 品质阈值", 14);

            if (splitter)
            {
                // 开关 (开/关两态)
                x += 122f;
                // The switch starts at x = 130 (8 plus the title's 122 width). The item label then
                // starts at x = 180.
                Button swBtn = CreateButton(rt, SwitchName, x, 2f, 44f, 24f, delegate
                {
                    OnToggleSwitch();
                });
                _switchText = CreateLabel(swBtn.transform, "QSystemFilterPickerSwitchText", 0f, 2f, 44f, 20f, "关", 14);
                _switchText.alignment = TextAnchor.MiddleCenter;
                x += 50f;
                _itemText = CreateLabel(rt, ItemName, x, 4f, 150f, 20f, "物品: 任意物品", 14);
            }

            // 下限档 (任何模式都有) 固定在行尾
            float right = width - 8f;
            // The minimum controls are laid out from the right edge leftwards. For width 484: plus
            // spans 446–476, the minimum text 380–442, and minus 348–378.
            Button plus = CreateButton(rt, PlusName, right - 30f, 2f, 30f, 24f, delegate
            {
                OnStepMin(true);
            });
            right -= 34f;
            _minText = CreateLabel(rt, MinName, right - 62f, 4f, 62f, 20f, "不限", 14);
            _minText.alignment = TextAnchor.MiddleCenter;
            right -= 64f;
            Button minus = CreateButton(rt, MinusName, right - 30f, 2f, 30f, 24f, delegate
            {
                OnStepMin(false);
            });
            if (plus != null) { CreateCaption(plus.transform, "QSystemFilterPickerPlusText", "+"); }
            if (minus != null) { CreateCaption(minus.transform, "QSystemFilterPickerMinusText", "-"); }
            if (label != null) { label.raycastTarget = false; }
            // DestroyRow removes this object together with every control created under it.
            _row = rt;
        }

        private static void CreateCaption(Transform parent, string name, string caption)
        {
            Text caps = CreateLabel(parent, name, 0f, 2f, 30f, 20f, caption, 15);
            caps.alignment = TextAnchor.MiddleCenter;
        }

        private static void DestroyRow()
        {
            if (_row != null)
            {
                // Destroying the row's GameObject removes its child controls as well. The
                // references are nulled even if Destroy throws.
                try { UnityEngine.Object.Destroy(_row.gameObject); }
                catch (Exception) { }
            }
            _row = null;
            _switchText = null;
            _itemText = null;
            _minText = null;
        }

        // RectTransform 左上锚 + Image 底色
        private static GameObject CreateVisual(Transform parent, string name, float x, float y, float width, float height, Color color, bool raycast)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.layer = LayerUi;
            RectTransform rt = go.transform as RectTransform;
            rt.SetParent(parent, false);
            // Top-left anchor and pivot. Because y is given downwards it is negated, so y = 4
            // places the element 4 units below the parent's top.
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(x, -y);
            rt.sizeDelta = new Vector2(width, height);
            rt.localScale = Vector3.one;
            Image image = go.AddComponent<Image>();
            image.color = color;
            image.raycastTarget = raycast;
            return go;
        }

        private static Button CreateButton(Transform parent, string name, float x, float y, float width, float height, Action onClick)
        {
            GameObject go = CreateVisual(parent, name, x, y, width, height, new Color(0.16f, 0.24f, 0.32f, 0.95f), true);
            Button button = go.AddComponent<Button>();
            Image image = go.GetComponent<Image>();
            button.targetGraphic = image;
            // With no transition the button's colour does not change on hover or press.
            button.transition = Selectable.Transition.None;
            if (onClick != null)
            {
                // The handler is wrapped so an exception is logged once and does not propagate out
                // of the click event.
                button.onClick.AddListener(delegate
                {
                    try { onClick(); }
                    catch (Exception e) { QualityEnv.WarnOnce("filterpicker.button", e); }
                });
            }
            return button;
        }

        private static Text CreateLabel(Transform parent, string name, float x, float y, float width, float height, string text, int fontSize)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.layer = LayerUi;
            RectTransform rt = go.transform as RectTransform;
            rt.SetParent(parent, false);
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(x, -y);
            rt.sizeDelta = new Vector2(width, height);
            rt.localScale = Vector3.one;
            Text label = go.AddComponent<Text>();
            label.font = ResolveFont();
            label.fontSize = fontSize;
            label.alignment = TextAnchor.MiddleLeft;
            // Overflow modes let text extend past its small rect instead of being wrapped or
            // clipped.
            label.horizontalOverflow = HorizontalWrapMode.Overflow;
            label.verticalOverflow = VerticalWrapMode.Overflow;
            // Labels never take clicks, so captions placed on buttons do not block them.
            label.raycastTarget = false;
            label.text = text;
            label.color = LabelColor();
            return label;
        }

        private static Font ResolveFont()
        {
            try
            {
                // Borrows the font of the splitter window title so the row matches the game's
                // text. Falls back to Unity's built-in Arial when that font is unavailable.
                UISplitterWindow uiWin = UIRoot.instance != null && UIRoot.instance.uiGame != null
                    ? UIRoot.instance.uiGame.splitterWindow
                    : null;
                if (uiWin != null && uiWin.titleText != null && uiWin.titleText.font != null)
                {
                    return uiWin.titleText.font;
                }
            }
            catch (Exception) { }
            return Resources.GetBuiltinResource<Font>("Arial.ttf");
        }

        private static Color LabelColor()
        {
            return new Color(0.92f, 0.95f, 1f, 1f);
        }

        private static void OnToggleSwitch()
        {
            _clicks++;
            // Only splitter rows have a switch. For other kinds the toggle just redraws.
            _on = !_on;
            if (_kind == Kind.Splitter) { WriteSplitterRule(); }
            RefreshRow();
        }

        private static void OnStepMin(bool forward)
        {
            _clicks++;
            // The minimum moves by one tier in either direction, as defined by QualityMath.
            _min = forward ? QualityMath.NextQualityMin(_min) : QualityMath.PrevQualityMin(_min);
            if (_kind == Kind.Splitter)
            {
                // Changing the minimum also turns the splitter rule on.
                _on = true;   // 调下限档视为开启
                WriteSplitterRule();
            }
            else if (_kind == Kind.Sorter)
            {
                if (_planetId >= 0 && _entityId > 0)
                {
                    // A minimum of 0 or less removes the sorter entry instead of storing a zero.
                    if (_min <= 0)
                    {
                        QualityData.ClearSorterMin(_planetId, _entityId);
                    }
                    else
                    {
                        QualityData.SetSorterMin(_planetId, _entityId, _min);
                    }
                    _writes++;
                    QualityEnv.LogInfo(Tag + "sorter min=" + _min + " p=" + _planetId + " e=" + _entityId);
                }
            }
            RefreshRow();
        }

        private static void WriteSplitterRule()
        {
            if (_kind != Kind.Splitter || _planetId < 0 || _entityId <= 0 || _port < 0)
            {
                return;
            }
            // Switching off stores SplitterRuleNone but keeps _itemId and _min in memory, so
            // switching back on re-packs the same item and minimum.
            int rule = _on ? QualityMath.PackSplitterRule(_itemId, _min) : QualityMath.SplitterRuleNone;
            QualityData.SetSplitterRule(_planetId, _entityId, _port, rule);
            _writes++;
            QualityEnv.LogInfo(Tag + "splitter port=" + _port + " on=" + _on + " item=" + _itemId + " min=" + _min + " p=" + _planetId + " e=" + _entityId);
        }

        private static void RefreshRow()
        {
            if (_switchText != null)
            {
                _switchText.text = _on ? "开" : "关";
            }
            if (_itemText != null)
            {
                _itemText.text = "物品: " + QualityMath.SplitterRuleItemText(_itemId, ItemNameOf(_itemId));
            }
            if (_minText != null)
            {
                if (_kind == Kind.Sorter)
                {
                    _minText.text = QualityMath.SplitterRuleMinText(_min);
                }
                else
                {
                    // A splitter that is off shows the text for minimum 0, even though _min keeps
                    // its value.
                    _minText.text = QualityMath.SplitterRuleMinText(_on ? _min : 0);
                }
            }
        }

        private static string ItemNameOf(int itemId)
        {
            // An id of 0 or less passes null as the name to SplitterRuleItemText.
            if (itemId <= 0)
            {
                return null;
            }
            try
            {
                ItemProto it = LDB.items.Select(itemId);
                if (it != null)
                {
                    return it.name;
                }
            }
            catch (Exception) { }
            // Used when the lookup returns null or throws, for example "#1101" for id 1101.
            return "#" + itemId;
        }
    }
}

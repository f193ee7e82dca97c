/*
 * Adds a per-sorter quality threshold to the sorter window by hooking four UIInserterWindow
 * methods with Harmony postfixes. Apply installs the hooks and sets _armed, which every hook
 * except the unregister one checks before acting. Each hook maps the open window to a planet id
 * and entity id through TryResolve, then reads or writes the threshold in QualityData for that
 * pair. The per-frame hook rewrites the filter caption, the register and unregister hooks attach
 * and detach the right-click handler, and the reset hook clears the threshold. Click and caption
 * counters feed Describe.
 */
namespace DSPQualitySystem.Patches
{
    using System;
    using System.Reflection;
    using HarmonyLib;
    using UnityEngine;
    using UnityEngine.UI;

    // ------------------------------------------------------------------
    // UI for the sorter quality filter.
    //
    // The sorter window's filter text shows the active quality threshold,
    // shift+right-click on the filter icon cycles the threshold
    // (ctrl+shift+right-click clears it), and the window's filter reset
    // button also clears the threshold.
    //
    // Refresh runs on the window's own per-frame update (_OnUpdate).
    // ------------------------------------------------------------------
    internal static class SorterFilterUi
    {
        internal const string Tag = "[QSystem][sorterfilter] ";

        /// <summary>
        /// _armed becomes true only after Apply has installed at least one hook; _reason holds the
        /// text Describe shows while not armed.
        /// </summary>
        private static bool _armed;
        private static string _reason = "not applied";
        /// <summary>
        /// Gates the local WarnOnce: once set, later exceptions caught in the hooks and the click
        /// handler are not logged until ResetState clears it.
        /// </summary>
        private static bool _warned;
        /// <summary>
        /// Counters reported by Describe; _texts can grow once per frame while a sorter with a
        /// threshold is shown.
        /// </summary>
        private static int _clicks;
        private static int _texts;

        internal static bool Armed { get { return _armed; } }

        /// <summary>
        /// Reports the counters when armed, otherwise the stored reason.
        /// </summary>
        internal static string Describe()
        {
            return _armed
                ? "armed (ui clicks=" + _clicks + ", captions=" + _texts + ")"
                : "NOT ARMED (ui " + _reason + ")";
        }

        /// <summary>
        /// Reopens only the warning gate; armed state, reason and counters are kept.
        /// </summary>
        internal static void ResetState()
        {
            _warned = false;
        }

        /// <summary>
        /// The order of the checks decides _reason: a null Harmony instance is reported before the
        /// config switch, and a missing helper stops Apply before anything is patched. The feature
        /// counts as armed if any one of the four hooks was installed, so a window lacking one
        /// method still gets the others.
        /// </summary>
        internal static void Apply(Harmony harmony)
        {
            if (harmony == null) { _reason = "harmony null"; return; }
            if (!QualityConfig.SorterQualityFilterEnabled) { _reason = "feature off"; return; }
            try
            {
                // The postfixes are private, so they are found with NonPublic; any null aborts
                // Apply with no hooks installed.
                MethodInfo pUpdate = typeof(SorterFilterUi).GetMethod("UpdatePostfix", BindingFlags.Static | BindingFlags.NonPublic);
                MethodInfo pReg = typeof(SorterFilterUi).GetMethod("RegPostfix", BindingFlags.Static | BindingFlags.NonPublic);
                MethodInfo pUnreg = typeof(SorterFilterUi).GetMethod("UnregPostfix", BindingFlags.Static | BindingFlags.NonPublic);
                MethodInfo pReset = typeof(SorterFilterUi).GetMethod("ResetPostfix", BindingFlags.Static | BindingFlags.NonPublic);
                if (pUpdate == null || pReg == null || pUnreg == null || pReset == null)
                {
                    _reason = "helper missing";
                    return;
                }

                // Each PatchOne returns 1 or 0, so patched ends between 0 and 4.
                int patched = 0;
                patched += PatchOne(harmony, "UIInserterWindow", "_OnUpdate", Type.EmptyTypes, pUpdate);
                patched += PatchOne(harmony, "UIInserterWindow", "_OnRegEvent", Type.EmptyTypes, pReg);
                patched += PatchOne(harmony, "UIInserterWindow", "_OnUnregEvent", Type.EmptyTypes, pUnreg);
                patched += PatchOne(harmony, "UIInserterWindow", "OnResetFilterButtonClick", Type.EmptyTypes, pReset);

                if (patched <= 0)
                {
                    _reason = "anchor not found";
                    QualityEnv.WarnOnce("sorterfilter.ui.apply", Tag + "NOT ARMED (UIInserterWindow anchor not found): sorter quality UI stays vanilla");
                    return;
                }

                _armed = true;
                _reason = "armed";
                QualityEnv.LogInfo(Tag + "ui patch registered: UIInserterWindow methods=" + patched + " [Shift+right-click = quality threshold]");
            }
            catch (Exception e)
            {
                _armed = false;
                _reason = "apply failed";
                QualityEnv.WarnOnce("sorterfilter.ui.apply", e);
            }
        }

        /// <summary>
        /// Resolves only the name UIInserterWindow; any other type name yields 0. The target is
        /// matched by its exact parameter list, on instance methods of any visibility, and is
        /// patched with a postfix only. A failure is warned under a key per method name and counted
        /// as 0, so the remaining hooks are still tried.
        /// </summary>
        private static int PatchOne(Harmony harmony, string typeName, string methodName, Type[] args, MethodInfo postfix)
        {
            try
            {
                Type t = typeName == "UIInserterWindow" ? typeof(UIInserterWindow) : null;
                if (t == null) { return 0; }
                MethodInfo m = t.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, args, null);
                if (m == null) { return 0; }
                harmony.Patch(m, null, new HarmonyMethod(postfix), null, null);
                return 1;
            }
            catch (Exception e)
            {
                QualityEnv.WarnOnce("sorterfilter.ui.patch." + methodName, e);
                return 0;
            }
        }

        // ------------------------------------------------------------------
        // Native-cadence text refresh (_OnUpdate postfix).
        // ------------------------------------------------------------------
        private static void UpdatePostfix(UIInserterWindow __instance)
        {
            // Without armed state, a resolved sorter or a threshold above 0, the caption stays
            // exactly as the game wrote it.
            if (!_armed || __instance == null) { return; }
            try
            {
                int planetId;
                int entityId;
                if (!TryResolve(__instance, out planetId, out entityId)) { return; }
                int min = QualityData.GetSorterMin(planetId, entityId);
                if (min <= 0 || __instance.filterText == null) { return; }

                // The preamble is the name of the item the sorter filters when filter is non-zero;
                // if no filter is set, no item is found or the lookup throws, the caption's
                // current text is used instead.
                string preamble = null;
                try
                {
                    InserterComponent ic = __instance.factory.factorySystem.inserterPool[__instance.inserterId];
                    if (ic.filter != 0)
                    {
                        ItemProto item = LDB.items.Select(ic.filter);
                        if (item != null) { preamble = item.name; }
                    }
                }
                catch (Exception)
                {
                    // Name lookup failure falls back to existing text verbatim.
                }
                if (preamble == null) { preamble = __instance.filterText.text; }
                // SorterFilterText combines the preamble with the threshold, and the result
                // replaces the caption on every frame a threshold is set.
                __instance.filterText.text = QualityMath.SorterFilterText(preamble, min);
                _texts++;
            }
            catch (Exception e)
            {
                WarnOnce("sorterfilter.ui.update", e);
            }
        }

        // ------------------------------------------------------------------
        // Shift+right-click on the sorter's filter icon cycles the threshold.
        // ------------------------------------------------------------------
        private static void RegPostfix(UIInserterWindow __instance)
        {
            // Runs each time the window registers its events; the handler is a static method, so
            // UnregPostfix can remove the same delegate.
            if (!_armed || __instance == null || __instance.filterButton == null) { return; }
            try
            {
                __instance.filterButton.onRightClick += OnFilterRightClick;
            }
            catch (Exception e)
            {
                WarnOnce("sorterfilter.ui.reg", e);
            }
        }

        /// <summary>
        /// Not gated on _armed, so a handler attached earlier is still removed.
        /// </summary>
        private static void UnregPostfix(UIInserterWindow __instance)
        {
            if (__instance == null || __instance.filterButton == null) { return; }
            try
            {
                __instance.filterButton.onRightClick -= OnFilterRightClick;
            }
            catch (Exception)
            {
                // The window can already be detached when this runs.
            }
        }

        /// <summary>
        /// The click event carries no window reference, so the sorter window is taken from UIRoot
        /// and must be active; the slot argument is not read.
        /// </summary>
        private static void OnFilterRightClick(int slot)
        {
            try
            {
                UIGame uiGame = UIRoot.instance == null ? null : UIRoot.instance.uiGame;
                UIInserterWindow w = uiGame == null ? null : uiGame.inserterWindow;
                if (w == null || !w.active) { return; }
                int planetId;
                int entityId;
                if (!TryResolve(w, out planetId, out entityId)) { return; }
                // Gesture = shift+right-click on the filter icon; with ctrl held
                // the threshold is cleared. Plain clicks fall through without cycling.
                bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
                bool clear = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
                // Without shift nothing changes. Ctrl only matters together with shift: ctrl+shift
                // stores 0, and shift alone advances the stored value through NextQualityMin.
                if (!shift) { return; }
                int old = QualityData.GetSorterMin(planetId, entityId);
                int next = clear ? 0 : QualityMath.NextQualityMin(old);
                QualityData.SetSorterMin(planetId, entityId, next);
                _clicks++;
                // The caption is rewritten at once instead of waiting for the next frame. Text
                // from the threshold marker onward is cut off first, so SorterFilterText receives
                // only the preamble and the suffix is not doubled.
                if (w.filterText != null)
                {
                    string preamble = w.filterText.text;
                    int cut = preamble == null ? -1 : preamble.IndexOf("  品质≥", StringComparison.Ordinal);
                    if (cut >= 0) { preamble = preamble.Substring(0, cut); }
                    w.filterText.text = QualityMath.SorterFilterText(preamble, next);
                }
                QualityEnv.LogInfo(Tag + "ui threshold p=" + planetId + " e=" + entityId + " " + old + " -> " + next + " clicks=" + _clicks);
            }
            catch (Exception e)
            {
                WarnOnce("sorterfilter.ui.click", e);
            }
        }

        /// <summary>
        /// Runs after the window's own reset handler, so pressing reset also removes the stored
        /// quality threshold for that sorter.
        /// </summary>
        private static void ResetPostfix(UIInserterWindow __instance)
        {
            if (!_armed || __instance == null) { return; }
            try
            {
                int planetId;
                int entityId;
                if (!TryResolve(__instance, out planetId, out entityId)) { return; }
                // The window's filter reset also clears the quality threshold.
                QualityData.ClearSorterMin(planetId, entityId);
                QualityEnv.LogInfo(Tag + "ui threshold cleared by reset button p=" + planetId + " e=" + entityId);
            }
            catch (Exception e)
            {
                WarnOnce("sorterfilter.ui.reset", e);
            }
        }

        // Resolves the open window's sorter: factory -> planet -> factorySystem ->
        // inserterPool[inserterId] -> entityId.
        private static bool TryResolve(UIInserterWindow window, out int planetId, out int entityId)
        {
            // Both outputs start at -1 and are set back to -1 on an exception, so a false result
            // never comes with a half-filled pair.
            planetId = -1;
            entityId = -1;
            try
            {
                if (window.factory == null || window.factory.planet == null) { return false; }
                FactorySystem fs = window.factory.factorySystem;
                int inserterId = window.inserterId;
                // Rejects ids of 0 or less and ids beyond the pool, then requires the pool entry
                // to carry the same id and a positive entity id, which filters out entries that do
                // not belong to the window's inserter.
                if (fs == null || fs.inserterPool == null || inserterId <= 0 || inserterId >= fs.inserterPool.Length) { return false; }
                InserterComponent ic = fs.inserterPool[inserterId];
                if (ic.id != inserterId || ic.entityId <= 0) { return false; }
                planetId = window.factory.planet.id;
                entityId = ic.entityId;
                return true;
            }
            catch (Exception)
            {
                planetId = -1;
                entityId = -1;
                return false;
            }
        }

        /// <summary>
        /// One flag covers every key: after the first exception is logged, later ones from any hook
        /// stay silent until ResetState.
        /// </summary>
        private static void WarnOnce(string key, Exception e)
        {
            if (_warned) { return; }
            _warned = true;
            QualityEnv.WarnOnce(key, e);
        }
    }
}

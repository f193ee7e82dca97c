/*
 * Makes splitters that have quality-first switched on take their inputs in an order planned from
 * the inc values of their cargo. Apply registers one prefix on both splitter update methods and a
 * postfix on the splitter window's open method. Every hook checks _armed first, so a skipped or
 * failed Apply leaves the game's own distribution in place. The prefix permutes the four input
 * belt ids of the splitter passed by ref, and the original update then runs on those ids. The
 * per-splitter flag lives in QualityData and is changed by F3 or by the window checkbox. Both
 * paths resolve the splitter through TryGetCurrentSplitter and end in RefreshTitle, which rewrites
 * the title and syncs the checkbox row.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

// Splitter "quality first". A prefix on CargoTraffic.UpdateSplitter and
// UpdateSplitterAsync reorders the four input belt ids before the vanilla walk.
// The order is planned from the inc value of the cargo at each input belt's rear.
// The setting is kept per splitter, keyed by planet id and entity id. It is
// toggled from the in-window checkbox, or with F3 while the splitter window is
// open, and the window title shows the current state.
namespace DSPQualitySystem.Patches
{
    internal static class SplitterPriority
    {
        private const string Tag = "[QSystem][splitters] ";
        /// <summary>
        /// Set only at the end of a successful Apply and cleared again if Apply throws. The prefix,
        /// the open postfix and the hotkey all return at once while it is false.
        /// </summary>
        private static bool _armed;
        /// <summary>
        /// Status text for Describe and the log. It holds the cause of the last skip or failure, or
        /// "armed".
        /// </summary>
        private static string _reason = "not applied";

        // Count of logged input reorderings (capped, only with DebugProbes on).
        private static int _applyLogs;

        // F3 toggles served by the hotkey poll.
        private static int _toggles;

        // Per-thread scratch arrays: splitters may be updated from several threads.
        [ThreadStatic] private static int[] _points;
        [ThreadStatic] private static int[] _order;
        [ThreadStatic] private static int[] _belts;

        /// <summary>
        /// Field initializers on [ThreadStatic] fields run on one thread only, so each thread
        /// allocates its own four-slot array lazily through these getters. The prefix refills belts
        /// and points on every call, so values left over from another splitter are never read from
        /// them.
        /// </summary>
        private static int[] Points { get { return _points ?? (_points = new int[4]); } }
        private static int[] Order { get { return _order ?? (_order = new int[4]); } }
        private static int[] Belts { get { return _belts ?? (_belts = new int[4]); } }

        /// <summary>
        /// Read by the UI class, so no checkbox row is built while the input patch is off.
        /// </summary>
        internal static bool Armed { get { return _armed; } }

        /// <summary>
        /// Checks run in this order: config switch, then both update targets, then the prefix
        /// looked up by name. Any miss returns before anything is patched. The hooks are found by
        /// their name strings, so renaming UpdatePrefix leaves the feature unarmed, while renaming
        /// OpenPostfix only drops the window row and title marker.
        /// </summary>
        internal static void Apply(Harmony harmony)
        {
            try
            {
                if (harmony == null)
                {
                    _reason = "no harmony instance";
                    return;
                }
                if (!QualityConfig.SplitterQualityPriorityEnabled)
                {
                    _reason = "splitterQualityPriority=false";
                    QualityEnv.LogInfo("[QSystem][splitters] NOT ARMED (" + _reason + "; vanilla distribution)");
                    return;
                }
                var sync = FindUpdate("UpdateSplitter");
                var async = FindUpdate("UpdateSplitterAsync");
                if (sync == null || async == null)
                {
                    _reason = "CargoTraffic.UpdateSplitter(Async) not found";
                    QualityEnv.WarnOnce("splitters.notarmed", "[QSystem][splitters] NOT ARMED (vanilla distribution): " + _reason);
                    return;
                }
                var prefix = typeof(SplitterPriority).GetMethod("UpdatePrefix", BindingFlags.NonPublic | BindingFlags.Static);
                if (prefix == null)
                {
                    _reason = "patch method lookup failed";
                    QualityEnv.WarnOnce("splitters.notarmed", "[QSystem][splitters] NOT ARMED (vanilla distribution): " + _reason);
                    return;
                }
                var hm = new HarmonyMethod(prefix);
                // If a Patch call throws after the first target was already patched, the catch
                // resets _armed. The installed prefix then returns at its first check.
                harmony.Patch(sync, prefix: hm);
                harmony.Patch(async, prefix: hm);
                // Title marker: a postfix on _OnOpen attaches the checkbox row and marks the title.
                // If it cannot be patched, the input reordering stays armed.
                var open = typeof(UISplitterWindow).GetMethod("_OnOpen", BindingFlags.NonPublic | BindingFlags.Instance);
                var openPostfix = typeof(SplitterPriority).GetMethod("OpenPostfix", BindingFlags.NonPublic | BindingFlags.Static);
                bool titleMarker = false;
                if (open != null && openPostfix != null)
                {
                    harmony.Patch(open, postfix: new HarmonyMethod(openPostfix));
                    titleMarker = true;
                }
                // Armed only once both update prefixes are in place. The window hook is optional
                // and does not gate this.
                _armed = true;
                _reason = "armed";
                QualityEnv.LogInfo("[QSystem][splitters] patch registered: CargoTraffic.UpdateSplitter + UpdateSplitterAsync (input-slot permutation)" +
                    (titleMarker ? "; UISplitterWindow._OnOpen (title marker)" : "; title marker NOT patched") +
                    "; hotkey F3 toggles the focused splitter");
            }
            catch (Exception e)
            {
                _armed = false;
                _reason = "EXCEPTION " + e.GetType().Name;
                QualityEnv.WarnOnce("splitters.apply", e);
            }
        }

        /// <summary>
        /// Reports the skip reason while unarmed. Once armed it reports whether the checkbox row
        /// has been built yet or is still waiting for the first window open.
        /// </summary>
        internal static string Describe()
        {
            if (!_armed) return "NOT ARMED (" + _reason + ")";
            return "armed (UpdateSplitter+Async input-order prefix, in-window checkbox " + (SplitterPriorityUi.Built ? "built" : "lazy") + ", F3 toggles, window title marker)";
        }

        /// <summary>
        /// Re-opens the 20-line debug log budget and zeroes the F3 counter. The per-splitter
        /// settings in QualityData are not touched.
        /// </summary>
        internal static void ResetState()
        {
            _applyLogs = 0;
            _toggles = 0;
        }

        // Resolves the splitter shown in the window to its planet id, entity id and
        // current quality-first setting.
        internal static bool TryGetCurrentSplitter(UISplitterWindow window, out int planetId,
            out int entityId, out bool on)
        {
            // The outputs are preset so every early false return leaves -1, -1 and false.
            // RefreshTitle relies on on staying false when the lookup fails.
            planetId = -1;
            entityId = -1;
            on = false;
            try
            {
                if (window == null) return false;
                int structId = window.splitterId;
                CargoTraffic traffic = window.traffic;
                // Id 0 and ids at or past the pool length are rejected before the pool is indexed.
                if (structId <= 0 || traffic == null || traffic.splitterPool == null ||
                    structId >= traffic.splitterPool.Length) return false;
                SplitterComponent splitter = traffic.splitterPool[structId];
                // A pool slot whose stored id differs from the window's id, or that has no entity,
                // is not treated as a live splitter.
                if (splitter.id != structId || splitter.entityId <= 0) return false;
                PlanetData planet = traffic.planet;
                if (planet == null || planet.id <= 0) return false;
                planetId = planet.id;
                entityId = splitter.entityId;
                on = QualityData.GetSplitterPriority(planetId, entityId);
                return true;
            }
            catch (Exception e) { QualityEnv.WarnOnce("splitters.current", e); return false; }
        }

        // ---------------------------------------------------------------------
        private static MethodInfo FindUpdate(string name)
        {
            try
            {
                // Matches only an instance overload whose single parameter is a SplitterComponent
                // passed by ref. Any other signature yields null, and Apply then stays unarmed.
                return typeof(CargoTraffic).GetMethod(name,
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null,
                    new Type[] { typeof(SplitterComponent).MakeByRefType() }, null);
            }
            catch (Exception) { return null; }
        }

        // Runs before UpdateSplitter/UpdateSplitterAsync. Reads the four input
        // belt ids, resolves each to the inc value of the cargo at the belt's rear,
        // lets QualityMath plan the order and writes the permuted ids back.
        private static void UpdatePrefix(CargoTraffic __instance, ref SplitterComponent __0)
        {
            try
            {
                if (!_armed || __instance == null) return;
                // Works on a local copy and writes it back through __0 only after an order is
                // planned. Every early return therefore leaves the caller's struct exactly as it
                // came in.
                SplitterComponent s = __0;
                // Splitters with input priority or preset priority slots keep the vanilla order.
                if (s.id <= 0 || s.entityId <= 0 || s.inPriority || s.prioritySlotPresets > 0) return;
                // Splitters without any connected input stay vanilla.
                if (s.input0 == 0 && s.input1 == 0 && s.input2 == 0 && s.input3 == 0) return;
                PlanetData planet = __instance.planet;
                if (planet == null || planet.id <= 0) return;
                int planetId = planet.id;
                // The flag is read on every update, so a toggle takes effect on the next call with
                // no other signal.
                if (!QualityData.GetSplitterPriority(planetId, s.entityId)) return;
                // Evaluated after the per-splitter flag, so splitters with the setting off never
                // reach it.
                if (!QualityMath.SplitterPriorityApplies(true, true, false)) return;
                CargoTraffic traffic = __instance;
                CargoContainer container = traffic.container;
                if (container == null || container.cargoPool == null) return;
                int[] belts = Belts;
                int[] points = Points;
                int[] order = Order;
                belts[0] = s.input0;
                belts[1] = s.input1;
                belts[2] = s.input2;
                belts[3] = s.input3;
                // Resolve each input belt to the cargo at its path's rear and read that cargo's
                // inc value. A missing belt, path or cargo leaves the slot at -1.
                BeltComponent[] beltPool = traffic.beltPool;
                for (int i = 0; i < 4; i++)
                {
                    // -1 marks a slot with no readable cargo. That covers an empty input, a belt
                    // outside the pool, a belt without a path, and a rear cargo id outside the
                    // cargo pool.
                    points[i] = -1;
                    int b = belts[i];
                    if (b <= 0 || beltPool == null || b >= beltPool.Length) continue;
                    BeltComponent belt = beltPool[b];
                    if (belt.segPathId <= 0) continue;
                    CargoPath path = traffic.GetCargoPath(belt.segPathId);
                    if (path == null) continue;
                    int rearCargoId = path.GetCargoIdAtRear();
                    if (rearCargoId < 0 || rearCargoId >= container.cargoPool.Length) continue;
                    points[i] = container.cargoPool[rearCargoId].inc;
                }
                // points and order are the same per-thread arrays used for the log line below, so
                // the log shows exactly the plan that was applied.
                if (!QualityMath.PlanSplitterInputOrder(points, 4, order))
                    return; // no reordering planned: leave the original input ids untouched
                // order[] holds input-slot indices (0..3); write the belt ids back in that order.
                s.input0 = belts[order[0]];
                s.input1 = belts[order[1]];
                s.input2 = belts[order[2]];
                s.input3 = belts[order[3]];
                // Writing through the ref parameter hands the permuted struct to the original
                // method. It also leaves the permutation in whatever storage the caller passed by
                // ref.
                __0 = s;
                // Logs only while the DebugProbes entry exists and is on, and stops after 20 lines
                // until ResetState.
                if (_applyLogs < PatchCommon.DebugLogLimit && QualityConfig.DebugProbes != null && QualityConfig.DebugProbes.Value)
                {
                    _applyLogs++;
                    QualityEnv.LogInfo("[QSystem][splitters] priority order p=" + planetId +
                        " e=" + s.entityId + " inc=[" + points[0] + "," + points[1] + "," + points[2] + "," + points[3] +
                        "] order=[" + order[0] + "," + order[1] + "," + order[2] + "," + order[3] + "]");
                }
            }
            catch (Exception e) { QualityEnv.WarnOnce("splitters.prefix", e); }
        }

        // Runs after UISplitterWindow._OnOpen: attaches the checkbox row and marks the title.
        private static void OpenPostfix(UISplitterWindow __instance)
        {
            try
            {
                // On every open the row is attached, or rebuilt if it was destroyed. The title is
                // then rewritten from its current text using the stored setting.
                if (!_armed || __instance == null) return;
                SplitterPriorityUi.Attach(__instance);
                RefreshTitle(__instance);
            }
            catch (Exception e) { QualityEnv.WarnOnce("splitters.title", e); }
        }

        // Toggle hotkey: F3 flips the setting of the splitter shown in the open splitter window.
        internal static void HandleHotkey()
        {
            try
            {
                if (!_armed) return;
                // GetKeyDown is true only in the frame the key went down, so this has to be polled
                // once per frame to catch each press.
                if (!UnityEngine.Input.GetKeyDown(KeyCode.F3)) return;
                UIGame game = UIRoot.instance == null ? null : UIRoot.instance.uiGame;
                if (game == null || game.splitterWindow == null) return;
                UISplitterWindow window = game.splitterWindow;
                // Presses are ignored unless the splitter window is showing.
                if (!window.active) return;
                int planetId, entityId;
                bool on;
                if (!TryGetCurrentSplitter(window, out planetId, out entityId, out on)) return;
                // The new value is stored before the refresh, because RefreshTitle reads the
                // setting back from QualityData rather than taking it as an argument.
                bool next = QualityMath.SplitterToggleNext(on);
                QualityData.SetSplitterPriority(planetId, entityId, next);
                RefreshTitle(window);
                _toggles++;
                QualityEnv.LogInfo("[QSystem][splitters] F3 splitter p=" + planetId +
                    " e=" + entityId + " quality-first=" + (next ? "ON" : "OFF") + " toggles=" + _toggles);
            }
            catch (Exception e) { QualityEnv.WarnOnce("splitters.hotkey", e); }
        }

        // Re-composes the window title from its current text and the splitter's setting,
        // then syncs the checkbox row.
        internal static void RefreshTitle(UISplitterWindow window)
        {
            try
            {
                if (window == null || window.titleText == null) return;
                int planetId, entityId;
                bool on;
                // The lookup result is not checked. When it fails, on stays false and the title is
                // composed as off.
                TryGetCurrentSplitter(window, out planetId, out entityId, out on);
                UnityEngine.UI.Text title = window.titleText;
                // The title is rebuilt from the text it currently shows, so each refresh passes
                // the previous result back through SplitterTitleText.
                title.text = QualityMath.SplitterTitleText(title.text, on);
                SplitterPriorityUi.Sync(window);
            }
            catch (Exception e) { QualityEnv.WarnOnce("splitters.refreshtitle", e); }
        }
    }
}

/*
 * Routes belt-end cargo on splitters by per-item quality points, replacing the native splitter
 * update for splitters that carry a quality rule. Apply installs one shared prefix on both
 * CargoTraffic update methods, and that prefix returns false only when it has taken over. Route
 * reads the per-port rules from QualityData, gathers cargo from the four inputs, asks QualityMath
 * for an ordered list of ports and moves each cargo to the first port that accepts it. Work
 * buffers are thread-static arrays sized to QualityMath.SplitterPortCount, and outcome counters
 * feed Describe and the DevMode diagnostics.
 */
namespace DSPQualitySystem.Patches
{
    using System;
    using System.Reflection;
    using HarmonyLib;
    using UnityEngine;

    // ------------------------------------------------------------------
    // Per-port output quality filters for splitters.
    //
    // Patches CargoTraffic.UpdateSplitter / UpdateSplitterAsync with a prefix:
    // when the splitter has a quality rule, the cargo at each input belt end
    // is moved onto the first admitted output port; cargo without a quality
    // route uses the plain (rule-free) ports. Splitters without a rule, and
    // splitters with a storage on top, run the native update untouched.
    // ------------------------------------------------------------------
    internal static class SplitterFilter
    {
        internal const string Tag = "[QSystem][splitterfilter] ";
        /// <summary>
        /// Caps each separate log kind (routed, blocked, fallback) at 20 lines.
        /// </summary>
        private const int MaxDebugLogs = 20;

        /// <summary>
        /// _armed and _reason mirror the install result for Describe and Reason; _warned gates
        /// WarnOnce until ResetState clears it.
        /// </summary>
        private static bool _armed;
        private static string _reason = "not applied";
        private static bool _warned;
        private static int _patched;
        private static int _routed;
        private static int _debugLogs;
        // Diag() only fires when DevMode is on, and never beyond MaxDiagLogs
        // lines per session.
        private const int MaxDiagLogs = 80;
        private static int _diagLogs;
        /// <summary>
        /// Per-kind caps on top of MaxDiagLogs: route dumps stop after 6, and blocked and fallback
        /// lines stop after MaxDebugLogs each.
        /// </summary>
        private static int _routeLogs;
        private static int _fallbackLogs;
        private static int _blockedLogs;
        /// <summary>
        /// Outcome counters shown by Describe: presets applied, splitters without a rule,
        /// takeovers, fallback routings, cargos left unmoved, and calls that found nothing to do.
        /// </summary>
        private static int _skipPreset;
        private static int _skipNoRule;
        private static int _takeovers;
        private static int _fallbacks;
        private static int _unrouted;
        private static int _noOps;

        // Diagnostic: splitters with a top storage.
        private static int _topStorageSkips;

        // Per-thread route buffers, reused across UpdateSplitter calls.
        [ThreadStatic]
        private static int[] _portRules;
        [ThreadStatic]
        private static int[] _portBelts;
        [ThreadStatic]
        private static int[] _outBelts;
        [ThreadStatic]
        private static int[] _candidates;
        [ThreadStatic]
        private static CargoPath[] _inPaths;
        [ThreadStatic]
        private static int[] _inCargo;
        [ThreadStatic]
        private static int[] _inIndex;

        /// <summary>
        /// A [ThreadStatic] field gets no per-thread initializer, so each buffer is created lazily
        /// on first use; every thread that runs the update gets its own arrays.
        /// </summary>
        private static int[] PortRules
        {
            get { return _portRules ?? (_portRules = new int[QualityMath.SplitterPortCount]); }
        }

        private static int[] PortBelts
        {
            get { return _portBelts ?? (_portBelts = new int[QualityMath.SplitterPortCount]); }
        }

        private static int[] OutBelts
        {
            get { return _outBelts ?? (_outBelts = new int[QualityMath.SplitterPortCount]); }
        }

        private static int[] Candidates
        {
            get { return _candidates ?? (_candidates = new int[QualityMath.SplitterPortCount]); }
        }

        /// <summary>
        /// InPaths, InCargo and InIndex are parallel arrays filled by Gather: entry k holds the
        /// k-th non-empty input's path, its cargo id and the input slot (0 to 3) it came from.
        /// </summary>
        private static CargoPath[] InPaths
        {
            get { return _inPaths ?? (_inPaths = new CargoPath[QualityMath.SplitterPortCount]); }
        }

        private static int[] InCargo
        {
            get { return _inCargo ?? (_inCargo = new int[QualityMath.SplitterPortCount]); }
        }

        private static int[] InIndex
        {
            get { return _inIndex ?? (_inIndex = new int[QualityMath.SplitterPortCount]); }
        }

        internal static bool Armed { get { return _armed; } }

        internal static string Reason { get { return _reason; } }

        internal static string Describe()
        {
            if (!_armed) { return "NOT ARMED (" + _reason + ")"; }
            return "armed (methods=" + _patched + ", routed=" + _routed
                + ", took=" + _takeovers + ", fallback=" + _fallbacks
                + ", unrouted=" + _unrouted + ", noop=" + _noOps
                + ", skip[presetApplied=" + _skipPreset + ",noRule=" + _skipNoRule + ",topStorage=" + _topStorageSkips + "])";
        }

        // DevMode-gated, per-session-bounded diagnostics.
        private static void Diag(string message)
        {
            if (!QualityConfig.DevMode || _diagLogs >= MaxDiagLogs) { return; }
            _diagLogs++;
            QualityEnv.LogInfo(Tag + message);
        }

        /// <summary>
        /// Debug-only dump of the splitter's inputs, outputs, belts, filter and priority fields;
        /// the struct is taken by ref so no copy is made.
        /// </summary>
        private static string SpState(ref SplitterComponent sp)
        {
            return "e=" + sp.entityId
                + " inp=" + sp.input0 + "," + sp.input1 + "," + sp.input2 + "," + sp.input3
                + " out=" + sp.output0 + "," + sp.output1 + "," + sp.output2 + "," + sp.output3
                + " belts=" + sp.beltA + "," + sp.beltB + "," + sp.beltC + "," + sp.beltD
                + " outFilter=" + sp.outFilter + " outPri=" + sp.outPriority + " inPri=" + sp.inPriority
                + " presets=" + sp.prioritySlotPresets + " top=" + sp.topId;
        }

        /// <summary>
        /// Reopens only the warning gate; armed state and counters remain.
        /// </summary>
        internal static void ResetState()
        {
            _warned = false;
        }

        /// <summary>
        /// Only the UpdatePrefix helper is needed. Armed means at least one of the two update
        /// methods was found and patched, and _patched keeps that count (0 to 2) for Describe.
        /// </summary>
        internal static void Apply(Harmony harmony)
        {
            if (harmony == null) { _reason = "harmony null"; return; }
            if (!QualityConfig.SplitterQualityFilterEnabled)
            {
                _reason = "feature off";
                QualityEnv.LogInfo(Tag + "NOT ARMED (feature off)");
                return;
            }
            try
            {
                MethodInfo updatePrefix = typeof(SplitterFilter).GetMethod(
                    "UpdatePrefix", BindingFlags.Static | BindingFlags.NonPublic);
                if (updatePrefix == null)
                {
                    _reason = "prefix method missing";
                    QualityEnv.WarnOnce("splitterfilter.apply", Tag + "NOT ARMED (prefix method missing): splitter quality filter stays vanilla");
                    return;
                }

                int methods = 0;
                methods += PatchOne(harmony, updatePrefix, "UpdateSplitter");
                methods += PatchOne(harmony, updatePrefix, "UpdateSplitterAsync");
                _patched = methods;

                if (methods <= 0)
                {
                    _reason = "anchor not found";
                    QualityEnv.WarnOnce("splitterfilter.apply", Tag + "NOT ARMED (CargoTraffic.UpdateSplitter anchor not found): splitter quality filter stays vanilla");
                    return;
                }

                _armed = true;
                _reason = "armed";
                QualityEnv.LogInfo(Tag + "patch registered: CargoTraffic.UpdateSplitter" + (methods > 1 ? " + UpdateSplitterAsync" : string.Empty) + " [per-port quality filter]");
            }
            catch (Exception e)
            {
                _armed = false;
                _reason = "apply failed";
                QualityEnv.WarnOnce("splitterfilter.apply", e);
            }
        }

        private static int PatchOne(Harmony harmony, MethodInfo prefix, string name)
        {
            try
            {
                // The lookup requires a single parameter of type ref SplitterComponent; an
                // overload with any other signature is not matched and counts as 0.
                MethodInfo m = typeof(CargoTraffic).GetMethod(name,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                    null, new Type[] { typeof(SplitterComponent).MakeByRefType() }, null);
                if (m == null) { return 0; }
                harmony.Patch(m, new HarmonyMethod(prefix), null, null, null);
                return 1;
            }
            catch (Exception e)
            {
                QualityEnv.WarnOnce("splitterfilter.patch." + name, e);
                return 0;
            }
        }

        // ------------------------------------------------------------------
        // Per-port quality routing, else native splitter update.
        //
        // Returns false = skip the original body when the splitter has a rule.
        // Splitters without a rule or with a top storage, and any failure,
        // return true so the original runs untouched.
        // ------------------------------------------------------------------
        private static bool UpdatePrefix(CargoTraffic __instance, ref SplitterComponent __0)
        {
            try
            {
                if (__instance == null) { return true; }
                // Works on a local copy of the struct and writes it back through __0 only after
                // Route returns, so an exception before that point leaves the caller's struct as
                // it was.
                SplitterComponent sp = __0;
                // Splitters whose id or entity id is 0 or less are left to the native update.
                if (sp.id <= 0 || sp.entityId <= 0) { return true; }

                PlanetData planet = __instance.planet;
                if (planet == null) { return true; }
                int planetId = planet.id;
                // The rule check comes before the top-storage check, so _skipNoRule counts every
                // rule-free splitter, whether or not it has a top storage.
                if (!QualityData.EntityHasSplitterRule(planetId, sp.entityId))
                {
                    _skipNoRule++; // no quality rule: native update
                    return true;
                }
                if (sp.topId != 0)
                {
                    _topStorageSkips++; // the native update fills and drains the top storage
                    return true;
                }

                // A pending slot preset is applied through the splitter's own CheckPriorityPreset,
                // and routing then continues in the same call.
                if (sp.prioritySlotPresets != 0)
                {
                    _skipPreset++;
                    sp.CheckPriorityPreset();
                    Diag("apply-preset " + SpState(ref sp));
                }

                Route(__instance, planetId, ref sp);
                _takeovers++;
                __0 = sp;
                // False makes Harmony skip the original body, so the native split does not run for
                // this splitter in this call.
                return false;
            }
            catch (Exception e)
            {
                WarnOnce("splitterfilter.update", e);
                return true;
            }
        }

        private static void Route(CargoTraffic traffic, int planetId, ref SplitterComponent sp)
        {
            // Without a top id, an input0 or output0 of 0 ends the call as a no-op; with a top id,
            // both must be 0 for that.
            if (sp.topId == 0)
            {
                if (sp.input0 == 0 || sp.output0 == 0)
                {
                    _noOps++;
                    return;
                }
            }
            else
            {
                _topStorageSkips++;
                if (sp.input0 == 0 && sp.output0 == 0)
                {
                    _noOps++;
                    return;
                }
            }
            int[] rules = PortRules;
            int[] belts = PortBelts;
            int[] outs = OutBelts;
            int[] candidates = Candidates;
            CargoPath[] inPaths = InPaths;
            int[] inCargo = InCargo;
            int[] inIndex = InIndex;
            // Port index i means beltA to beltD in order; outs holds the output belt ids in
            // output-slot order, which TryMoveToSlot uses to turn a port's belt into its output
            // slot.
            belts[0] = sp.beltA;
            belts[1] = sp.beltB;
            belts[2] = sp.beltC;
            belts[3] = sp.beltD;
            outs[0] = sp.output0;
            outs[1] = sp.output1;
            outs[2] = sp.output2;
            outs[3] = sp.output3;
            // One rule per port, read on every call, so a changed rule takes effect on the next
            // update.
            for (int i = 0; i < QualityMath.SplitterPortCount; i++) { rules[i] = QualityData.GetSplitterRule(planetId, sp.entityId, i); }
            int count = 0;
            // Inputs are gathered in slot order and empty ones are skipped; e.g. cargo on input0
            // and input2 only gives count 2 with inIndex [0, 2].
            count = Gather(traffic, sp.input0, 0, inPaths, inCargo, inIndex, count);
            count = Gather(traffic, sp.input1, 1, inPaths, inCargo, inIndex, count);
            count = Gather(traffic, sp.input2, 2, inPaths, inCargo, inIndex, count);
            count = Gather(traffic, sp.input3, 3, inPaths, inCargo, inIndex, count);
            // Nothing gathered means no input had cargo at its end, which is counted as a no-op.
            if (count <= 0) { _noOps++; return; }

            CargoContainer container = traffic.container;
            if (container == null || container.cargoPool == null) { _noOps++; return; }
            // In DevMode only the first 6 route dumps are written, and only while the shared diag
            // budget lasts; each lists every gathered cargo as item x stack @ inc / per-item
            // points.
            if (QualityConfig.DevMode && _diagLogs < MaxDiagLogs && _routeLogs < 6)
            {
                _routeLogs++;
                string desc = string.Empty;
                for (int d = 0; d < count; d++)
                {
                    int cid = inCargo[d];
                    if (cid > 0 && cid < container.cargoPool.Length)
                    {
                        Cargo c = container.cargoPool[cid];
                        desc += " [" + c.item + "x" + c.stack + "@" + c.inc + "/" + QualityMath.PerItemPoints(c.inc, c.stack) + "pt]";
                    }
                }
                Diag("route " + SpState(ref sp)
                    + " rules=" + rules[0] + "," + rules[1] + "," + rules[2] + "," + rules[3]
                    + " cargos=" + count + ":" + desc);
            }
            int moved = 0;
            for (int i = 0; i < count; i++)
            {
                int id = inCargo[i];
                if (id <= 0 || id >= container.cargoPool.Length) { continue; }
                Cargo cargo = container.cargoPool[id];
                // PerItemPoints derives one per-item value from the cargo's inc total and stack
                // size, and that value decides the route.
                int points = QualityMath.PerItemPoints(cargo.inc, cargo.stack);
                // PlanSplitterRoute writes the admitted ports into candidates in the order they
                // should be tried and returns how many; a result of 0 or less sends the cargo to
                // the fallback branch.
                int plan = QualityMath.PlanSplitterRoute(cargo.item, points, rules, belts, outs, candidates);
                bool qualityRoute = plan > 0;
                bool done = false;
                if (qualityRoute)
                {
                    // Ports are tried in plan order, and the first accepted move ends the loop; a
                    // refused try leaves belts and splitter unchanged.
                    for (int pl = 0; pl < plan; pl++)
                    {
                        if (TryMoveToSlot(traffic, ref sp, candidates[pl], belts, outs, inPaths[i], inIndex[i])) { done = true; break; }
                    }
                    if (!done)
                    {
                        // Every port valid for this cargo is blocked; it stays on its belt.
                        _unrouted++;
                        if (_blockedLogs < MaxDebugLogs)
                        {
                            _blockedLogs++;
                            Diag("blocked e=" + sp.entityId + " item=" + cargo.item + " inc=" + cargo.inc + " stack=" + cargo.stack + " pts=" + points + " plan=" + plan);
                        }
                    }
                }
                else
                {
                    // The fallback list comes from PlanSplitterFallback over the same rules and
                    // belts; _fallbacks counts every cargo sent here, whether or not it moved.
                    int fb = QualityMath.PlanSplitterFallback(rules, belts, outs, candidates);
                    _fallbacks++;
                    for (int pl = 0; pl < fb; pl++)
                    {
                        if (TryMoveToSlot(traffic, ref sp, candidates[pl], belts, outs, inPaths[i], inIndex[i])) { done = true; break; }
                    }
                    if (!done) { _unrouted++; }
                    if (_fallbackLogs < MaxDebugLogs)
                    {
                        _fallbackLogs++;
                        Diag("fallback e=" + sp.entityId + " item=" + cargo.item + " inc=" + cargo.inc + " stack=" + cargo.stack + " pts=" + points + " outFilter=" + sp.outFilter + " plainPorts=" + fb + " moved=" + done);
                    }
                }
                // moved counts the cargos that changed belts in this call; with none moved,
                // _routed and the routed log stay unchanged.
                if (done) { moved++; }
            }
            if (moved > 0)
            {
                _routed += moved;
                if (QualityConfig.DevMode && _debugLogs < MaxDebugLogs)
                {
                    _debugLogs++;
                    QualityEnv.LogInfo(Tag + "routed p=" + planetId + " e=" + sp.entityId + " cargos=" + count + " moved=" + moved + " rules=" + rules[0] + "," + rules[1] + "," + rules[2] + "," + rules[3]);
                }
            }
        }

        // Moves the cargo at the input belt's end onto the given port's belt.
        // Returns true when a cargo actually changed belts; refusals return
        // false so the next admitted port may be tried.
        private static bool TryMoveToSlot(CargoTraffic traffic, ref SplitterComponent sp, int port, int[] belts, int[] outs, CargoPath inPath, int inputIndex)
        {
            // port indexes the belt array. Example: port 2 takes beltC, and that belt's position
            // in outs becomes the output slot; a belt that is not an output gives a negative slot
            // and a refusal.
            if (port < 0 || port >= QualityMath.SplitterPortCount) { return false; }
            int outputBelt = belts[port];
            int slot = QualityMath.FindOutputIndex(outs, outputBelt);
            if (slot < 0) { return false; }
            return TryMoveVanilla(traffic, ref sp, outputBelt, slot, inPath, inputIndex);
        }

        // Full/stale paths and a blocked head are refused before any mutation.
        private static bool TryMoveVanilla(CargoTraffic traffic, ref SplitterComponent sp, int outputBelt, int slot, CargoPath inPath, int inputIndex)
        {
            // The checks run before any change: the output path must exist, be longer than 10 and
            // have room at its head before a cargo is picked from the input.
            if (inPath == null || outputBelt == 0) { return false; }
            CargoPath outPath = PathOf(traffic, outputBelt, sp);
            if (outPath == null || outPath.pathLength <= 10) { return false; }
            int insertOffset = outPath.TestBlankAtHead();
            if (insertOffset < 0) { return false; }
            // A negative id means no cargo could be taken from the input end; nothing has been
            // changed at this point.
            int cargoId = inPath.TryPickCargoAtEnd();
            if (cargoId < 0) { return false; }
            // The picked cargo goes in at the offset TestBlankAtHead found. The splitter then
            // records the used input and output through InputAlternate and OutputAlternate, which
            // is why sp is passed by ref and written back in UpdatePrefix.
            outPath.InsertCargoAtHeadDirect(cargoId, insertOffset);
            sp.InputAlternate(inputIndex);
            sp.OutputAlternate(slot);
            return true;
        }

        // Belt-end cargo for one input, read from the belt's resolved path.
        private static int Gather(CargoTraffic traffic, int beltId, int slot, CargoPath[] paths, int[] cargos, int[] indexes, int count)
        {
            // Stops adding once count reaches SplitterPortCount, so the parallel arrays are never
            // overrun.
            if (beltId == 0 || count >= QualityMath.SplitterPortCount) { return count; }
            CargoPath path = PathOf(traffic, beltId, default(SplitterComponent));
            if (path == null) { return count; }
            // A cargo id of 0 or less means the input holds no cargo there, so the input is
            // skipped.
            int cargoId = path.GetCargoIdAtRear();
            if (cargoId <= 0) { return count; }
            paths[count] = path;
            cargos[count] = cargoId;
            indexes[count] = slot;
            return count + 1;
        }

        // Belt -> factory cargo path, or null for stale belt or path ids.
        private static CargoPath PathOf(CargoTraffic traffic, int beltId, SplitterComponent sp)
        {
            return PathOf(traffic, beltId, sp, null);
        }

        private static CargoPath PathOf(CargoTraffic traffic, int beltId, SplitterComponent sp, CargoPath known)
        {
            // A known path short-circuits the lookup; the overload above always passes null.
            if (known != null) { return known; }
            // Stale ids return null. The belt id must lie inside beltPool and match the stored
            // entry's own id, and its segment path id must be positive and inside pathPool before
            // GetCargoPath is called.
            if (traffic == null || traffic.beltPool == null || beltId <= 0 || beltId >= traffic.beltPool.Length) { return null; }
            BeltComponent belt = traffic.beltPool[beltId];
            if (belt.id != beltId || belt.segPathId <= 0) { return null; }
            if (traffic.pathPool == null || belt.segPathId >= traffic.pathPool.Length) { return null; }
            return traffic.GetCargoPath(belt.segPathId);
        }

        /// <summary>
        /// A single flag for all keys: only the first caught exception is warned until ResetState
        /// clears it.
        /// </summary>
        private static void WarnOnce(string key, Exception e)
        {
            if (_warned) { return; }
            _warned = true;
            QualityEnv.WarnOnce(key, e);
        }
    }
}

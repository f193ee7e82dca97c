/*
 * Makes building consume the highest quality matching item first, and records the quality that was
 * spent. Apply uses reflection to patch Player.UseHandItems, StorageComponent.TakeTailItems and
 * both CreatePrebuilds methods. The CreatePrebuilds pairs raise and lower nesting counters, which
 * together with a window that lasts one frame decide when consumption is redirected. Inside a
 * window, HandPrefix moves a better backpack stack into the hand, and TakeBestGridPrefix drains
 * the best grids itself; both paths then call Note to leave a single receipt of per-item quality.
 * TryTakeReceipt spends that receipt once within the same frame, and CapturePasteConsumed binds it
 * to a prebuild.
 */
using System;
using System.Reflection;
using HarmonyLib;

namespace DSPQualitySystem.Patches
{
    internal static class ConsumePriority
    {
        /// <summary>
        /// Snapshot of the hand taken by HandPrefix before any swap and passed to HandPostfix
        /// through Harmony's __state, so the postfix sees the item and count from before the call.
        /// </summary>
        internal struct HandState
        {
            public int itemId;
            public int count;
        }

        /// <summary>
        /// Cap on LogDebug output. _debugLogs is never reset, so at most 20 probe lines are written
        /// per process.
        /// </summary>
        internal const int DebugLogLimit = 20;
        /// <summary>
        /// EffectiveLog writes one line per 200 receipts bound to prebuilds.
        /// </summary>
        internal const int EffectiveLogEvery = 200;
        /// <summary>
        /// Values stored in _source to tell whether the receipt came from the hand path or a
        /// backpack grid. They only choose the wording of the receipt debug line.
        /// </summary>
        internal const int SourceHand = 0;
        internal const int SourceBackpack = 1;

        /// <summary>
        /// Set only after Apply has registered all four patches, and cleared by Disable. Every
        /// patch body checks it first and otherwise falls through to the vanilla order.
        /// </summary>
        private static bool _armed;
        /// <summary>
        /// Makes the install-failure warning fire once even if Disable runs repeatedly. The NOT
        /// ARMED info line is still written on every call.
        /// </summary>
        private static bool _warnedInstall;
        private static string _reason;

        /// <summary>
        /// Nesting depths of the paste and hand-build CreatePrebuilds calls. They are counters
        /// rather than flags so that a re-entrant call does not close the outer window early.
        /// </summary>
        private static int _inPaste;
        private static int _inHandBuild;
        /// <summary>
        /// Nonzero while HandPrefix calls SetHandItems. Note and HandPostfix ignore any consumption
        /// reported during that time, so the swap itself never produces a receipt.
        /// </summary>
        private static int _swapping;
        /// <summary>
        /// Backpack grid index of the current receipt; the hand path stores -1.
        /// </summary>
        private static int _grid = -1;
        /// <summary>
        /// int.MinValue means never set. SafeFrame also returns int.MinValue on failure, which is
        /// why the instant-window checks reject that value explicitly: a failed frame read must not
        /// match an unset window.
        /// </summary>
        private static int _frame = int.MinValue;
        private static int _instantFrame = int.MinValue;

        // swap accounting
        private static long _swapped;
        /// <summary>
        /// Counters reported by Describe and by the periodic effective line.
        /// </summary>
        private static long _bestGridPicks;
        private static long _effective;
        private static long _captured;
        private static int _debugLogs;

        // Receipt written by Note() and consumed once by TryTakeReceipt().
        private static bool _valid;
        private static int _itemId;
        /// <summary>
        /// Average quality points per item, times 100. Note clamps it to 0..1000, so 250 means 2.5
        /// points.
        /// </summary>
        private static int _perItemHundredths;
        private static int _source;

        // Diagnostic only: number of instant windows opened.
        private static long _instantWindows;

        internal static bool Armed
        {
            get { return _armed; }
        }

        /// <summary>
        /// Read on every call rather than cached, so changing either config entry at runtime takes
        /// effect at once. A config read that throws counts as disabled.
        /// </summary>
        private static bool PreferEnabled
        {
            get
            {
                try
                {
                    return QualityConfig.Enabled != null && QualityConfig.Enabled.Value
                        && QualityConfig.PreferHighQualityConsume != null && QualityConfig.PreferHighQualityConsume.Value;
                }
                catch (Exception) { return false; }
            }
        }

        private static bool InConsumeWindow
        {
            // The instant part is true only while the stored frame equals the current frame, so an
            // instant window needs no closing call. QualityMath decides how the three conditions
            // combine.
            get { return QualityMath.ConsumeWindowActive(_inPaste > 0, _inHandBuild > 0, _instantFrame != int.MinValue && _instantFrame == SafeFrame()); }
        }

        // Opens a consume window for the current frame only; a window that is never closed
        // expires with its frame.
        internal static void OpenInstantWindow()
        {
            try
            {
                // Opening again in the same frame keeps a single window but still adds to the
                // count.
                _instantFrame = SafeFrame();
                _instantWindows++;
            }
            catch (Exception) { }
        }

        internal static bool InstantWindowOpen
        {
            get { return _instantFrame != int.MinValue && _instantFrame == SafeFrame(); }
        }

        internal static long InstantWindows
        {
            get { return _instantWindows; }
        }

        /// <summary>
        /// Resolves every target and patch method before patching anything, so a missing method
        /// leaves nothing patched and only records the reason through Disable.
        /// </summary>
        internal static void Apply(Harmony harmony)
        {
            if (harmony == null)
            {
                return;
            }

            try
            {
                if (QualityConfig.PreferHighQualityConsume == null || !QualityConfig.PreferHighQualityConsume.Value)
                {
                    Disable("preferHighQualityConsume disabled by config");
                    return;
                }

                // The overload is selected by its exact signature (int, ref int), so no other
                // method named UseHandItems can be picked.
                MethodInfo useHand = typeof(Player).GetMethod("UseHandItems",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                    null, new Type[] { typeof(int), typeof(int).MakeByRefType() }, null);

                MethodInfo takeTail = typeof(StorageComponent).GetMethod("TakeTailItems",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                    null, new Type[] { typeof(int).MakeByRefType(), typeof(int).MakeByRefType(), typeof(int).MakeByRefType(), typeof(bool) }, null);

                MethodInfo handPrefix = typeof(ConsumePriority).GetMethod("HandPrefix", BindingFlags.Static | BindingFlags.NonPublic);
                MethodInfo handPostfix = typeof(ConsumePriority).GetMethod("HandPostfix", BindingFlags.Static | BindingFlags.NonPublic);
                MethodInfo takePrefix = typeof(ConsumePriority).GetMethod("TakeBestGridPrefix", BindingFlags.Static | BindingFlags.NonPublic);

                MethodInfo createPrebuilds = typeof(BuildTool_Click).GetMethod("CreatePrebuilds",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                    null, Type.EmptyTypes, null);
                MethodInfo pastePrebuilds = typeof(BuildTool_BlueprintPaste).GetMethod("CreatePrebuilds",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                    null, Type.EmptyTypes, null);
                MethodInfo openHand = typeof(ConsumePriority).GetMethod("HandBuildPrefix", BindingFlags.Static | BindingFlags.NonPublic);
                MethodInfo closeHand = typeof(ConsumePriority).GetMethod("HandBuildPostfix", BindingFlags.Static | BindingFlags.NonPublic);
                MethodInfo openPaste = typeof(ConsumePriority).GetMethod("PastePrefix", BindingFlags.Static | BindingFlags.NonPublic);
                MethodInfo closePaste = typeof(ConsumePriority).GetMethod("PastePostfix", BindingFlags.Static | BindingFlags.NonPublic);

                if (useHand == null || takeTail == null || handPrefix == null || handPostfix == null
                    || takePrefix == null || createPrebuilds == null || pastePrebuilds == null
                    || openHand == null || closeHand == null || openPaste == null || closePaste == null)
                {
                    Disable("consumption patch targets not found");
                    return;
                }

                // High priority places this prefix ahead of normal-priority prefixes on
                // UseHandItems, so those see the hand stack after the swap.
                harmony.Patch(useHand,
                    prefix: new HarmonyMethod(handPrefix) { priority = Priority.High },
                    postfix: new HarmonyMethod(handPostfix));

                // Prefix only: when it performs the take itself it returns false, and Harmony then
                // skips the original method.
                harmony.Patch(takeTail,
                    prefix: new HarmonyMethod(takePrefix) { priority = Priority.High });

                // The prefix raises the hand-build depth and the postfix lowers it, bracketing the
                // whole CreatePrebuilds call.
                harmony.Patch(createPrebuilds,
                    prefix: new HarmonyMethod(openHand),
                    postfix: new HarmonyMethod(closeHand));

                harmony.Patch(pastePrebuilds,
                    prefix: new HarmonyMethod(openPaste),
                    postfix: new HarmonyMethod(closePaste));

                _armed = true;
                ConsumeLog.Info("[QSystem][consume] patch registered: highest quality building item is consumed first during hand build and blueprint paste (hand swap + best grid)");
                ConsumeLog.Info("[QSystem][consume] armed: prefer high quality building items (preferHighQualityConsume=True)");
            }
            catch (Exception ex)
            {
                // Any exception during resolution or patching leaves the feature unarmed, with the
                // exception text as the reason.
                Disable(ex.ToString());
            }
        }

        private static void Disable(string reason)
        {
            _reason = reason;
            _armed = false;

            if (!_warnedInstall)
            {
                _warnedInstall = true;
                ConsumeLog.Warn("[QSystem][consume] install failed: " + reason);
            }

            ConsumeLog.Info("[QSystem][consume] NOT ARMED (vanilla consumption order): " + reason);
        }

        /// <summary>
        /// Entering or leaving a build window clears the receipt, so a receipt left from before the
        /// call can never be bound to a prebuild made inside it.
        /// </summary>
        private static void HandBuildPrefix()
        {
            _inHandBuild++;
            _valid = false;
        }

        private static void HandBuildPostfix()
        {
            // The guard keeps the depth from going below zero if a postfix runs without its
            // prefix.
            if (_inHandBuild > 0) { _inHandBuild--; }
            _valid = false;
        }

        private static void PastePrefix()
        {
            _inPaste++;
            _valid = false;
        }

        private static void PastePostfix()
        {
            if (_inPaste > 0) { _inPaste--; }
            _valid = false;
        }

        internal static string Describe()
        {
            try
            {
                // The config is checked before _armed, so a disabled config reports that reason
                // even when Apply never ran.
                if (QualityConfig.PreferHighQualityConsume == null || !QualityConfig.PreferHighQualityConsume.Value)
                {
                    return "consume priority NOT ARMED (vanilla consumption order, reason: preferHighQualityConsume disabled)";
                }

                if (!_armed)
                {
                    return "consume priority NOT ARMED (vanilla consumption order, reason: " + (_reason ?? "not applied yet") + ")";
                }

                return "consume priority armed (hand build + blueprint paste + instant build consume the highest quality building item first; swapped="
                    + _swapped + " bestGrid=" + _bestGridPicks + " captured=" + _captured + " instantWindows=" + _instantWindows + ")";
            }
            catch (Exception) { return "consume priority state unavailable"; }
        }

        // Before UseHandItems consumes: promote a matching higher quality stack from the backpack into the hand,
        // so the hand stack is the highest quality building item. Vanilla then consumes the hand stack.
        private static void HandPrefix(Player __instance, out HandState __state)
        {
            // __state is filled before any early return, so the postfix always gets a defined
            // snapshot. An itemId of 0 makes the postfix skip.
            __state = default(HandState);
            try
            {
                if (__instance == null) { return; }

                __state.itemId = __instance.inhandItemId;
                __state.count = __instance.inhandItemCount;

                if (!_armed || !InConsumeWindow || !PreferEnabled) { return; }

                int itemId = __state.itemId;
                int handCount = __state.count;
                if (itemId <= 0 || handCount <= 0) { return; }

                StorageComponent package = __instance.package;
                if (package == null || package.grids == null) { return; }

                // Returns -1 when no backpack grid holds this item.
                int best = BestGrid(package, itemId);
                if (best < 0) { return; }

                StorageComponent.GRID bestGrid = package.grids[best];
                // QualityMath decides whether the grid beats the hand. The per-item rates below
                // are computed only for the log line.
                if (!QualityMath.ShouldSwapHand(__instance.inhandItemInc, handCount, bestGrid.inc, bestGrid.count)) { return; }

                int handPer = PerHundredths(__instance.inhandItemInc, handCount);
                int bestPer = PerHundredths(bestGrid.inc, bestGrid.count);

                // The hand is set to the full count of the chosen grid, together with that grid's
                // index.
                int stackNow = bestGrid.count;

                // _swapping is raised around the call so any consumption reported while
                // SetHandItems runs is not recorded. The finally block restores it even if
                // SetHandItems throws.
                _swapping++;
                try
                {
                    __instance.SetHandItems(itemId, stackNow, best);
                }
                finally
                {
                    if (_swapping > 0) { _swapping--; }
                }
                _swapped++;

                LogDebug("[QSystem][consume] pick item=" + itemId + " planet=" + QualityEnv.CurrentPlanetId
                    + " hand=" + FormatPer100(handPer) + "x" + handCount + " -> grid=" + best
                    + " " + FormatPer100(bestPer) + "x" + stackNow + " reason=higher");
            }
            catch (Exception ex)
            {
                ConsumeLog.WarnOnce("consume.handswap", ex.ToString());
            }
        }

        private static void HandPostfix(Player __instance, int useCnt, int useInc, int __result, HandState __state)
        {
            try
            {
                // Skips receipts when unarmed, outside a window, during a swap, or when the hand
                // was empty before the call.
                if (!_armed || !InConsumeWindow || _swapping > 0 || __state.itemId <= 0) { return; }

                int consumed = __result;
                // If the result is not positive but the hand is now empty, the amount used is
                // estimated as the smaller of useCnt and the snapshot count. For example, a hand
                // of 3 with useCnt 5 gives 3.
                if (consumed <= 0 && __state.count > 0 && __instance != null && __instance.inhandItemCount == 0)
                {
                    consumed = __state.count > useCnt ? useCnt : __state.count;
                }
                if (consumed <= 0) { return; }

                // Quality per item comes from useInc spread over the items consumed. For example,
                // useInc 12 over 4 items gives 300 hundredths, and grid -1 marks the hand as the
                // source.
                Note(__state.itemId, PerHundredths(useInc, consumed), SourceHand, -1);
            }
            catch (Exception) { }
        }

        // Replaces the TakeTailItems pick with the highest quality matching grid.
        // A miss (-1) keeps the original pick.
        private static bool TakeBestGridPrefix(StorageComponent __instance, ref int itemId, ref int count,
                                               out int inc, bool useBan)
        {
            inc = 0;
            // Returning true lets the original TakeTailItems run unchanged. Calls with useBan,
            // calls outside a window, and calls while a deferred pay window is active all keep the
            // vanilla pick.
            if (!_armed || !InConsumeWindow || !PreferEnabled || useBan || __instance == null) { return true; }
            if (DeferredPay.PayWindowActive) { return true; }

            try
            {
                if (itemId <= 0 || count <= 0) { return true; }

                StorageComponent.GRID[] grids = __instance.grids;
                if (grids == null) { return true; }

                // size can be smaller than the grids array, and only the first size grids are
                // searched. The smaller of the two is used so indexing stays in range.
                int n = __instance.size;
                if (n > grids.Length) { n = grids.Length; }

                // Column copies that ChooseBestMatchGrid re-reads after every take. Only sizes is
                // refreshed as grids drain.
                int[] ids = new int[n];
                int[] sizes = new int[n];
                int[] incs = new int[n];
                for (int i = 0; i < n; i++)
                {
                    ids[i] = grids[i].itemId;
                    sizes[i] = grids[i].count;
                    incs[i] = grids[i].inc;
                }

                int pick = QualityMath.ChooseBestMatchGrid(ids, sizes, incs, itemId);
                if (pick < 0) { return true; }

                int need = count;
                int taken = 0;
                int takenInc = 0;
                // Best grid first, then the next best while the best held fewer than asked.
                for (int g = pick; g >= 0 && taken < need; g = QualityMath.ChooseBestMatchGrid(ids, sizes, incs, itemId))
                {
                    // Partial take: SplitInc moves need-taken items' share of inc out of the grid
                    // and updates the grid's count and inc through the refs. For example, a grid
                    // of 10 with need 4 keeps 6 items.
                    if (grids[g].count > need - taken)
                    {
                        int gCount = grids[g].count;
                        int gInc = grids[g].inc;
                        takenInc += QualityMath.SplitInc(ref gCount, ref gInc, need - taken);
                        grids[g].count = gCount;
                        grids[g].inc = gInc;
                        taken = need;
                    }
                    else
                    {
                        // Full drain: the whole inc is taken and the grid reverts to its filter
                        // item, which is 0 when unfiltered. stackSize is reset only when there is
                        // no filter.
                        taken += grids[g].count;
                        takenInc += grids[g].inc;
                        grids[g].itemId = grids[g].filter;
                        grids[g].count = 0;
                        grids[g].inc = 0;
                        if (grids[g].filter == 0) { grids[g].stackSize = 0; }
                    }
                    // The next ChooseBestMatchGrid call sees this grid's new count.
                    sizes[g] = grids[g].count;
                }

                // If nothing was taken, the original runs.
                if (taken <= 0) { return true; }

                // The amount and inc are written back through the refs, as the caller of
                // TakeTailItems expects, and returning false skips the original.
                count = taken;
                inc = takenInc;
                __instance.lastFullItem = -1;
                __instance.NotifyStorageChange();

                int per = PerHundredths(takenInc, taken);
                // The receipt carries the average over everything taken, possibly from several
                // grids, and records pick as the first grid used.
                Note(itemId, per, SourceBackpack, pick);
                _bestGridPicks++;
                LogDebug("[QSystem][consume] pick item=" + itemId + " planet=" + QualityEnv.CurrentPlanetId
                    + " -> grid=" + pick + " " + FormatPer100(per) + "x" + taken + " reason=highest");
                return false;
            }
            catch (Exception ex)
            {
                ConsumeLog.WarnOnce("consume.takebest", ex.ToString());
                return true; // on error keep the original pick untouched
            }
        }

        // Index of the highest quality grid holding itemId, or -1.
        private static int BestGrid(StorageComponent package, int itemId)
        {
            StorageComponent.GRID[] grids = package.grids;
            if (grids == null) { return -1; }

            int n = package.size;
            if (n > grids.Length) { n = grids.Length; }
            if (n <= 0) { return -1; }

            int[] ids = new int[n];
            int[] sizes = new int[n];
            int[] incs = new int[n];
            for (int i = 0; i < n; i++)
            {
                ids[i] = grids[i].itemId;
                sizes[i] = grids[i].count;
                incs[i] = grids[i].inc;
            }
            return QualityMath.ChooseBestMatchGrid(ids, sizes, incs, itemId);
        }

        private static void Note(int itemId, int perItemHundredths, int source, int grid)
        {
            try
            {
                // A receipt is recorded only inside a consume window and never during a hand swap.
                // A new receipt overwrites any unspent one, so only the latest survives.
                if (itemId <= 0 || !InConsumeWindow || _swapping > 0) { return; }
                // Clamped to the same 0..1000 range that PerHundredths produces.
                if (perItemHundredths < 0) { perItemHundredths = 0; }
                else if (perItemHundredths > 1000) { perItemHundredths = 1000; }

                _valid = true;
                _itemId = itemId;
                _perItemHundredths = perItemHundredths;
                _source = source;
                _grid = grid;
                // The frame stamp lets TryTakeReceipt reject the receipt once the frame has
                // changed.
                _frame = SafeFrame();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// One-shot read: once a valid receipt reaches the checks below it is cleared whether or
        /// not it matches. A mismatched item discards it instead of leaving it for a later caller.
        /// </summary>
        internal static bool TryTakeReceipt(int expectedItemId, out int perItem)
        {
            perItem = 0;
            if (!_armed || !PreferEnabled || !_valid) { return false; }

            try
            {
                if (!InConsumeWindow) { _valid = false; return false; }

                // An unconsumed receipt dies at the end of its frame.
                if (_frame != SafeFrame()) { _valid = false; return false; }

                if (!QualityMath.ReceiptItemMatches(_itemId, expectedItemId)) { _valid = false; return false; }

                int per100 = _perItemHundredths;
                int source = _source;
                int srcGrid = _grid;
                int itemId = _itemId;

                // Cleared before the conversion, so a receipt that converts to a non-positive
                // value is spent as well.
                _valid = false;

                int value = QualityMath.ReceiptPerItem(per100);
                if (value <= 0) { return false; }

                perItem = value;
                _captured++;
                LogDebug("[QSystem][consume] receipt item=" + itemId + " perItem=" + value + " expected=" + expectedItemId
                    + " source=" + (source == SourceBackpack ? "backpack grid=" + srcGrid : "hand") + " window=" + DescribeWindow());
                return true;
            }
            catch (Exception ex)
            {
                ConsumeLog.WarnOnce("consume.receipt", ex.ToString());
                return false;
            }
        }

        internal static void CapturePasteConsumed(PrebuildData prebuild, int prebuildId)
        {
            // Binds only when a receipt for prebuild.protoId is available. Otherwise the prebuild
            // keeps whatever quality it had.
            if (!_armed || !PreferEnabled || !InConsumeWindow) { return; }

            try
            {
                int perItem;
                if (!TryTakeReceipt(prebuild.protoId, out perItem)) { return; }

                QualityData.SetPrebuildInc(prebuildId, perItem);
                LogDebug("[QSystem][build] prebuild binds consumed item inc=" + perItem + " item=" + prebuild.protoId
                    + " prebuild=" + prebuildId + " planet=" + QualityEnv.CurrentPlanetId + " window=" + DescribeWindow());
                EffectiveLog(" (swapped=" + _swapped + " bestGrid=" + _bestGridPicks + " captured=" + _captured + ")");
            }
            catch (Exception ex)
            {
                ConsumeLog.WarnOnce("consume.capture", ex.ToString());
            }
        }

        private static string DescribeWindow()
        {
            // When several windows are active, the label is chosen in the order paste, then
            // hand-build, then instant.
            if (_inPaste > 0) { return "paste"; }
            if (_inHandBuild > 0) { return "hand-build"; }
            if (InstantWindowOpen) { return "instant-build"; }
            return "none";
        }

        private static void LogDebug(string line)
        {
            try
            {
                if (QualityConfig.DebugProbes == null || !QualityConfig.DebugProbes.Value) { return; }
                // _debugLogs counts only lines actually written and is never reset.
                if (_debugLogs >= DebugLogLimit) { return; }
                _debugLogs++;
                ConsumeLog.Info(line);
            }
            catch (Exception) { }
        }

        private static void EffectiveLog(string suffix)
        {
            try
            {
                long n = ++_effective;
                // With EffectiveLogEvery at 200, the 200th, 400th and later bindings each write
                // one line.
                if (n % EffectiveLogEvery != 0) { return; }
                ConsumeLog.Info("[QSystem][consume] effective=" + n + (suffix ?? string.Empty));
            }
            catch (Exception) { }
        }

        private static int SafeFrame()
        {
            // If reading the frame count throws, int.MinValue is returned, which is the same value
            // used for frames never set.
            try { return UnityEngine.Time.frameCount; }
            catch (Exception) { return int.MinValue; }
        }

        /// <summary>
        /// Computes inc times 100 divided by count in long arithmetic so large inc values cannot
        /// overflow, then clamps to 0..1000. For example, inc 25 over 10 items gives 250, and a
        /// count or inc of zero or less gives 0.
        /// </summary>
        private static int PerHundredths(int inc, int count)
        {
            if (count <= 0 || inc <= 0) { return 0; }
            long v = ((long)inc * 100L) / count;
            if (v < 0L) { v = 0L; }
            if (v > 1000L) { v = 1000L; }
            return (int)v;
        }

        private static string FormatPer100(int per100)
        {
            try
            {
                // pts/item, 0..10
                return (per100 / 100.0).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "pts";
            }
            catch (Exception) { return per100 + "pts/100"; }
        }
    }
}

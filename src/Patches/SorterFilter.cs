/*
 * Enforces a per-sorter minimum of quality points on the items inserters pick up. Harmony prefixes
 * on the three InserterComponent tick methods load the sorter's minimum from QualityData into
 * thread-static context, and the matching postfix clears it. The pick hooks therefore act only
 * while an inserter tick is running on the same thread. Prefixes on both CargoPath.TryPickItem
 * overloads and on PlanetFactory.PickFrom then do one of three things: pick a qualifying item
 * themselves, block the pick with result 0, or let the game's method run. Apply arms the filter
 * only when all six of those patches apply. Debug-only probes on insert methods log where the last
 * picked item ends up.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace DSPQualitySystem.Patches
{
    internal static class SorterFilter
    {
        /// <summary>
        /// Prefix for every log line and once-only warning key written by this class.
        /// </summary>
        internal const string Tag = "[QSystem][sorterfilter] ";
        internal const int WindowLength = 5;
        /// <summary>
        /// Capacity of each thread's slot arrays, which is the number of belt cargo entries
        /// FilterBelt can hold at once. It also caps how many items appear in one debug line.
        /// </summary>
        internal const int WindowSlots = 8;
        /// <summary>
        /// Cap on DebugBySource lines for each source.
        /// </summary>
        internal const int MaxDebugLogs = 20;
        /// <summary>
        /// Diag stops after this many lines in total. Only the first AlwaysDiagLogs of them are
        /// written when debug is off.
        /// </summary>
        internal const int MaxDiagLogs = 60;
        internal const int AlwaysDiagLogs = 8;
        /// <summary>
        /// The Src ids below index the per-source counter arrays, so each must stay below
        /// SourceCount.
        /// </summary>
        internal const int SourceCount = 8;
        internal const int SrcBelt = 0;
        internal const int SrcStorage = 1;
        internal const int SrcAssembler = 2;
        internal const int SrcEjector = 3;
        internal const int SrcSilo = 4;
        internal const int SrcStation = 5;
        internal const int SrcLab = 6;
        internal const int SrcPowerGen = 7;
        private const BindingFlags AnyInstance = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
        private const BindingFlags AnyStatic = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;

        /// <summary>
        /// True only after every required patch has applied. TickPrefix checks it, so patches left
        /// in place by a partial install never set a minimum and do nothing.
        /// </summary>
        private static bool _armed;
        /// <summary>
        /// Shown by Describe while not armed; Apply sets it to null on success.
        /// </summary>
        private static string _reason = "not applied";
        private static int _tickPatched;
        private static int _beltPatched;
        private static int _pickFromPatched;
        /// <summary>
        /// Totals reported by Describe. They are ordinary statics shared by all threads, unlike the
        /// context fields further down.
        /// </summary>
        private static long _picked;
        private static long _blocked;
        private static long _skipped;
        private static long _scanned;
        private static long _tickCalls;
        private static long _tickMinHits;
        private static long _pathCalls;
        private static long _pathMin0;
        private static long _pickCalls;
        private static long _pickMin0;
        private static int _diagLogs;
        private static int _debugLogs;
        private static int _storageProbeLogs;
        /// <summary>
        /// Each debug probe family has its own line budget, and ResetState does not reset these
        /// budgets.
        /// </summary>
        private const int StorageProbeLimit = 40;
        private static int _insertProbeLogs;
        private const int InsertProbeLimit = 40;
        private static int _pickProbeLogs;
        private const int PickProbeLimit = 40;
        /// <summary>
        /// Item id and inc of the last belt or storage pick. The insert and hold probes log only
        /// this item.
        /// </summary>
        private static int _watchItem;
        private static int _watchInc;
        private static int _stackProbeLogs;
        private static int _holdProbeLogs;
        private const int HoldProbeLimit = 40;
        private static int _returnProbeLogs;
        private const int ReturnProbeLimit = 40;

        /// <summary>
        /// Per-source arrays indexed by the Src constants.
        /// </summary>
        private static readonly int[] _debugBySource = new int[SourceCount];
        private static readonly long[] _pickedBySource = new long[SourceCount];
        private static readonly long[] _blockedBySource = new long[SourceCount];
        private static readonly long[] _skippedBySource = new long[SourceCount];

        /// <summary>
        /// Per-thread context for the current inserter tick: TickPrefix sets it, TickPostfix clears
        /// it, and the pick prefixes read it. A minimum of 0 means no filtering.
        /// </summary>
        [ThreadStatic] private static int _ctxMin;
        [ThreadStatic] private static int _ctxEntityId;
        [ThreadStatic] private static int _ctxPlanetId;
        /// <summary>
        /// Per-thread scratch arrays for FilterBelt's window, allocated by EnsureSlots.
        /// </summary>
        [ThreadStatic] private static int[] _slotCargoIds;
        [ThreadStatic] private static int[] _slotPositions;
        [ThreadStatic] private static int[] _slotItems;
        [ThreadStatic] private static int[] _slotIncs;
        [ThreadStatic] private static int[] _slotStacks;
        [ThreadStatic] private static int[] _slotRawIncs;

        internal static bool Armed
        {
            get { return _armed; }
        }

        /// <summary>
        /// Falls back to the default text once a successful Apply has cleared _reason.
        /// </summary>
        internal static string Reason
        {
            get { return _reason ?? "not applied"; }
        }

        /// <summary>
        /// Patches every target first and checks the counts afterwards. Any shortfall calls Disable
        /// and leaves _armed false.
        /// </summary>
        internal static void Apply(Harmony harmony)
        {
            if (harmony == null)
            {
                Disable("no harmony instance");
                return;
            }

            try
            {
                if (!QualityConfig.SorterQualityFilterEnabled)
                {
                    Disable("sorterQualityFilter disabled by config");
                    return;
                }

                // Reset so that a repeated Apply does not add to an earlier count.
                _tickPatched = 0;
                _tickPatched += PatchTick(harmony, "InternalUpdate",
                    new Type[] { typeof(PlanetFactory), typeof(int[][]), typeof(AnimData[]), typeof(float) });
                _tickPatched += PatchTick(harmony, "InternalUpdate_Bidirectional",
                    new Type[] { typeof(PlanetFactory), typeof(int[][]), typeof(AnimData[]), typeof(float), typeof(bool) });
                _tickPatched += PatchTick(harmony, "InternalUpdateNoAnim",
                    new Type[] { typeof(PlanetFactory), typeof(int[][]), typeof(float) });
                _beltPatched = PatchBelt(harmony);
                _pickFromPatched = PatchPickFrom(harmony);
                // Debug probes install whatever the counts below turn out to be, and they do not
                // affect arming.
                PatchInsertProbe(harmony);

                if (_tickPatched != 3)
                {
                    Disable("only " + _tickPatched + "/3 InserterComponent tick methods could be patched");
                    return;
                }
                if (_beltPatched != 2)
                {
                    Disable("only " + _beltPatched + "/2 CargoPath.TryPickItem overloads could be patched");
                    return;
                }
                if (_pickFromPatched != 1)
                {
                    Disable("PlanetFactory.PickFrom(uint,...) could not be patched (pickFrom=" + _pickFromPatched + "/1)");
                    return;
                }

                _armed = true;
                _reason = null;
                PatchCommon.Info("[QSystem][sorterfilter] armed: sorter quality threshold is enforced on tick=" + _tickPatched
                    + "/3 belt=" + _beltPatched + "/2 pickFrom=" + _pickFromPatched + "/1");
            }
            catch (Exception e)
            {
                Disable(e.ToString());
            }
        }

        /// <summary>
        /// Installs only if debug is on at install time. Each probe is patched only if its overload
        /// is found, and any failure is logged once without disabling the filter.
        /// </summary>
        private static void PatchInsertProbe(Harmony harmony)
        {
            try
            {
                if (!PatchCommon.DebugOn)
                {
                    return;
                }
                MethodInfo ti = AccessTools.Method(typeof(CargoTraffic), "TryInsertItem",
                    new Type[] { typeof(int), typeof(int), typeof(int), typeof(byte), typeof(byte) });
                if (ti != null)
                {
                    harmony.Patch(ti, null, new HarmonyMethod(typeof(SorterFilter)
                        .GetMethod("InsertProbePostfix", BindingFlags.Static | BindingFlags.NonPublic)));
                }
                MethodInfo ci = AccessTools.Method(typeof(CargoPath), "InsertItemDirect",
                    new Type[] { typeof(int), typeof(int), typeof(byte), typeof(byte) });
                if (ci != null)
                {
                    harmony.Patch(ci, null, new HarmonyMethod(typeof(SorterFilter)
                        .GetMethod("CargoDirectPostfix", BindingFlags.Static | BindingFlags.NonPublic)));
                }
                MethodInfo si = AccessTools.Method(typeof(CargoPath), "TryInsertItemWithStackIncreasement",
                    new Type[] { typeof(int), typeof(int), typeof(int), typeof(int).MakeByRefType(), typeof(int).MakeByRefType() });
                if (si != null)
                {
                    harmony.Patch(si,
                        new HarmonyMethod(typeof(SorterFilter)
                            .GetMethod("StackInsertPrefix", BindingFlags.Static | BindingFlags.NonPublic)),
                        new HarmonyMethod(typeof(SorterFilter)
                            .GetMethod("StackInsertPostfix", BindingFlags.Static | BindingFlags.NonPublic)));
                }
                MethodInfo bi = AccessTools.Method(typeof(CargoTraffic), "TryInsertItemToBeltWithStackIncreasement",
                    new Type[] { typeof(int), typeof(int), typeof(int), typeof(int), typeof(int).MakeByRefType(), typeof(int).MakeByRefType() });
                if (bi != null)
                {
                    harmony.Patch(bi,
                        new HarmonyMethod(typeof(SorterFilter)
                            .GetMethod("BeltStackInsertPrefix", BindingFlags.Static | BindingFlags.NonPublic)));
                }
                MethodInfo ip = AccessTools.Method(typeof(PlanetFactory), "InsertInto",
                    new Type[] { typeof(uint), typeof(int), typeof(int), typeof(byte), typeof(byte), typeof(byte).MakeByRefType() });
                if (ip != null)
                {
                    harmony.Patch(ip, null, new HarmonyMethod(typeof(SorterFilter)
                        .GetMethod("InsertIntoPostfix", BindingFlags.Static | BindingFlags.NonPublic)));
                }
            }
            catch (Exception e)
            {
                PatchCommon.WarnOnce("sorterfilter.insertprobe", e.Message);
            }
        }

        /// <summary>
        /// Runs after the stack-increase insert and logs the remaining count and inc for the
        /// watched item. It shares the 40-line _stackProbeLogs budget with the two stack prefixes.
        /// </summary>
        private static void StackInsertPostfix(CargoPath __instance, int index, int itemId, ref int itemCount, ref int itemInc)
        {
            try
            {
                if (!PatchCommon.DebugOn)
                {
                    return;
                }
                if (_watchItem <= 0 || itemId != _watchItem)
                {
                    return;
                }
                if (_stackProbeLogs >= 40)
                {
                    return;
                }
                _stackProbeLogs++;
                PatchCommon.Info("stack-insert2b item=" + itemId + " remainingCount=" + itemCount
                    + " remainingInc=" + itemInc + " expected=" + _watchInc + " eid=" + _ctxEntityId
                    + " tick=" + Environment.TickCount);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Logs the watched item's count and inc as they are handed to the stack-increase insert,
        /// before it runs.
        /// </summary>
        private static void StackInsertPrefix(int itemId, int maxStack, ref int itemCount, ref int itemInc)
        {
            try
            {
                if (!PatchCommon.DebugOn)
                {
                    return;
                }
                if (_watchItem <= 0 || itemId != _watchItem)
                {
                    return;
                }
                if (_stackProbeLogs >= 40)
                {
                    return;
                }
                _stackProbeLogs++;
                PatchCommon.Info("stack-insert item=" + itemId + " max=" + maxStack + " count=" + itemCount
                    + " inc=" + itemInc + " expected=" + _watchInc + " frame=" + Environment.TickCount);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Logs the watched item after a belt insert. It shares the _insertProbeLogs budget with
        /// CargoDirectPostfix and InsertIntoPostfix.
        /// </summary>
        private static void InsertProbePostfix(int itemId, byte itemCount, byte itemInc)
        {
            try
            {
                if (!PatchCommon.DebugOn)
                {
                    return;
                }
                if (_watchItem <= 0 || itemId != _watchItem)
                {
                    return;
                }
                int expected = _watchInc;
                if (_insertProbeLogs >= InsertProbeLimit)
                {
                    return;
                }
                _insertProbeLogs++;
                PatchCommon.Info("belt-insert item=" + itemId + " count=" + itemCount + " inc=" + itemInc
                    + " expected=" + expected + " tick=" + Environment.TickCount);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Same check and budget as InsertProbePostfix, for inserts made directly into a cargo
        /// path.
        /// </summary>
        private static void CargoDirectPostfix(int itemId, byte stack, byte inc)
        {
            try
            {
                if (!PatchCommon.DebugOn)
                {
                    return;
                }
                if (_watchItem <= 0 || itemId != _watchItem)
                {
                    return;
                }
                int expected = _watchInc;
                if (_insertProbeLogs >= InsertProbeLimit)
                {
                    return;
                }
                _insertProbeLogs++;
                PatchCommon.Info("cargo-insert item=" + itemId + " stack=" + stack + " inc=" + inc
                    + " expected=" + expected + " tick=" + Environment.TickCount);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Logs the belt-level stack insert of the watched item before it runs, with belt id and
        /// offset.
        /// </summary>
        private static void BeltStackInsertPrefix(int beltId, int offset, int itemId, int maxStack, ref int itemCount, ref int itemInc)
        {
            try
            {
                if (!PatchCommon.DebugOn)
                {
                    return;
                }
                if (_watchItem <= 0 || itemId != _watchItem || _stackProbeLogs >= 40)
                {
                    return;
                }
                _stackProbeLogs++;
                PatchCommon.Info("stack-insert2 belt=" + beltId + " off=" + offset + " item=" + itemId
                    + " max=" + maxStack + " count=" + itemCount + " inc=" + itemInc + " expected=" + _watchInc
                    + " tick=" + Environment.TickCount);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// remainInc is the by-ref byte output of InsertInto, read here after the call has set it.
        /// </summary>
        private static void InsertIntoPostfix(int itemId, byte itemCount, byte itemInc, byte remainInc)
        {
            try
            {
                if (!PatchCommon.DebugOn)
                {
                    return;
                }
                if (_watchItem <= 0 || itemId != _watchItem || _insertProbeLogs >= InsertProbeLimit)
                {
                    return;
                }
                _insertProbeLogs++;
                PatchCommon.Info("insert-into item=" + itemId + " count=" + itemCount + " inc=" + itemInc
                    + " remain=" + remainInc + " expected=" + _watchInc + " tick=" + Environment.TickCount);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Logs every item while nothing is watched, and only the watched item otherwise. The belt
        /// and storage callers set _watchItem just before calling, so their picks always match.
        /// </summary>
        private static void LogPickReturn(string source, int item, int stack, int inc, int result)
        {
            try
            {
                if (!PatchCommon.DebugOn)
                {
                    return;
                }
                if (_returnProbeLogs >= ReturnProbeLimit)
                {
                    return;
                }
                if (_watchItem > 0 && _watchItem != item)
                {
                    return;
                }
                _returnProbeLogs++;
                PatchCommon.Info("pick-return src=" + source + " item=" + item + " stack=" + stack + " inc=" + inc
                    + " result=" + result + " eid=" + _ctxEntityId + " tick=" + Environment.TickCount);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns 1 when one tick overload received both TickPrefix and TickPostfix, and 0
        /// otherwise after a once-only warning. Apply sums the results and requires 3.
        /// </summary>
        private static int PatchTick(Harmony harmony, string name, Type[] args)
        {
            try
            {
                MethodInfo target = FindMethod(typeof(InserterComponent), name, args);
                if (target == null)
                {
                    WarnOnce("tick." + name, typeof(InserterComponent).Name + "." + name + " not found");
                    return 0;
                }
                MethodInfo prefix = FindStatic("TickPrefix");
                MethodInfo postfix = FindStatic("TickPostfix");
                if (prefix == null || postfix == null)
                {
                    WarnOnce("tick.handlers", "TickPrefix/TickPostfix not found");
                    return 0;
                }
                // The prefix and postfix bracket each tick, so the thread-static context lives
                // only for the duration of one inserter update.
                harmony.Patch(target, new HarmonyMethod(prefix), new HarmonyMethod(postfix), null, null);
                return 1;
            }
            catch (Exception e)
            {
                WarnOnce("tick." + name, e.ToString());
                return 0;
            }
        }

        /// <summary>
        /// Both TryPickItem overloads and both handlers must resolve together, or neither is
        /// patched and 0 is returned.
        /// </summary>
        private static int PatchBelt(Harmony harmony)
        {
            int count = 0;
            try
            {
                Type[] shortArgs = new Type[]
                {
                    typeof(int), typeof(int), typeof(int),
                    typeof(byte).MakeByRefType(), typeof(byte).MakeByRefType() };
                Type[] fullArgs = new Type[]
                {
                    typeof(int), typeof(int), typeof(int),
                    typeof(int[]),
                    typeof(byte).MakeByRefType(), typeof(byte).MakeByRefType() };
                MethodInfo target = FindMethod(typeof(CargoPath), "TryPickItem", shortArgs);
                MethodInfo targetNeeds = FindMethod(typeof(CargoPath), "TryPickItem", fullArgs);
                MethodInfo prefix = FindStatic("PathPickPrefix");
                MethodInfo prefixNeeds = FindStatic("PathPickNeedsPrefix");
                if (target == null || targetNeeds == null || prefix == null || prefixNeeds == null)
                {
                    WarnOnce("belt.targets", "CargoPath.TryPickItem overloads not found");
                    return 0;
                }
                // High priority places these prefixes ahead of lower-priority prefixes on the same
                // method. count becomes 2 only after both Patch calls return; an exception in the
                // second still reports 0.
                harmony.Patch(target, new HarmonyMethod(prefix) { priority = Priority.High }, null, null, null);
                harmony.Patch(targetNeeds, new HarmonyMethod(prefixNeeds) { priority = Priority.High }, null, null, null);
                count = 2;
            }
            catch (Exception e)
            {
                WarnOnce("belt.apply", e.ToString());
            }
            return count;
        }

        /// <summary>
        /// Returns 1 only when the uint-typed PickFrom overload and its prefix were found and
        /// patched.
        /// </summary>
        private static int PatchPickFrom(Harmony harmony)
        {
            try
            {
                Type[] args = new Type[]
                {
                    typeof(uint), typeof(int), typeof(int),
                    typeof(int[]),
                    typeof(byte).MakeByRefType(), typeof(byte).MakeByRefType() };
                MethodInfo target = FindMethod(typeof(PlanetFactory), "PickFrom", args);
                MethodInfo prefix = FindStatic("PickFromPrefix");
                if (target == null || prefix == null)
                {
                    WarnOnce("pickfrom.targets", "PlanetFactory.PickFrom(uint,...) not found");
                    return 0;
                }
                harmony.Patch(target, new HarmonyMethod(prefix) { priority = Priority.High }, null, null, null);
                return 1;
            }
            catch (Exception e)
            {
                WarnOnce("pickfrom.apply", e.ToString());
                return 0;
            }
        }

        /// <summary>
        /// Leaves the game's own sorter picks in effect and records the reason for Describe and
        /// Reason.
        /// </summary>
        private static void Disable(string reason)
        {
            _armed = false;
            _reason = reason;
            WarnOnce("install", "NOT ARMED (vanilla sorter picks): " + reason);
        }

        /// <summary>
        /// Prefers a method declared on the type itself, then falls back to an inherited one with
        /// the same signature.
        /// </summary>
        private static MethodInfo FindMethod(Type type, string name, Type[] args)
        {
            return type.GetMethod(name, BindingFlags.Instance | BindingFlags.Public
                    | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, args, null)
                ?? type.GetMethod(name, AnyInstance, null, args, null);
        }

        /// <summary>
        /// Looks up this class's own handlers by name, whether they are public or not.
        /// </summary>
        private static MethodInfo FindStatic(string name)
        {
            return typeof(SorterFilter).GetMethod(name, BindingFlags.Static | BindingFlags.Public
                | BindingFlags.NonPublic);
        }

        // The inserter's entityId and the running factory's planet id key the sorter's quality minimum.
        private static void TickPrefix(ref InserterComponent __instance, PlanetFactory factory)
        {
            // Context is cleared first so that a minimum left by the previous inserter on this
            // thread cannot carry over when the checks below return early.
            _ctxMin = 0;
            _ctxEntityId = 0;
            _ctxPlanetId = 0;
            if (!_armed || factory == null)
            {
                return;
            }
            try
            {
                int entityId = __instance.entityId;
                PlanetData planet = factory.planet;
                if (entityId <= 0 || planet == null)
                {
                    return;
                }
                int planetId = planet.id;
                _ctxEntityId = entityId;
                _ctxPlanetId = planetId;
                _tickCalls++;
                // A minimum of 0 or less leaves _ctxMin at 0, so the pick prefixes hand the call
                // to the game's method.
                int min = QualityData.GetSorterMin(planetId, entityId);
                if (min <= 0)
                {
                    return;
                }
                _ctxMin = min;
                _tickMinHits++;
                // Only the first three filtered ticks reach Diag.
                if (_tickMinHits <= 3)
                {
                    Diag("tick e=" + entityId + " p=" + planetId + " min=" + min);
                }
            }
            catch (Exception)
            {
                // A failure while reading the minimum leaves this tick unfiltered.
                _ctxMin = 0;
            }
        }

        private static void TickPostfix(ref InserterComponent __instance)
        {
            try
            {
                // Logs what the inserter holds after its tick, only when it holds the watched
                // item.
                if (PatchCommon.DebugOn && _watchItem > 0 && __instance.itemId == _watchItem
                    && _holdProbeLogs < HoldProbeLimit)
                {
                    _holdProbeLogs++;
                    PatchCommon.Info("inserter-hold eid=" + __instance.entityId + " item=" + __instance.itemId
                        + " stackCount=" + __instance.stackCount + " itemCount=" + __instance.itemCount
                        + " itemInc=" + __instance.itemInc + " stage=" + __instance.stage
                        + " expected=" + _watchInc);
                }
            }
            catch (Exception)
            {
            }
            // Cleared outside the try so that the context is reset even if the hold probe throws.
            _ctxMin = 0;
            _ctxEntityId = 0;
            _ctxPlanetId = 0;
        }

        private static bool PathPickPrefix(CargoPath __instance, int index, int length, int filter,
            out byte stack, out byte inc, ref int __result)
        {
            // The plain overload forwards null needs; the needs overload forwards its array
            // unchanged.
            return FilterBelt(__instance, index, length, filter, null, out stack, out inc, ref __result);
        }

        private static bool PathPickNeedsPrefix(CargoPath __instance, int index, int length, int filter,
            int[] needs, out byte stack, out byte inc, ref int __result)
        {
            return FilterBelt(__instance, index, length, filter, needs, out stack, out inc, ref __result);
        }

        // One window serves both the plain and the with-needs overload.
        private static bool FilterBelt(CargoPath path, int index, int length, int filter, int[] needs,
            out byte stack, out byte inc, ref int result)
        {
            // Out parameters must be set on every return path. When the prefix returns true, the
            // original method sets them again.
            stack = 1;
            inc = 0;
            int min = _ctxMin;
            // No minimum in context means this call did not come from a filtered tick, so the
            // game's method handles it.
            if (min <= 0)
            {
                _pathMin0++;
                return true;
            }
            _pathCalls++;
            try
            {
                if (path == null)
                {
                    return true;
                }
                byte[] buffer = path.buffer;
                CargoContainer container = path.cargoContainer;
                if (buffer == null || container == null || container.cargoPool == null)
                {
                    return true;
                }
                int pathLength = path.pathLength;
                if (pathLength <= 0)
                {
                    return true;
                }
                EnsureSlots();
                int scanned;
                int candidates = 0;
                string seen = null;
                // The whole choose-and-remove sequence runs under one lock on the path's buffer.
                lock (buffer)
                {
                    // Returns how many entries were written into the two slot arrays; only that
                    // many are read below.
                    scanned = QualityMath.DecodeBeltWindow(buffer, pathLength, index, length,
                        _slotCargoIds, _slotPositions);
                    // Valid cargo entries are compacted to the front of the slot arrays.
                    // candidates never exceeds i, so each write lands on an entry already read.
                    // For example, if slot 0 holds an empty cargo and slot 1 a valid one, slot 1's
                    // data moves to index 0.
                    for (int i = 0; i < scanned; i++)
                    {
                        int cargoId = _slotCargoIds[i];
                        if (cargoId <= 0 || cargoId >= container.cargoPool.Length)
                        {
                            continue;
                        }
                        Cargo c = container.cargoPool[cargoId];
                        if (c.item <= 0 || c.stack <= 0)
                        {
                            continue;
                        }
                        // This value, computed from the pack's inc and stack, is what
                        // PlanSorterPick compares with the minimum.
                        int points = QualityMath.PerItemPoints(c.inc, c.stack);
                        _slotItems[candidates] = c.item;
                        _slotIncs[candidates] = points;
                        _slotStacks[candidates] = c.stack;
                        _slotRawIncs[candidates] = c.inc;
                        _slotPositions[candidates] = _slotPositions[i];
                        _slotCargoIds[candidates] = cargoId;
                        candidates++;
                        if (PatchCommon.DebugOn && candidates <= WindowSlots)
                        {
                            seen = (seen == null ? string.Empty : seen + ",")
                                + c.item + "x" + c.stack + "@" + c.inc + "(pt=" + points + ")";
                        }
                    }
                    _scanned += scanned;
                    // When the window holds no valid cargo, the prefix returns true and the
                    // original TryPickItem runs.
                    if (candidates <= 0)
                    {
                        // Empty belt: stay completely out of the way.
                        return true;
                    }
                    // A non-negative result is an index into the compacted candidate arrays; a
                    // negative result means nothing may be taken.
                    int pick = QualityMath.PlanSorterPick(_slotItems, _slotIncs, candidates, filter, min, needs);
                    // Returning false with result 0 skips the original TryPickItem, so the
                    // inserter picks nothing on this call.
                    if (pick < 0)
                    {
                        _blocked++;
                        _blockedBySource[SrcBelt]++;
                        result = 0;
                        DebugBySource(SrcBelt, "src=belt min=" + min + " idx=" + index + " len=" + pathLength
                            + " cand=" + candidates + " [" + (seen ?? "?") + "] -> blocked");
                        return false;
                    }
                    // The chosen cargo is read from the pool before its position is removed from
                    // the path.
                    Cargo chosen = container.cargoPool[_slotCargoIds[pick]];
                    path.RemoveCargoAtIndexDirect(_slotPositions[pick]);
                    // The whole pack is returned, with its full stack and raw inc, rather than a
                    // single item.
                    stack = (byte)_slotStacks[pick];
                    inc = (byte)_slotRawIncs[pick];
                    result = chosen.item;
                }
                _picked++;
                _pickedBySource[SrcBelt]++;
                // Remembered so the debug insert probes can follow this item to where it is
                // inserted.
                _watchItem = result;
                _watchInc = inc;
                LogPickReturn("belt", result, stack, inc, result);
                DebugBySource(SrcBelt, "src=belt min=" + min + " idx=" + index + " cand=" + candidates
                    + " [" + (seen ?? "?") + "] -> pick item=" + result + " stack=" + stack + " inc=" + inc);
                return false;
            }
            catch (Exception e)
            {
                // Any exception resets the outputs and hands the call back to the game's method.
                QualityEnv.WarnOnce("sorterfilter.belt", e);
                stack = 1;
                inc = 0;
                return true;
            }
        }

        private static bool PickFromPrefix(PlanetFactory __instance, uint ioTargetTypedId, int filter, int[] needs,
            out byte stack, out byte inc, ref int __result)
        {
            stack = 1;
            inc = 0;
            int min = _ctxMin;
            // Without a minimum in context, or without a factory, the game's PickFrom runs
            // unchanged.
            if (min <= 0 || __instance == null)
            {
                _pickMin0++;
                return true;
            }
            _pickCalls++;
            try
            {
                // ioTargetTypedId holds the target id in its low 24 bits and the type in its high
                // 8 bits. The type is compared without shifting, while the id is the masked low
                // part, e.g. 42 whatever the type bits are.
                int targetId = (int)ioTargetTypedId & 0xFFFFFF;
                switch ((EFactoryIOTargetType)(int)(ioTargetTypedId & 0xFF000000u))
                {
                    case EFactoryIOTargetType.CargoPath:
                        // Belts are filtered at CargoPath.TryPickItem; letting PickFrom filter too
                        // would subtract the same item twice.
                        return true;
                    // Storage picks are done here directly. The assembler, ejector and silo checks
                    // only choose between blocking and letting PickFrom run.
                    case EFactoryIOTargetType.Storage:
                        return FilterStorage(__instance, targetId, filter, needs, min, out stack, out inc, ref __result);
                    case EFactoryIOTargetType.Assembler:
                        return FilterAssembler(__instance, targetId, min, out stack, out inc, ref __result);
                    case EFactoryIOTargetType.Ejector:
                        return FilterBullets(__instance, targetId, filter, needs, min, false, out stack, out inc, ref __result);
                    case EFactoryIOTargetType.Silo:
                        return FilterBullets(__instance, targetId, filter, needs, min, true, out stack, out inc, ref __result);
                    case EFactoryIOTargetType.Station:
                        // Reproducing the vanilla StationComponent.TakeItem order is not safe; skip, never break.
                        _skipped++;
                        _skippedBySource[SrcStation]++;
                        // Each skipped source writes at most three Diag lines.
                        if (_skippedBySource[SrcStation] <= 3)
                        {
                            Diag("source station skipped (vanilla TakeItem order cannot be reproduced), min=" + min);
                        }
                        return true;
                    case EFactoryIOTargetType.Lab:
                        // Lab products carry no quality points.
                        _skipped++;
                        _skippedBySource[SrcLab]++;
                        if (_skippedBySource[SrcLab] <= 3)
                        {
                            Diag("source lab skipped (lab products carry no quality points), min=" + min);
                        }
                        return true;
                    case EFactoryIOTargetType.PowerGen:
                        // Fuel items carry no quality points.
                        _skipped++;
                        _skippedBySource[SrcPowerGen]++;
                        if (_skippedBySource[SrcPowerGen] <= 3)
                        {
                            Diag("source powergen fuel skipped (fuel has no quality points), min=" + min);
                        }
                        return true;
                    // Any other target type is left to the game.
                    default:
                        return true;
                }
            }
            catch (Exception e)
            {
                QualityEnv.WarnOnce("sorterfilter.pickfrom", e);
                stack = 1;
                inc = 0;
                return true;
            }
        }

        // Walks the stacked storage chain from the top down, each storage under its entity mutex.
        // A chest with a battle base has its banned grids excluded from the reachable range.
        private static bool FilterStorage(PlanetFactory factory, int entityId, int filter, int[] needs, int min,
            out byte stack, out byte inc, ref int result)
        {
            // result is zeroed up front so that a blocked pick reports no item.
            stack = 1;
            inc = 0;
            result = 0;
            FactoryStorage pool = factory.factoryStorage;
            if (pool == null || pool.storagePool == null || entityId <= 0)
            {
                return true;
            }
            EntityData[] entities = factory.entityPool;
            if (entities == null || entityId >= entities.Length)
            {
                return true;
            }
            // The entity's storageId leads to the component this sorter faces, and the walk starts
            // at that component's topStorage.
            int containerId = entities[entityId].storageId;
            if (containerId <= 0 || containerId >= pool.storagePool.Length)
            {
                return true;
            }
            StorageComponent container = pool.storagePool[containerId];
            if (container == null)
            {
                return true;
            }
            Mutex[] mutexs = factory.entityMutexs;
            if (mutexs == null)
            {
                return true;
            }
            bool found = false;
            StorageComponent s = container.topStorage;
            // The loop ends after searching the sorter's own container, so storages below it in
            // the stack are never searched.
            while (s != null)
            {
                int stEntity = s.entityId;
                // A storage without a usable mutex hands the whole pick to the game, even partway
                // down the chain.
                if (stEntity <= 0 || stEntity >= mutexs.Length || mutexs[stEntity] == null)
                {
                    return true;
                }
                bool hit = false;
                lock (mutexs[stEntity])
                {
                    // found records that at least one storage was searched. If none was, the
                    // game's method runs instead of a block.
                    found = true;
                    int itemId;
                    int points;
                    int scanned;
                    string seen;
                    if (TryPickStorageComponent(factory, s, filter, needs, min, out itemId, out points, out scanned, out seen))
                    {
                        stack = 1;
                        // One item is taken, and its points are returned as inc, capped at 255 to
                        // fit the byte.
                        inc = (byte)Math.Min(points, 255);
                        result = itemId;
                        // TryPickStorageComponent edited the grid directly. The storage's
                        // empty-item marker is therefore reset, and the storage is notified of the
                        // change here.
                        s.lastEmptyItem = -1;
                        hit = true;
                        _picked++;
                        _pickedBySource[SrcStorage]++;
                        s.NotifyStorageChange();
                        _watchItem = itemId;
                        _watchInc = inc;
                        LogPickReturn("storage", itemId, stack, inc, result);
                        if (PatchCommon.DebugOn && _pickProbeLogs < PickProbeLimit)
                        {
                            _pickProbeLogs++;
                            PatchCommon.Info("storage-pick storage=" + s.id + " item=" + itemId + " pt=" + points
                                + " inc=" + inc + " min=" + min + " grids=" + scanned);
                        }
                        DebugBySource(SrcStorage, "src=storage storage=" + s.id + " min=" + min + " grids=" + scanned
                            + " [" + (seen ?? "none") + "] -> pick item=" + itemId + " pt=" + points + " inc=" + inc);
                    }
                    else
                    {
                        DebugBySource(SrcStorage, "src=storage storage=" + s.id + " min=" + min + " grids=" + scanned
                            + " [" + (seen ?? "none") + "] -> skip");
                    }
                    if (hit)
                    {
                        return false;
                    }
                    if (s == container)
                    {
                        break;
                    }
                    s = s.previousStorage;
                }
            }
            // If the walk found no storage to search, the game's method handles the pick.
            if (!found)
            {
                return true;
            }
            // Every searched storage lacked a qualifying grid, so the pick is blocked with result
            // 0 rather than letting the game take a lower-quality item.
            _blocked++;
            _blockedBySource[SrcStorage]++;
            DebugBySource(SrcStorage, "src=storage storage=" + container.id + " min=" + min + " -> blocked (no grid reached " + min + " points)");
            return false;
        }

        /// <summary>
        /// Scans grids from the highest reachable index down to 0 and takes one item from the first
        /// grid that matches filter and needs and reaches min. scannedGrids counts only the
        /// matching grids.
        /// </summary>
        private static bool TryPickStorageComponent(PlanetFactory factory, StorageComponent storage, int filter,
            int[] needs, int min, out int itemId, out int points, out int scannedGrids, out string seen)
        {
            itemId = 0;
            points = 0;
            scannedGrids = 0;
            seen = null;
            StorageComponent.GRID[] grids = storage.grids;
            if (grids == null || grids.Length == 0)
            {
                return false;
            }
            bool useBan = false;
            EntityData[] entities = factory.entityPool;
            if (entities != null && storage.entityId > 0 && storage.entityId < entities.Length)
            {
                useBan = entities[storage.entityId].battleBaseId > 0;
            }
            // With a battle base, the last bans grids are out of reach. For example, size 30 with
            // 5 bans starts at 24, and without a battle base the scan starts at 29. The start is
            // then clamped to the array.
            int start = useBan ? storage.size - storage.bans - 1 : storage.size - 1;
            if (start >= grids.Length)
            {
                start = grids.Length - 1;
            }
            // Diagnostic-only grid census: runs solely while the filter is active and <=40 lines max.
            if (min > 0 && _storageProbeLogs < StorageProbeLimit)
            {
                int nonEmpty = 0;
                int itemMatch = 0;
                int needMatchAny = 0;
                string firstNonEmpty = "none";
                // The census walks every grid, including banned ones, and never changes the choice
                // made below.
                for (int i = 0; i < grids.Length; i++)
                {
                    if (grids[i].itemId > 0 && grids[i].count > 0)
                    {
                        nonEmpty++;
                        if (filter == 0 || grids[i].itemId == filter)
                        {
                            itemMatch++;
                        }
                        if (NeedsMatch(needs, grids[i].itemId))
                        {
                            needMatchAny++;
                        }
                        if (nonEmpty <= 6)
                        {
                            firstNonEmpty = (firstNonEmpty == "none" ? string.Empty : firstNonEmpty + ",")
                                + "#" + i + ":" + grids[i].itemId + "x" + grids[i].count
                                + "(inc=" + grids[i].inc + ",pt=" + QualityMath.PerItemPoints(grids[i].inc, grids[i].count) + ")";
                        }
                    }
                }
                if (nonEmpty > 0 && PatchCommon.DebugOn)
                {
                    _storageProbeLogs++;
                    PatchCommon.Info("storage-probe id=" + storage.id + " eid=" + storage.entityId
                        + " size=" + storage.size + " grids=" + grids.Length + " bans=" + storage.bans
                        + " useBan=" + (useBan ? "1" : "0") + " start=" + start + " filter=" + filter
                        + " needs=" + (needs == null ? -1 : needs.Length)
                        + " min=" + min + " nonEmpty=" + nonEmpty + " itemMatch=" + itemMatch
                        + " needMatch=" + needMatchAny + " [" + firstNonEmpty + "]");
                }
            }
            int chosen = -1;
            for (int i = start; i >= 0; i--)
            {
                int g = grids[i].itemId;
                int c = grids[i].count;
                if (g <= 0 || c <= 0)
                {
                    continue;
                }
                if (filter != 0 && g != filter)
                {
                    continue;
                }
                if (!NeedsMatch(needs, g))
                {
                    continue;
                }
                scannedGrids++;
                int pt = QualityMath.PerItemPoints(grids[i].inc, c);
                if (PatchCommon.DebugOn && scannedGrids <= WindowSlots)
                {
                    seen = (seen == null ? string.Empty : seen + ",") + g + "x" + c + "(pt=" + pt + ")";
                }
                // The first grid scanned that reaches min wins, even when a lower grid would carry
                // more points.
                if (pt >= min)
                {
                    chosen = i;
                    points = pt;
                    break;
                }
            }
            if (chosen < 0)
            {
                return false;
            }
            int newCount;
            int newInc;
            // SplitStorageInc gives the grid's new inc and count after one item is taken. A grid
            // emptied this way has its item and inc cleared.
            QualityMath.SplitStorageInc(grids[chosen].inc, grids[chosen].count, 1, out newInc, out newCount);
            itemId = grids[chosen].itemId;
            grids[chosen].count = newCount;
            grids[chosen].inc = newInc;
            if (grids[chosen].count <= 0)
            {
                grids[chosen].itemId = 0;
                grids[chosen].inc = 0;
            }
            return true;
        }

        // Checks the points of the next item in the assembler's output pool; eligible picks
        // fall through to PickFrom.
        private static bool FilterAssembler(PlanetFactory factory, int assemblerId, int min,
            out byte stack, out byte inc, ref int result)
        {
            stack = 1;
            inc = 0;
            FactorySystem fs = factory.factorySystem;
            if (fs == null || fs.assemblerPool == null || assemblerId <= 0 || assemblerId >= fs.assemblerPool.Length)
            {
                // Any lookup that fails leaves the pick to the game's method.
                return true;
            }
            AssemblerComponent assembler = fs.assemblerPool[assemblerId];
            if (assembler.id <= 0)
            {
                return true;
            }
            int[] produced = assembler.produced;
            if (produced == null)
            {
                return true;
            }
            // An assembler with nothing produced is left to the game, since there is no item to
            // judge.
            bool hasOutput = false;
            for (int i = 0; i < produced.Length; i++)
            {
                if (produced[i] > 0)
                {
                    hasOutput = true;
                    break;
                }
            }
            if (!hasOutput)
            {
                return true;
            }
            int entityId = assembler.entityId;
            int planetId = factory.planetId;
            // The assembler's quality pool is tracked in QualityData per planet and entity.
            // TakeOne's outputs are not written back, so the stored pool is unchanged here.
            int poolInc = QualityData.GetPoolInc(planetId, entityId);
            int count = QualityData.GetPoolCount(planetId, entityId);
            int removeInc;
            int remaining;
            int points = QualityMath.TakeOne(poolInc, count, QualityMath.IncPerItemMax, out removeInc, out remaining);
            // An allowed pick returns true without setting result, so PickFrom takes the item
            // itself; it still counts as picked.
            bool eligible = points >= min;
            if (!eligible)
            {
                _blocked++;
                _blockedBySource[SrcAssembler]++;
                result = 0;
                DebugBySource(SrcAssembler, "src=assembler e=" + entityId + " min=" + min + " pool=" + poolInc + "/" + count
                    + " pt=" + points + " -> blocked");
                return false;
            }
            _pickedBySource[SrcAssembler]++;
            _picked++;
            DebugBySource(SrcAssembler, "src=assembler e=" + entityId + " min=" + min + " pool=" + poolInc + "/" + count
                + " pt=" + points + " -> allow (P0_PickFrom takes it)");
            return true;
        }

        // Ejectors and silos hold a single bullet stack. Bullets below the threshold are blocked only
        // when the sorter's filter and needs allow that bullet and more than the reserve remains.
        private static bool FilterBullets(PlanetFactory factory, int poolId, int filter, int[] needs, int min,
            bool silo, out byte stack, out byte inc, ref int result)
        {
            stack = 1;
            inc = 0;
            FactorySystem fs = factory.factorySystem;
            if (fs == null)
            {
                return true;
            }
            int bulletId;
            int count;
            int rawInc;
            int entityId;
            if (silo)
            {
                if (fs.siloPool == null || poolId <= 0 || poolId >= fs.siloPool.Length)
                {
                    return true;
                }
                SiloComponent siloComponent = fs.siloPool[poolId];
                if (siloComponent.id <= 0)
                {
                    return true;
                }
                bulletId = siloComponent.bulletId;
                count = siloComponent.bulletCount;
                rawInc = siloComponent.bulletInc;
                entityId = siloComponent.entityId;
            }
            else
            {
                if (fs.ejectorPool == null || poolId <= 0 || poolId >= fs.ejectorPool.Length)
                {
                    return true;
                }
                EjectorComponent ejector = fs.ejectorPool[poolId];
                if (ejector.id < 0)
                {
                    return true;
                }
                bulletId = ejector.bulletId;
                count = ejector.bulletCount;
                rawInc = ejector.bulletInc;
                entityId = ejector.entityId;
            }
            // Reserve at or below which the game always picks. An ejector with 5 bullets is left
            // alone and one with 6 is filtered; a silo is filtered from 2 bullets upward.
            int onlyWhenAbove = silo ? 1 : 5;
            if (bulletId <= 0 || count <= onlyWhenAbove)
            {
                // Leave the low / idle buffer to vanilla.
                return true;
            }
            if (filter != 0 && filter != bulletId)
            {
                // The sorter filter excludes this bullet.
                return true;
            }
            if (!NeedsMatch(needs, bulletId))
            {
                return true;
            }
            // The per-bullet points are computed from the stack's total inc and bullet count.
            int perBullet = QualityMath.PerBulletInc(rawInc, count);
            int source = silo ? SrcSilo : SrcEjector;
            // Returning false with result 0 skips PickFrom, so the sorter takes nothing from this
            // ejector or silo.
            if (perBullet < min)
            {
                _blocked++;
                _blockedBySource[source]++;
                result = 0;
                DebugBySource(source, "src=" + (silo ? "silo" : "ejector") + " e=" + entityId + " min=" + min
                    + " bullets=" + count + " inc=" + rawInc + " pt=" + perBullet + " -> blocked");
                return false;
            }
            // Allowed picks count for the source only; the overall _picked total is not
            // incremented on this path.
            _pickedBySource[source]++;
            DebugBySource(source, "src=" + (silo ? "silo" : "ejector") + " e=" + entityId + " min=" + min
                + " bullets=" + count + " inc=" + rawInc + " pt=" + perBullet + " -> allow");
            return true;
        }

        // Only the first six needs entries are checked.
        private static bool NeedsMatch(int[] needs, int itemId)
        {
            // A null needs array means no restriction.
            if (needs == null)
            {
                return true;
            }
            int n = needs.Length < 6 ? needs.Length : 6;
            for (int i = 0; i < n; i++)
            {
                if (needs[i] == itemId)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Clears the counters and the Diag and DebugBySource budgets. The probe budgets and the
        /// watched item are kept.
        /// </summary>
        internal static void ResetState()
        {
            _picked = 0;
            _blocked = 0;
            _skipped = 0;
            _scanned = 0;
            _tickCalls = 0;
            _tickMinHits = 0;
            _pathCalls = 0;
            _pathMin0 = 0;
            _pickCalls = 0;
            _pickMin0 = 0;
            _diagLogs = 0;
            _debugLogs = 0;
            Array.Clear(_debugBySource, 0, _debugBySource.Length);
            Array.Clear(_pickedBySource, 0, _pickedBySource.Length);
            Array.Clear(_blockedBySource, 0, _blockedBySource.Length);
            Array.Clear(_skippedBySource, 0, _skippedBySource.Length);
        }

        /// <summary>
        /// Not armed yields the stored reason; armed yields the running counters and the per-source
        /// breakdown.
        /// </summary>
        internal static string Describe()
        {
            if (!_armed)
            {
                return "NOT ARMED (vanilla sorter picks, reason: " + Reason + ")";
            }
            return "armed (picked=" + _picked + " blocked=" + _blocked + " skipped=" + _skipped
                + " ticks=" + _tickCalls + " tickMin=" + _tickMinHits + " pathCalls=" + _pathCalls
                + " pathMin0=" + _pathMin0 + " pickCalls=" + _pickCalls + " pickMin0=" + _pickMin0
                + " scanned=" + _scanned + " bySource=[" + SourceCounters() + "])";
        }

        /// <summary>
        /// Each listed source reads name:picked/blocked/skipped. Sources with all three counts at
        /// zero are left out, and an empty result becomes none.
        /// </summary>
        private static string SourceCounters()
        {
            string s = string.Empty;
            for (int i = 0; i < SourceCount; i++)
            {
                if (_pickedBySource[i] == 0 && _blockedBySource[i] == 0 && _skippedBySource[i] == 0)
                {
                    continue;
                }
                if (s.Length > 0)
                {
                    s += " ";
                }
                s += QualityMath.SorterSourceName(i) + ":" + _pickedBySource[i] + "/" + _blockedBySource[i]
                    + "/" + _skippedBySource[i];
            }
            return s.Length == 0 ? "none" : s;
        }

        /// <summary>
        /// Allocated once per thread on first use, because ThreadStatic fields without initializers
        /// start null on every thread.
        /// </summary>
        private static void EnsureSlots()
        {
            if (_slotCargoIds == null)
            {
                _slotCargoIds = new int[WindowSlots];
                _slotPositions = new int[WindowSlots];
                _slotItems = new int[WindowSlots];
                _slotIncs = new int[WindowSlots];
                _slotStacks = new int[WindowSlots];
                _slotRawIncs = new int[WindowSlots];
            }
        }

        /// <summary>
        /// Writes up to AlwaysDiagLogs lines whatever the debug setting, then continues up to
        /// MaxDiagLogs only while debug is on.
        /// </summary>
        private static void Diag(string line)
        {
            if (_diagLogs >= MaxDiagLogs)
            {
                return;
            }
            if (_diagLogs >= AlwaysDiagLogs && !PatchCommon.DebugOn)
            {
                return;
            }
            _diagLogs++;
            PatchCommon.Info(Tag + line);
        }

        /// <summary>
        /// Debug-only. Lines are capped at MaxDebugLogs per source and at 40 across all sources,
        /// and an out-of-range source id is dropped.
        /// </summary>
        private static void DebugBySource(int source, string line)
        {
            if (!PatchCommon.DebugOn || source < 0 || source >= SourceCount)
            {
                return;
            }
            if (_debugBySource[source] >= MaxDebugLogs || _debugLogs >= 40)
            {
                return;
            }
            _debugBySource[source]++;
            _debugLogs++;
            PatchCommon.Info(Tag + line);
        }

        /// <summary>
        /// Keys are prefixed with Tag before going to QualityEnv.WarnOnce.
        /// </summary>
        private static void WarnOnce(string key, string detail)
        {
            QualityEnv.WarnOnce(Tag + key, detail);
        }
    }
}

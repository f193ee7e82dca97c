/*
 * Rebuilds a plain storage container's layout from a plan when that plan keeps one item spread
 * over several grids, and otherwise lets the game's own sort run. Apply checks the config switch,
 * TryInstall checks the exact Sort(bool raiseNotify) signature and registers SortPrefix as a
 * Harmony prefix, and only then is the shared _armed flag set. On each sort, SortPrefix copies the
 * grids into parallel arrays and asks QualityMath.PlanSortedLayout for a layout. It then clears
 * the container and writes the plan back, rolling back from a snapshot if writing throws. Describe
 * reports the armed state, the last failure reason and how many sorts were regrouped.
 */
using System;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace DSPQualitySystem.Patches
{
    // ---------------------------------------------------------------------
    // Building-stack isolation for sorted storage containers.
    //
    // StorageComponent.Sort(bool raiseNotify) gets a prefix. For a
    // filter-free default container that holds building items, the layout
    // is planned by QualityMath.PlanSortedLayout. The plan is written into
    // the grids, and the vanilla sort is skipped, only when it keeps more
    // than one grid of the same item. If writing the plan fails, the
    // original grids are restored and the vanilla sort runs.
    // ---------------------------------------------------------------------
    internal static class IsolationSort
    {
        /// <summary>
        /// Set once Apply has installed the prefix; while it is false, SortPrefix hands every call
        /// straight to the vanilla sort.
        /// </summary>
        private static bool _armed;
        /// <summary>
        /// Shared by every WarnOnce key in this class, so only the first failure of any kind is
        /// logged.
        /// </summary>
        private static bool _warned;
        /// <summary>
        /// Counts sorts where the planned layout replaced the vanilla sort; Describe shows it and
        /// nothing here resets it.
        /// </summary>
        private static long _regrouped;
        /// <summary>
        /// Number of regroup lines LogRegrouped has written, compared against
        /// PatchCommon.DebugLogLimit.
        /// </summary>
        private static int _debugLogged;
        /// <summary>
        /// Why the patch is not armed; each failing check in Apply or TryInstall sets it, and a
        /// successful install clears it to null.
        /// </summary>
        private static string _reason = "not applied yet";

        public static bool Armed
        {
            get { return _armed; }
        }

        /// <summary>
        /// Returns true only when the config switch is on and the prefix was registered. Every
        /// failure path records _reason and returns false instead of throwing, so startup goes on
        /// with the vanilla sort.
        /// </summary>
        public static bool Apply(Harmony harmony)
        {
            try
            {
                if (harmony == null)
                {
                    _reason = "harmony instance is null";
                    WarnOnce("isolation.sort.apply", _reason);
                    return false;
                }
                // A missing config entry counts as disabled.
                if (QualityConfig.IsolateBuildingStacks == null
                    || !QualityConfig.IsolateBuildingStacks.Value)
                {
                    _reason = "isolateBuildingStacks disabled by config";
                    WarnOnce("isolation.sort.apply", _reason);
                    return false;
                }
                // TryInstall sets _reason and issues its own warning on failure.
                if (!TryInstall(harmony))
                {
                    return false;
                }
                _armed = true;
                _reason = null;
                return true;
            }
            catch (Exception e)
            {
                // Describe keeps only the exception type name; the full exception goes to the
                // one-time warning.
                _reason = "Apply failed: " + e.GetType().Name;
                WarnOnce("isolation.sort.apply", e);
                return false;
            }
        }

        /// <summary>
        /// Refuses to patch unless Sort returns void and has exactly one bool parameter named
        /// raiseNotify. Harmony binds the prefix's raiseNotify argument to the original by name, so
        /// a renamed or retyped parameter would not bind as intended.
        /// </summary>
        private static bool TryInstall(Harmony harmony)
        {
            // Searches public and non-public instance methods by parameter list, so overloads with
            // other parameters are not matched.
            MethodInfo target = typeof(StorageComponent).GetMethod(
                "Sort",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                null,
                new Type[] { typeof(bool) },
                null);
            if (target == null)
            {
                _reason = "StorageComponent.Sort(bool) not found";
                WarnOnce("isolation.sort.install", _reason);
                return false;
            }
            if (target.ReturnType != typeof(void))
            {
                _reason = "StorageComponent.Sort(bool) does not return void";
                WarnOnce("isolation.sort.install", _reason);
                return false;
            }
            ParameterInfo[] parameters = target.GetParameters();
            if (parameters.Length != 1
                || parameters[0].ParameterType != typeof(bool)
                || parameters[0].Name != "raiseNotify")
            {
                _reason = "StorageComponent.Sort signature/parameter name changed: "
                    + DescribeParameters(parameters);
                WarnOnce("isolation.sort.install", _reason);
                return false;
            }

            // SortPrefix is private and static, so the lookup needs NonPublic | Static.
            MethodInfo prefix = typeof(IsolationSort).GetMethod(
                "SortPrefix",
                BindingFlags.NonPublic | BindingFlags.Static);
            if (prefix == null)
            {
                _reason = "SortPrefix missing";
                WarnOnce("isolation.sort.install", _reason);
                return false;
            }

            // Harmony reads the bool that SortPrefix returns as whether the original Sort still
            // runs.
            harmony.Patch(target, prefix: new HarmonyMethod(prefix));
            if (Plugin.Log != null)
            {
                Plugin.Log.LogInfo(
                    "[QSystem][isolation] sort patch registered: StorageComponent.Sort(bool) prefix=SortPrefix"
                    + " (building stacks are regrouped by per-item quality points)");
            }
            return true;
        }

        /// <summary>
        /// Returning true lets the vanilla Sort run and returning false skips it. Every check that
        /// fails falls back to the vanilla sort. The config is read again on each call, so turning
        /// either switch off after arming brings back the vanilla sort without unpatching.
        /// </summary>
        private static bool SortPrefix(StorageComponent __instance, bool raiseNotify)
        {
            try
            {
                if (!_armed)
                {
                    return true;
                }
                if (!QualityRules.ShouldIsolateStorage(__instance))
                {
                    return true;
                }
                if (QualityConfig.Enabled == null || !QualityConfig.Enabled.Value)
                {
                    return true;
                }
                if (QualityConfig.IsolateBuildingStacks == null
                    || !QualityConfig.IsolateBuildingStacks.Value)
                {
                    return true;
                }
                // Only default-type storage is regrouped; any other storage type keeps the vanilla
                // sort.
                if (__instance.type != EStorageType.Default)
                {
                    return true;
                }
                StorageComponent.GRID[] grids = __instance.grids;
                // An empty grid array or a non-positive size leaves nothing to plan.
                if (grids == null || grids.Length == 0 || __instance.size <= 0)
                {
                    return true;
                }
                // Only filter-free containers are regrouped; any filtered
                // grid leaves the container to the vanilla sort.
                for (int i = 0; i < grids.Length; i++)
                {
                    if (grids[i].filter != 0)
                    {
                        return true;
                    }
                }
                // The item table supplies each stack's sort index; without it the vanilla sort
                // runs.
                ItemProtoSet ldb = LDB.items;
                if (ldb == null)
                {
                    return true;
                }

                // The planner works on these plain copies, so the grids stay untouched until a
                // plan is accepted.
                int n = grids.Length;
                int[] inIds = new int[n];
                int[] inCounts = new int[n];
                int[] inIncs = new int[n];
                int[] inStack = new int[n];
                int[] inSort = new int[n];
                bool[] inBuilding = new bool[n];
                bool anyBuilding = false;
                for (int i = 0; i < n; i++)
                {
                    inIds[i] = grids[i].itemId;
                    inCounts[i] = grids[i].count;
                    inIncs[i] = grids[i].inc;
                    inStack[i] = grids[i].stackSize;
                    // -1 marks a grid that is empty or whose item has no proto. It also stays -1
                    // when the lookup throws, because the empty catch only skips that one grid.
                    inSort[i] = -1;
                    bool building = false;
                    // Empty grids (item 0 or count 0) are never flagged as building and keep sort
                    // index -1.
                    if (grids[i].itemId > 0 && grids[i].count > 0)
                    {
                        building = QualityData.IsBuildingItem(grids[i].itemId);
                        if (building)
                        {
                            inBuilding[i] = true;
                            anyBuilding = true;
                        }
                        try
                        {
                            ItemProto proto = ldb.Select(grids[i].itemId);
                            if (proto != null)
                            {
                                inSort[i] = proto.index;
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                if (!anyBuilding)
                {
                    return true; // no building stacks: nothing to isolate
                }

                int[] outIds;
                int[] outCounts;
                int[] outIncs;
                // Returns how many grids were planned and fills the three out arrays; the write
                // loop below puts planned entry i into grid i.
                int planCount = QualityMath.PlanSortedLayout(
                    inIds, inCounts, inIncs, inStack, inBuilding, inSort,
                    out outIds, out outCounts, out outIncs);
                if (planCount <= 0)
                {
                    return true; // nothing planned
                }
                // Only a plan with several grids of one item differs from
                // the vanilla sort.
                if (!HasDuplicateItemIds(outIds, outCounts, planCount))
                {
                    return true;
                }

                // The snapshot is taken before Clear so that a failed write can be rolled back
                // into the grids.
                StorageComponent.GRID[] snapshot = (StorageComponent.GRID[])grids.Clone();
                bool cleared = false;
                try
                {
                    // cleared is set only after Clear returns, so if Clear itself throws the
                    // restore is skipped.
                    __instance.Clear();
                    cleared = true;
                    // Entries with item 0 or count 0 are skipped and keep whatever Clear left in
                    // that grid. If planCount exceeded the grid array length, grids[i] would throw
                    // and the catch below would restore the snapshot.
                    for (int i = 0; i < planCount; i++)
                    {
                        int itemId = outIds[i];
                        int count = outCounts[i];
                        if (itemId > 0 && count > 0)
                        {
                            grids[i].itemId = itemId;
                            grids[i].count = count;
                            grids[i].inc = outIncs[i];
                            // The stack size comes from the game's per-item table rather than from
                            // the copied inStack values.
                            grids[i].stackSize = StackSizeOf(itemId);
                        }
                    }
                    // Notification follows the caller's raiseNotify, as the skipped vanilla sort
                    // would have done.
                    if (raiseNotify)
                    {
                        __instance.ResetOptimizationFlags();
                        __instance.NotifyStorageChange();
                    }
                    _regrouped++;
                    LogRegrouped(outIds, outCounts, planCount);
                    return false; // regrouped layout replaces the vanilla sort
                }
                catch (Exception e)
                {
                    // After the restore, returning true lets the vanilla sort run over the
                    // restored grids.
                    if (cleared)
                    {
                        RestoreSnapshot(__instance, snapshot);
                    }
                    QualityEnv.WarnOnce("isolation.sort", e);
                    return true; // vanilla sort continues
                }
            }
            catch (Exception e)
            {
                // Catches anything thrown before the write phase, such as from QualityRules or the
                // planner, and falls back to the vanilla sort.
                QualityEnv.WarnOnce("isolation.sort.guard", e);
                return true;
            }
        }

        // True when several filled grids of the planned layout hold the
        // same item.
        private static bool HasDuplicateItemIds(int[] outIds, int[] outCounts, int count)
        {
            // Compares each pair, skipping zero-count entries on both sides. Example: ids [5,5,7]
            // with counts [100,20,0] give true at i=0, j=1. Ids [5,7,5] with counts [100,20,0]
            // give false, because the second 5 has count 0.
            for (int i = 0; i < count; i++)
            {
                if (outCounts[i] <= 0)
                {
                    continue;
                }
                for (int j = i + 1; j < count; j++)
                {
                    if (outCounts[j] > 0 && outIds[i] == outIds[j])
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Reads the game's static per-item stack table. An id outside the table, a non-positive
        /// entry or any exception gives 1000; for example, itemId 0 fails the itemId &gt; 0 test
        /// and yields 1000.
        /// </summary>
        private static int StackSizeOf(int itemId)
        {
            try
            {
                int[] sizes = StorageComponent.itemStackCount;
                if (sizes != null && itemId > 0 && itemId < sizes.Length && sizes[itemId] > 0)
                {
                    return sizes[itemId];
                }
            }
            catch (Exception)
            {
            }
            return 1000;
        }

        /// <summary>
        /// Copies back only as many grids as both arrays hold, so if the grids array changed length
        /// it is restored up to the shorter length. Optimization flags are reset but no change
        /// notification is raised here; the vanilla sort that runs next still receives the original
        /// raiseNotify.
        /// </summary>
        private static void RestoreSnapshot(StorageComponent instance, StorageComponent.GRID[] snapshot)
        {
            try
            {
                StorageComponent.GRID[] grids = instance.grids;
                if (grids != null && snapshot != null)
                {
                    int n = grids.Length < snapshot.Length ? grids.Length : snapshot.Length;
                    Array.Copy(snapshot, 0, grids, 0, n);
                    instance.ResetOptimizationFlags();
                }
            }
            catch (Exception e)
            {
                // A failed restore is only logged; SortPrefix still returns true.
                QualityEnv.WarnOnce("isolation.sort.restore", e);
            }
        }

        // DebugProbes only, capped at 20 lines; counts filled grids and
        // the building grids among them.
        private static void LogRegrouped(int[] outIds, int[] outCounts, int planCount)
        {
            try
            {
                if (QualityConfig.DebugProbes == null
                    || !QualityConfig.DebugProbes.Value
                    || Plugin.Log == null)
                {
                    return;
                }
                if (_debugLogged >= PatchCommon.DebugLogLimit)
                {
                    return;
                }
                // The counter goes up before the message is built, so a line that throws still
                // uses one of the allowed slots.
                _debugLogged++;
                // live counts planned grids that have both an item and a count; buildings counts
                // the live grids that hold building items.
                int buildings = 0;
                int live = 0;
                for (int i = 0; i < planCount; i++)
                {
                    if (outIds[i] > 0 && outCounts[i] > 0)
                    {
                        live++;
                        if (QualityData.IsBuildingItem(outIds[i]))
                        {
                            buildings++;
                        }
                    }
                }
                Plugin.Log.LogInfo(
                    "[QSystem][isolation] sort regrouped items=" + live
                    + " grids=" + planCount + " building-groups=" + buildings);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The config-disabled message takes precedence even when the prefix is armed, because
        /// SortPrefix then passes every call through. A null config entry falls through to the
        /// _armed check. The armed line also reports the separate storage-container switch.
        /// </summary>
        public static string Describe()
        {
            if (QualityConfig.IsolateBuildingStacks != null
                && !QualityConfig.IsolateBuildingStacks.Value)
            {
                return "sort NOT ARMED (vanilla sort: isolateBuildingStacks disabled by config)";
            }
            if (!_armed)
            {
                return "sort NOT ARMED (vanilla sort, reason: " + (_reason ?? "not applied yet") + ")";
            }
            return "sort armed (StorageComponent.Sort(bool) prefix=SortPrefix, regrouped=" + _regrouped
                + ", storage containers="
                + (QualityConfig.IsolateStorageContainers != null
                    && QualityConfig.IsolateStorageContainers.Value ? "on" : "off") + ")";
        }

        /// <summary>
        /// Builds a comma-separated list of type name and parameter name pairs, for example
        /// "Boolean raiseNotify,Int32 count" for a two-parameter method. An empty array gives an
        /// empty string.
        /// </summary>
        private static string DescribeParameters(ParameterInfo[] parameters)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < parameters.Length; i++)
            {
                if (sb.Length > 0)
                {
                    sb.Append(',');
                }
                sb.Append(parameters[i].ParameterType.Name);
                sb.Append(' ').Append(parameters[i].Name);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Logs at most one warning for the whole class whatever the key, since _warned is shared;
        /// the key only appears in the message text. Logging failures are swallowed.
        /// </summary>
        private static void WarnOnce(string key, object detail)
        {
            if (_warned)
            {
                return;
            }
            _warned = true;
            try
            {
                if (Plugin.Log != null)
                {
                    Plugin.Log.LogWarning(
                        "[QSystem][isolation] NOT ARMED (vanilla sort): "
                        + key + ": " + (detail == null ? null : detail.ToString()));
                }
            }
            catch (Exception)
            {
            }
        }
    }
}

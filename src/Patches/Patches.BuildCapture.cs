/*
 * Carries quality points from consumed hand items through to finished buildings. While
 * BuildQualityStash is capturing, the UseHandItems postfix turns the consumed inc into a per-item
 * level and pushes it under the item id. The CreatePrebuilds postfix, bracketed by BeginBatch and
 * EndBatch, pops one level for each new pre-build preview with a matching item and stores it under
 * the pre-build id. Adding a pre-build clears any record already held for its id. When a pre-build
 * becomes an entity, its points move onto the building, keyed by planet and entity id, and
 * dismantling clears whichever record the object id's sign selects.
 */
using System;
using System.Collections.Generic;
using DSPQualitySystem.Diag;
using HarmonyLib;

namespace DSPQualitySystem.Patches
{
    // Exposes the points of the in-hand items consumed while placing a building,
    // so the next CreatePrebuilds can hand them to the new pre-builds.
    [HarmonyPatch(typeof(Player), "UseHandItems")]
    internal static class UseHandItems_ExposeInc
    {
        /// <summary>
        /// Static, so the last-item log line is written at most once for as long as this class
        /// stays loaded.
        /// </summary>
        private static bool _warnedLastItem;

        private static void Prefix(Player __instance, out State __state)
        {
            // Snapshot taken before vanilla runs, so the postfix still knows which item and how
            // many were held even if the call changes or empties the hand.
            __state = new State { itemId = __instance.inhandItemId, count = __instance.inhandItemCount };
        }

        private static void Postfix(Player __instance, int useCnt, int useInc, int __result, State __state)
        {
            if (!BuildQualityStash.Capturing)
            {
                return;
            }
            try
            {
                if (__state.itemId <= 0)
                {
                    return;
                }
                int used = __result;
                // Example: snapshot count 1, useCnt 3, result 0, hand now empty gives used =
                // min(3, 1) = 1.
                if (used <= 0 && __state.count > 0 && __instance.inhandItemCount == 0)
                {
                    // The last item left the hand: vanilla reports 0, so take the
                    // used count from the snapshot.
                    used = __state.count > useCnt ? useCnt : __state.count;
                    if (!_warnedLastItem)
                    {
                        _warnedLastItem = true;
                        if (Plugin.Log != null)
                        {
                            Plugin.Log.LogInfo("[QSystem][build] last-item path: used=" + used +
                                               " taken from snapshot because vanilla UseHandItems returned 0");
                        }
                    }
                }
                if (used <= 0)
                {
                    return;
                }
                // Integer division averages the inc over the items used; for example, useInc 10
                // over 3 items gives level 3, which is then clamped to 0..IncPerItemMax.
                int level = useInc / used;
                if (level < 0)
                {
                    level = 0;
                }
                else if (level > QualityMath.IncPerItemMax)
                {
                    level = QualityMath.IncPerItemMax;
                }
                // One entry is pushed per call, not per item, so a call that consumes several
                // items yields a single level.
                BuildQualityStash.Push(__state.itemId, level);
            }
            catch (Exception ex)
            {
                // Exceptions are logged once per key and swallowed, so the vanilla placement
                // carries on.
                QualityEnv.WarnOnce("build.usehanditems", ex);
            }
        }

        private struct State
        {
            public int itemId;
            public int count;
        }
    }

    [HarmonyPatch(typeof(BuildTool_Click), "CreatePrebuilds")]
    internal static class CreatePrebuilds_Capture
    {
        private static void Prefix()
        {
            // Opens the batch before vanilla CreatePrebuilds runs; the postfix's finally closes
            // it, including when previews is null or binding throws.
            BuildQualityStash.BeginBatch();
        }

        private static void Postfix(BuildTool_Click __instance)
        {
            try
            {
                List<BuildPreview> previews = __instance.buildPreviews;
                if (previews == null)
                {
                    return;
                }
                int bound = 0;
                for (int i = 0; i < previews.Count; i++)
                {
                    BuildPreview preview = previews[i];
                    int inc;
                    // Only previews with a negative objId are treated as pre-builds, and their
                    // pre-build id is the negation, e.g. objId -42 gives id 42. Stash entries are
                    // matched by item ID, and a popped inc of zero or less binds nothing.
                    if (preview.objId < 0 && preview.item != null &&
                        BuildQualityStash.TryPopFor(preview.item.ID, out inc) && inc > 0)
                    {
                        QualityData.SetPrebuildInc(-preview.objId, inc);
                        bound++;
                    }
                }
                if (bound > 0)
                {
                    // Only batches that bound at least one pre-build are recorded.
                    Probes.RecordBuildBatch(bound);
                }
            }
            catch (Exception ex)
            {
                QualityEnv.WarnOnce("build.prebuilds", ex);
            }
            finally
            {
                BuildQualityStash.EndBatch();
            }
        }
    }

    // A recycled pre-build id must not inherit the points of an older pre-build.
    [HarmonyPatch(typeof(PlanetFactory), "AddPrebuildDataWithComponents")]
    internal static class AddPrebuildData_ClearStale
    {
        private static void Postfix(PlanetFactory __instance, PrebuildData prebuild, int __result)
        {
            try
            {
                // A positive result is the id just assigned, so clearing it drops any points left
                // from an earlier pre-build with the same id before paste consumption is captured.
                if (__result > 0)
                {
                    QualityData.ClearPrebuild(__result);
                    ConsumePriority.CapturePasteConsumed(prebuild, __result);
                }
            }
            catch (Exception ex)
            {
                QualityEnv.WarnOnce("build.clearstale", ex);
            }
        }
    }

    // Moves the pre-build's points onto the finished building.
    [HarmonyPatch(typeof(PlanetFactory), "AddEntityDataWithComponents")]
    internal static class AddEntityData_Bind
    {
        private static void Postfix(PlanetFactory __instance, int prebuildId, int __result)
        {
            try
            {
                // Both ids must be positive; a missing pre-build id means there are no points to
                // move.
                if (__result <= 0 || prebuildId <= 0)
                {
                    return;
                }
                int inc = QualityData.TakePrebuildInc(prebuildId);
                if (inc <= 0)
                {
                    return;
                }
                // Clamped to IncPerItemMax before the byte cast; values of zero or less have
                // already returned above.
                int level = inc > QualityMath.IncPerItemMax ? QualityMath.IncPerItemMax : inc;
                QualityData.SetBuildingInc(__instance.planetId, __result, (byte)level);
                Probes.RecordBuildBinding(__result, level);
                // Called only after the building's level has been stored.
                PowerRange.ApplyForEntity(__instance, __instance.planetId, __result);
            }
            catch (Exception ex)
            {
                QualityEnv.WarnOnce("build.bind", ex);
            }
        }
    }

    [HarmonyPatch(typeof(PlanetFactory), "DismantleFinally")]
    internal static class DismantleFinally_Cleanup
    {
        private static void Postfix(PlanetFactory __instance, int objId)
        {
            try
            {
                // A positive id is an entity on this planet, a negative one is a pre-build stored
                // under its negation, and zero clears nothing.
                if (objId > 0)
                {
                    QualityData.ClearEntity(__instance.planetId, objId);
                }
                else if (objId < 0)
                {
                    QualityData.ClearPrebuild(-objId);
                }
            }
            catch (Exception ex)
            {
                QualityEnv.WarnOnce("cleanup.dismantle", ex);
            }
        }
    }
}

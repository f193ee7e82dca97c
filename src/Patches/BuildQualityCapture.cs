/*
 * Carries the quality of the items used to place buildings onto the buildings themselves. While a
 * build click creates prebuilds, a capture batch is open: each hand-item use pushes its per-item
 * inc into the stash. Each new prebuild then pops the inc for its item and stores it under its
 * prebuild id. An occupied prebuild id is cleared first, the stored value moves to the entity when
 * the prebuild completes, and dismantling drops the entity or prebuild entry.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace DSPQualitySystem.Patches
{
    /// <summary>
    /// Let UseHandItems report how many items it consumed — without changing the result.
    /// <para>
    /// Postfixes <c>Player.UseHandItems(int useCnt, int useInc)</c>, whose <c>__result</c> is the
    /// number consumed, and pushes the per-item inc into the capture stash.
    /// </para>
    /// <para>
    /// <b>Fail-open.</b> The patch only adds to the capture stash. It never modifies the return
    /// value, and every exception is swallowed by the shared <see cref="QualityEnv.WarnOnce"/>
    /// "build.usehanditems" key.
    /// </para>
    /// </summary>
    [HarmonyPatch(typeof(Player), "UseHandItems")]
    internal static class UseHandItems_ExposeInc
    {
        /// <summary>
        /// Makes the last-item message appear only once while the mod is loaded.
        /// </summary>
        private static bool _warnedLastItem;

        private struct State
        {
            public int itemId;
            public int count;
        }

        /// <summary>
        /// Snapshots the hand before the game's body changes it, since the item id and count are
        /// needed afterwards.
        /// </summary>
        private static void Prefix(Player __instance, out State __state)
        {
            __state = new State { itemId = __instance.inhandItemId, count = __instance.inhandItemCount };
        }

        private static void Postfix(Player __instance, int useCnt, int useInc, int __result, State __state)
        {
            // Only act while a build batch is capturing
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

                // __result counts consumed items. Example for the fallback below: one item in
                // hand, useCnt 5, result 0 and an empty hand afterwards give used = 1.
                int used = __result;
                if (used <= 0 && __state.count > 0 && __instance.inhandItemCount == 0)
                {
                    // Zero result but the hand was emptied: fall back to the pre-call count,
                    // capped at useCnt.
                    used = __state.count > useCnt ? useCnt : __state.count;
                    if (!_warnedLastItem)
                    {
                        _warnedLastItem = true;
                        Plugin.Log?.LogInfo("[QSystem][build] last-item path: used=" + used +
                            " taken from snapshot because vanilla UseHandItems returned 0");
                    }
                }
                if (used <= 0)
                {
                    return;
                }

                // useInc is treated as the total over all consumed items, so integer division
                // gives the per-item level, clamped to 0..10: useInc 12 over 4 items gives 3, and
                // 7 over 2 also gives 3.
                int inc = useInc / used;
                if (inc < 0)
                {
                    inc = 0;
                }
                else if (inc > QualityMath.IncPerItemMax)
                {
                    inc = QualityMath.IncPerItemMax;
                }
                // Keyed by the item id from before the call, since the hand may hold nothing
                // afterwards.
                BuildQualityStash.Push(__state.itemId, inc);
            }
            catch (Exception e)
            {
                QualityEnv.WarnOnce("build.usehanditems", e);
            }
        }
    }

    /// <summary>
    /// Capture the quality of every prebuild created by one build-tool Click.
    /// <para>
    /// A capture batch is open around <c>CreatePrebuilds()</c>; afterwards every new preview
    /// (<c>objId &lt; 0</c> with an item) pops its inc from the stash and stores it on the prebuild.
    /// The batch always ends, also on failure; exceptions go to the shared "build.prebuilds"
    /// <see cref="QualityEnv.WarnOnce"/> key.
    /// </para>
    /// </summary>
    [HarmonyPatch(typeof(BuildTool_Click), "CreatePrebuilds")]
    internal static class CreatePrebuilds_Capture
    {
        /// <summary>
        /// Opened before the game creates the prebuilds, so every UseHandItems call made while
        /// creating them is captured.
        /// </summary>
        private static void Prefix()
        {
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
                    BuildPreview bp = previews[i];
                    // Only previews that became new prebuilds have a negative objId, and its
                    // negation is the prebuild id; existing objects and previews without an item
                    // are skipped.
                    if (bp.objId >= 0 || bp.item == null)
                    {
                        continue;
                    }
                    // A zero inc is popped from the stash but not stored, so that prebuild simply
                    // has no entry.
                    if (!BuildQualityStash.TryPopFor(bp.item.ID, out int inc) || inc <= 0)
                    {
                        continue;
                    }
                    QualityData.SetPrebuildInc(-bp.objId, inc);
                    bound++;
                }
                if (bound > 0)
                {
                    Diag.Probes.RecordBuildBatch(bound);
                }
            }
            catch (Exception e)
            {
                QualityEnv.WarnOnce("build.prebuilds", e);
            }
            finally
            {
                BuildQualityStash.EndBatch();
            }
        }
    }

    /// <summary>
    /// Prebuild-id reuse guard.
    /// <para>
    /// When PlanetFactory.AddPrebuildDataWithComponents occupies a prebuild id, any stale
    /// per-prebuild quality state for that id is cleared, and consumed items of a blueprint
    /// paste are captured.
    /// </para>
    /// <para>
    /// Binding then runs after AddEntityDataWithComponents, consuming the prebuild's pending
    /// inc so the building carries its quality.
    /// </para>
    /// </summary>
    [HarmonyPatch(typeof(PlanetFactory), "AddPrebuildDataWithComponents")]
    internal static class AddPrebuildData_ClearStale
    {
        private static void Postfix(PlanetFactory __instance, PrebuildData prebuild, int __result)
        {
            try
            {
                // Only a positive result is treated as an occupied prebuild id.
                if (__result > 0)
                {
                    QualityData.ClearPrebuild(__result); // fresh prebuild must not inherit a stale id's quality
                    ConsumePriority.CapturePasteConsumed(prebuild, __result); // blueprint paste
                }
            }
            catch (Exception e)
            {
                QualityEnv.WarnOnce("build.clearstale", e);
            }
        }
    }

    /// <summary>
    /// Moves a completed prebuild's quality to its new entity. The prebuild's entry is taken,
    /// capped at 10 and stored for the entity on the factory's planet before PowerRange runs for
    /// it. Prebuilds without a positive entry leave the entity without quality.
    /// </summary>
    [HarmonyPatch(typeof(PlanetFactory), "AddEntityDataWithComponents")]
    internal static class AddEntityData_Bind
    {
        private static void Postfix(PlanetFactory __instance, int prebuildId, int __result)
        {
            try
            {
                if (__result <= 0 || prebuildId <= 0)
                {
                    return;
                }
                int inc = QualityData.TakePrebuildInc(prebuildId);
                if (inc <= 0)
                {
                    return; // missing key: write nothing
                }
                int level = inc > QualityMath.IncPerItemMax ? QualityMath.IncPerItemMax : inc;
                QualityData.SetBuildingInc(__instance.planetId, __result, (byte)level);
                Diag.Probes.RecordBuildBinding(__result, level);
                PowerRange.ApplyForEntity(__instance, __instance.planetId, __result);
            }
            catch (Exception e)
            {
                QualityEnv.WarnOnce("build.bind", e);
            }
        }
    }

    /// <summary>
    /// Drop the building's (or prebuild's) quality entry when vanilla removes it
    /// (PlanetFactory.DismantleFinally).
    /// </summary>
    [HarmonyPatch(typeof(PlanetFactory), "DismantleFinally")]
    internal static class DismantleFinally_Cleanup
    {
        private static void Postfix(PlanetFactory __instance, int objId)
        {
            try
            {
                // Positive ids are entities; negative ids are prebuilds stored by their negated
                // id, as CreatePrebuilds_Capture stores them; zero clears nothing.
                if (objId > 0)
                {
                    QualityData.ClearEntity(__instance.planetId, objId);
                }
                else if (objId < 0)
                {
                    QualityData.ClearPrebuild(-objId);
                }
            }
            catch (Exception e)
            {
                QualityEnv.WarnOnce("cleanup.dismantle", e);
            }
        }
    }
}

/*
 * Tracks a quality level for each assembler across ticks by hooking both sides of its update.
 * Before the update, the prefix reduces the served input slots to one batch level, the lowest
 * per-slot level, and parks it as pending along with whether the machine was replicating. After
 * the update, the postfix works out how many products appeared since the last tick and credits
 * them to the entity's quality pool at a level rolled from the committed input level. It then
 * commits the pending level when a cycle starts or output appeared. PickFrom_AssemblerInc later
 * draws from that pool one item at a time as products are taken out.
 */
using System;
using HarmonyLib;

namespace DSPQualitySystem.Patches
{
    [HarmonyPatch(typeof(AssemblerComponent), nameof(AssemblerComponent.InternalUpdate))]
    internal static class Assembler_InternalUpdate_Quality
    {
        /// <summary>
        /// Caps on dev-mode log lines; the counters are static and shared by every assembler, so
        /// logging stops for good once a cap is reached.
        /// </summary>
        private const int DebugLogLimit = 20;
        private const int BatchProbeLimit = 60;
        private const int MaxEntityId = QualityData.MaxEntityId;
        private static int _reconcileLogs;
        private static int _batchProbes;

        /// <summary>
        /// Runs before the game's update, so it sees the inputs that the update may consume when it
        /// starts a cycle. Early returns before the reset below leave the stored pending level
        /// untouched, and those after it leave -1.
        /// </summary>
        private static void Prefix(ref AssemblerComponent __instance)
        {
            try
            {
                int entityId = __instance.entityId;
                if (entityId <= 0)
                {
                    return;
                }
                if (entityId > MaxEntityId)
                {
                    // Warned once per key, so a bad id does not flood the log on every tick.
                    QualityEnv.WarnOnce("assembler.entityId",
                        "assembler ignored an out-of-range entityId=" + entityId +
                        " (planet=" + QualityEnv.CurrentPlanetId + ", max=" + MaxEntityId + ")");
                    return;
                }
                if (!QualityConfig.Enabled.Value)
                {
                    return;
                }

                int planetId = QualityEnv.CurrentPlanetId;
                if (planetId <= 0)
                {
                    return;
                }

                // Capture the batch input level of this entity for the current tick.
                QualityData.SetPendingLevel(planetId, entityId, -1);
                // Pending is reset to -1 first so any early return below leaves nothing to commit,
                // because the postfix only commits values of 0 or more. The replicating flag is
                // stored as it was before the update, which lets the postfix detect the 0 to 1
                // start edge.
                QualityData.SetWasReplicating(planetId, entityId, __instance.replicating ? (byte)1 : (byte)0);

                RecipeExecuteData recipeExecuteData = __instance.recipeExecuteData;
                if (recipeExecuteData == null)
                {
                    return;
                }

                int[] requireCounts = recipeExecuteData.requireCounts;
                if (requireCounts == null || requireCounts.Length == 0)
                {
                    return;
                }

                int[] served = __instance.served;
                int[] incServed = __instance.incServed;
                if (served == null || incServed == null)
                {
                    return;
                }

                // Only slots present in all three arrays are read, so a shorter served or
                // incServed array cannot be indexed out of range.
                int slots = requireCounts.Length;
                if (served.Length < slots) slots = served.Length;
                if (incServed.Length < slots) slots = incServed.Length;
                // Starts at the highest level so the loop keeps the minimum; if no slot requires
                // anything, the batch level stays at IncPerItemMax.
                int batchMin = QualityMath.IncPerItemMax;
                for (int i = 0; i < slots; i++)
                {
                    int required = requireCounts[i];
                    if (required <= 0)
                    {
                        continue;
                    }
                    int count = served[i];
                    // An under-filled slot means no full batch is present, so the method returns
                    // with pending at -1 rather than recording a partial level.
                    if (count <= 0 || count < required)
                    {
                        return;
                    }
                    int inc = incServed[i];
                    if (inc < 0) inc = 0;
                    // The slot's level comes from its accumulated inc, its item count and the
                    // IncPerItemMax bound, and the batch keeps the weakest slot; for example, slot
                    // levels of 4 and 2 give a batch level of 2.
                    int avg = QualityMath.BatchInputLevel(inc, count, QualityMath.IncPerItemMax);
                    if (avg < batchMin) batchMin = avg;
                }

                if (QualityConfig.DevMode && _batchProbes < BatchProbeLimit)
                {
                    _batchProbes++;
                    string detail = "";
                    for (int probe = 0; probe < slots; probe++)
                    {
                        detail += " s" + probe + "=" + served[probe] + "/" + incServed[probe] + "/" + requireCounts[probe];
                    }
                    Plugin.Log.LogInfo("[QSystem][assembler][batch] eid=" + entityId + " planet=" + planetId +
                        " lvl=" + batchMin + detail);
                }

                // Reaching this point means every required slot held at least one full batch.
                QualityData.SetPendingLevel(planetId, entityId, (short)batchMin);
            }
            catch (Exception ex)
            {
                // Exceptions are swallowed so the game's own update still runs.
                QualityEnv.WarnOnce("assembler.prefix", ex);
            }
        }

        /// <summary>
        /// Runs after the update, so produced already includes this tick's output and replicating
        /// shows the post-update state.
        /// </summary>
        private static void Postfix(ref AssemblerComponent __instance)
        {
            try
            {
                if (!QualityConfig.Enabled.Value)
                {
                    return;
                }

                int entityId = __instance.entityId;
                if (entityId <= 0)
                {
                    return;
                }
                if (entityId > MaxEntityId)
                {
                    return;
                }
                int planetId = QualityEnv.CurrentPlanetId;
                if (planetId <= 0)
                {
                    return;
                }

                RecipeExecuteData recipeExecuteData = __instance.recipeExecuteData;
                if (recipeExecuteData == null || recipeExecuteData.products == null || recipeExecuteData.products.Length == 0)
                {
                    return;
                }

                int[] produced = __instance.produced;
                if (produced == null)
                {
                    return;
                }

                int products = produced.Length;
                // Tracked product slots are limited to the number QualityData stores per entity.
                if (products > QualityData.ProducedSlots) products = QualityData.ProducedSlots;
                // Read before this tick's commit below, so products finishing now are credited
                // with the level of the batch that started their cycle. A negative value means
                // nothing has been committed yet and counts as 0.
                int inputLevel = QualityData.GetInputLevel(planetId, entityId);
                if (inputLevel < 0) inputLevel = 0;

                int producedDelta = 0;
                int producedNet = 0;
                for (int i = 0; i < products; i++)
                {
                    int nowProduced = produced[i];
                    int prevProduced = QualityData.GetPrevProduced(planetId, entityId, i);
                    // A negative previous count means the slot has no baseline yet. The slot is
                    // seeded with the current counter and adds nothing, so the counter's existing
                    // contents are not credited on first sight.
                    if (prevProduced < 0)
                    {
                        QualityData.SetPrevProduced(planetId, entityId, i, nowProduced);
                        continue;
                    }

                    producedNet += nowProduced - prevProduced;
                    QualityData.SetPrevProduced(planetId, entityId, i, nowProduced);
                }

                // Credit the pool from this tick's production: the net change of
                // the produced counters plus the products picked out since.
                int picked = QualityData.ConsumeProductPicked(planetId, entityId);
                // The picked count is fed by PickFrom, which decrements produced for every item it
                // takes. Without it, those items would cancel out of the net change.
                producedDelta = QualityMath.ProducedDelta(producedNet, picked);
                if (producedDelta > 0)
                {
                    // One roll covers every product credited this tick. The pool's inc sum grows
                    // by level times count and its item count by count, so the pool keeps a
                    // per-item average; for example, 2 products at level 3 add 6 and 2.
                    int poolLevel = QualityRules.RollCycleQuality(planetId, entityId, inputLevel);
                    int sumBefore = QualityData.GetPoolInc(planetId, entityId);
                    int countBefore = QualityData.GetPoolCount(planetId, entityId);
                    QualityData.AddPool(planetId, entityId, poolLevel * producedDelta, producedDelta);
                    if (QualityConfig.DevMode && _reconcileLogs < DebugLogLimit)
                    {
                        _reconcileLogs++;
                        Plugin.Log.LogInfo("[QSystem][assembler] pool credited produced=" + producedDelta +
                            " net=" + producedNet + " picked=" + picked + " pooled=" + poolLevel +
                            " in=" + inputLevel + " pool=" + sumBefore + "/" + countBefore + "->" +
                            QualityData.GetPoolInc(planetId, entityId) + "/" +
                            QualityData.GetPoolCount(planetId, entityId));
                    }
                }

                // Commit the captured input level when a craft cycle starts
                // (replicating 0->1 edge) or when output was produced this tick.
                int pending = QualityData.GetPendingLevel(planetId, entityId);
                // A commit also needs the machine to be replicating after the update and a full
                // batch to have been captured this tick; otherwise the previous input level stays
                // in force.
                if (pending >= 0 &&
                    (__instance.replicating && (QualityData.GetWasReplicating(planetId, entityId) == 0 || producedDelta > 0)))
                {
                    int beforeInLevel = QualityData.GetInputLevel(planetId, entityId);
                    QualityData.SetInputLevel(planetId, entityId, (short)pending);
                    if (QualityConfig.DevMode && _batchProbes < BatchProbeLimit)
                    {
                        _batchProbes++;
                        Plugin.Log.LogInfo("[QSystem][assembler][batch] eid=" + entityId + " commit in=" + beforeInLevel +
                            "->" + pending + " produced=" + producedDelta);
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are reported once per key and swallowed, so the update result stands.
                QualityEnv.WarnOnce("assembler.postfix", ex);
            }
        }
    }
}

/*
 * Cleans the drone construction target caches before the game launches drones, so entries pointing
 * at missing, destroyed or mismatched prebuilds or entities are dropped instead of indexed. Apply
 * installs the prefix by reflection at raised priority and arms it only after Harmony accepts the
 * patch. Any failure records a reason and leaves the game's method unpatched. Each call prunes the
 * grouped build targets and the flat repair list in place, compacts the kept entries to the front
 * and updates the module's counts. It also adds to running totals that Describe reports and
 * ResetState zeroes.
 */
using System;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;

namespace DSPQualitySystem.Patches
{
    /// <summary>
    /// Guard in front of ConstructionModuleComponent.PreLaunchDrone.
    /// <para>
    /// A prefix prunes stale entries from the module's build and repair target caches before
    /// vanilla reads them, so a stale cached objectId cannot index past the prebuild pool.
    /// </para>
    /// <para>
    /// Apply fails open: a missing method or an install error leaves vanilla untouched.
    /// ResetState() clears the counters only.
    /// </para>
    /// </summary>
    internal static class ConstructionGuard
    {
        private const string Tag = "[QSystem][construction] ";
        /// <summary>
        /// Caps detail lines per list per call, since each sanitize call counts its drops in a
        /// local.
        /// </summary>
        private const int DebugLogLimit = 8;
        /// <summary>
        /// In dev mode a summary is logged when a running total is an exact multiple of this; a
        /// call that drops several targets can step past a multiple without logging.
        /// </summary>
        private const int EffectiveLogEvery = 200;

        private static bool _armed;
        private static string _reason;
        private static long _prunedBuild;
        private static long _prunedRepair;
        private static int _debugLogs;
        /// <summary>
        /// Shared by both lists: the first prune of either kind is always logged, later ones only
        /// on the dev-mode cadence.
        /// </summary>
        private static bool _firstPruneLogged;

        internal static void Apply(Harmony harmony)
        {
            try
            {
                if (harmony == null)
                {
                    Disable("no harmony instance");
                    return;
                }
                // With quality off the guard is never installed, so enabling it later takes
                // another Apply.
                if (!PatchCommon.Enabled)
                {
                    Disable("quality system disabled");
                    return;
                }
                // Matches the non-public overload taking (PlanetFactory, Player) exactly; if it is
                // absent the guard stays unarmed.
                MethodInfo target = typeof(ConstructionModuleComponent).GetMethod(
                    "PreLaunchDrone", BindingFlags.Instance | BindingFlags.NonPublic,
                    null, new Type[] { typeof(PlanetFactory), typeof(Player) }, null);
                MethodInfo prefix = typeof(ConstructionGuard).GetMethod(
                    nameof(PreLaunchDronePrefix), BindingFlags.Static | BindingFlags.NonPublic);
                if (target == null || prefix == null)
                {
                    Disable("ConstructionModuleComponent.PreLaunchDrone(PlanetFactory,Player) not found");
                    return;
                }

                // HigherThanNormal runs this prefix before normal-priority prefixes on the same
                // method, so those see the cleaned caches.
                harmony.Patch(target,
                    prefix: new HarmonyMethod(prefix) { priority = Priority.HigherThanNormal });
                // Armed only after Patch returns; an exception from Patch goes to the catch and
                // keeps _armed false.
                _armed = true;
                PatchCommon.Info("[QSystem][construction] armed: validates/prunes stale build+repair drone targets before PreLaunchDrone (vanilla has no bounds check on prebuildPool[buildTargets[0].objectId])");
            }
            catch (Exception e)
            {
                Disable("install failed: " + e.Message);
                QualityEnv.WarnOnce("construction.install", e);
            }
        }

        /// <summary>
        /// Skips vanilla when the factory or its pools are missing; otherwise prunes both
        /// caches and lets vanilla run.
        /// </summary>
        private static bool PreLaunchDronePrefix(ConstructionModuleComponent __instance, PlanetFactory factory)
        {
            if (!_armed || __instance == null)
            {
                return true;
            }
            try
            {
                // With a pool missing, the game's method is skipped for this call and the caches
                // are left unchanged.
                if (factory == null || factory.prebuildPool == null || factory.entityPool == null)
                {
                    return false;
                }
                int planetId = factory.planet == null ? -1 : factory.planet.id;
                SanitizeBuildTargets(__instance, factory, planetId);
                SanitizeRepairTargets(__instance, factory, planetId);
            }
            catch (Exception e)
            {
                QualityEnv.WarnOnce("construction.guard", e);
            }
            // Errors while pruning are reported once, and the game's method still runs on the
            // caches in whatever state they are in.
            return true;
        }

        /// <summary>
        /// buildTargets holds groups of four ConstructTarget. A group is kept only when slot 0
        /// is set and every non-empty slot is a usable prebuild; kept groups are compacted to
        /// the front and the scan stops at the first empty group.
        /// </summary>
        private static void SanitizeBuildTargets(ConstructionModuleComponent module, PlanetFactory factory, int planetId)
        {
            // Example with twelve slots: [5,0,0,0][9,0,0,0][7,0,0,0] where prebuild 9 is destroyed
            // keeps group 0, clears group 1, copies group 2 into slots 4..7, clears 8..11 and sets
            // the count to 2.
            ConstructTarget[] targets = module.buildTargets;
            if (targets == null || targets.Length < 4)
            {
                return;
            }
            PrebuildData[] pool = factory.prebuildPool;
            int groups = targets.Length / 4;
            int write = 0;
            int dropped = 0;
            for (int g = 0; g < groups; g++)
            {
                // g << 2 is g * 4, the first slot of group g.
                int at = g << 2;
                bool any = false;
                bool ok = true;
                for (int s = 0; s < 4; s++)
                {
                    int id = targets[at + s].objectId;
                    if (id == 0)
                    {
                        continue;
                    }
                    any = true;
                    // One unusable id drops the whole group, so the remaining slots are not
                    // checked.
                    if (!IsUsablePrebuild(pool, id))
                    {
                        ok = false;
                        break;
                    }
                }
                // A group without an anchor in slot 0 is dropped
                if (any && targets[at].objectId == 0)
                {
                    ok = false;
                }
                // Groups after the first all-empty group are neither checked nor moved.
                if (!any)
                {
                    break; // first empty group ends the scan
                }
                if (!ok)
                {
                    dropped++;
                    if (dropped <= DebugLogLimit)
                    {
                        _debugLogs++;
                        PatchCommon.Info(Tag + "dropped stale build target group=" + g +
                            " ids=" + targets[at].objectId + "/" + targets[at + 1].objectId + "/" +
                            targets[at + 2].objectId + "/" + targets[at + 3].objectId +
                            " pool=" + pool.Length + " planet=" + planetId);
                    }
                    // Cleared so the dropped slots read as empty even if no later group is copied
                    // over them.
                    ClearGroup(targets, at);
                    continue;
                }
                if (write != g)
                {
                    // Array.Copy within one array handles the move, and the source group is
                    // cleared so its targets do not appear twice.
                    Array.Copy(targets, at, targets, write << 2, 4);
                    ClearGroup(targets, at);
                }
                write++;
            }
            if (dropped > 0)
            {
                // The total is recounted over every slot, and only when something was dropped;
                // otherwise the module's own count stays as it was.
                module.buildTargetTotalCount = CountNonZero(targets);
                _prunedBuild += dropped;
                if (!_firstPruneLogged || (QualityConfig.DevMode && (_prunedBuild % EffectiveLogEvery) == 0))
                {
                    _firstPruneLogged = true;
                    PatchCommon.Info(Tag + "build targets pruned=" + dropped + " total=" + _prunedBuild +
                        " remaining=" + module.buildTargetTotalCount + " planet=" + planetId);
                }
            }
        }

        /// <summary>
        /// Compacts repairTargets to the entries that pass the stat/entity/combat checks and
        /// clears the rest; when a stats table is missing the whole cache is cleared.
        /// </summary>
        private static void SanitizeRepairTargets(ConstructionModuleComponent module, PlanetFactory factory, int planetId)
        {
            ConstructTargetExtra[] targets = module.repairTargets;
            if (targets == null || targets.Length == 0)
            {
                return;
            }
            // If either stats table or the entity pool is missing, no entry can be checked, so the
            // whole list is cleared and its count set to 0.
            ConstructStat[] stats = factory.constructionSystem == null || factory.constructionSystem.constructStats == null
                ? null : factory.constructionSystem.constructStats.buffer;
            CombatStat[] combat = factory.skillSystem == null || factory.skillSystem.combatStats == null
                ? null : factory.skillSystem.combatStats.buffer;
            EntityData[] entities = factory.entityPool;
            if (stats == null || combat == null || entities == null)
            {
                Array.Clear(targets, 0, targets.Length);
                module.repairTargetTotalCount = 0;
                return;
            }

            int write = 0;
            int dropped = 0;
            for (int i = 0; i < targets.Length; i++)
            {
                int id = targets[i].objectId;
                if (id == 0)
                {
                    break; // first empty entry ends the list
                }
                // Example: ids [4,8,0,...] with 8 stale leave [4,0,...] and a count of 1.
                if (!IsUsableRepairTarget(stats, combat, entities, id))
                {
                    dropped++;
                    if (dropped <= DebugLogLimit)
                    {
                        _debugLogs++;
                        PatchCommon.Info(Tag + "dropped stale repair target id=" + id +
                            " stats=" + stats.Length + " entities=" + entities.Length +
                            " planet=" + planetId);
                    }
                    continue;
                }
                if (write != i)
                {
                    targets[write] = targets[i];
                }
                write++;
            }
            // Every slot from write on is cleared, including anything after the first zero, so the
            // list always ends at write.
            for (int k = write; k < targets.Length; k++)
            {
                targets[k].objectId = 0;
                targets[k].value = 0f;
                targets[k].value2 = 0f;
            }
            if (dropped > 0)
            {
                module.repairTargetTotalCount = write;
                _prunedRepair += dropped;
                if (!_firstPruneLogged || (QualityConfig.DevMode && (_prunedRepair % EffectiveLogEvery) == 0))
                {
                    _firstPruneLogged = true;
                    PatchCommon.Info(Tag + "repair targets pruned=" + dropped + " total=" + _prunedRepair +
                        " remaining=" + write + " planet=" + planetId);
                }
            }
        }

        /// <summary>
        /// Usable only when the id is in range, the slot still records this id and it is not
        /// destroyed; a prebuild still waiting for items stays, as the drones bring them.
        /// </summary>
        private static bool IsUsablePrebuild(PrebuildData[] pool, int id)
        {
            if (pool == null || id <= 0 || id >= pool.Length)
            {
                return false;
            }
            PrebuildData pb = pool[id];
            return pb.id == id && !pb.isDestroyed;
        }

        /// <summary>
        /// True when the construct stat, its entity and the entity's combat stat index are all valid.
        /// </summary>
        private static bool IsUsableRepairTarget(ConstructStat[] stats, CombatStat[] combat,
            EntityData[] entities, int id)
        {
            // Each link is range-checked against its own array before use, in the order stat,
            // entity, combat index; a combat index of 0 passes.
            if (id <= 0 || id >= stats.Length)
            {
                return false;
            }
            ConstructStat cs = stats[id];
            if (cs.id != id)
            {
                return false;
            }
            int entityId = cs.entityId;
            if (entityId <= 0 || entityId >= entities.Length)
            {
                return false;
            }
            EntityData ed = entities[entityId];
            if (ed.id != entityId)
            {
                return false;
            }
            int combatId = ed.combatStatId;
            return combatId >= 0 && combatId < combat.Length;
        }

        private static void ClearGroup(ConstructTarget[] targets, int baseIndex)
        {
            for (int k = 0; k < 4; k++)
            {
                targets[baseIndex + k].objectId = 0;
                targets[baseIndex + k].value = 0f;
            }
        }

        private static int CountNonZero(ConstructTarget[] targets)
        {
            int n = 0;
            for (int i = 0; i < targets.Length; i++)
            {
                if (targets[i].objectId != 0)
                {
                    n++;
                }
            }
            return n;
        }

        internal static string Describe()
        {
            return "construction guard armed=" + _armed + " reason=" + (_reason ?? "-") +
                " prunedBuild=" + _prunedBuild + " prunedRepair=" + _prunedRepair;
        }

        /// <summary>
        /// Only the counters are zeroed; the armed state, reason and first-prune flag are kept, so
        /// a reset does not log the first prune again.
        /// </summary>
        internal static void ResetState()
        {
            _prunedBuild = 0L;
            _prunedRepair = 0L;
            _debugLogs = 0;
        }

        /// <summary>
        /// Records why the guard is off for Describe; it does not remove a patch that is already
        /// installed.
        /// </summary>
        private static void Disable(string reason)
        {
            _armed = false;
            _reason = reason;
            PatchCommon.Info(Tag + "NOT ARMED (vanilla PreLaunchDrone keeps its unchecked target cache): " + reason);
        }
    }
}

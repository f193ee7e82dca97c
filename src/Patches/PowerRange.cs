/*
 * Scales each power node's connection distance and cover radius by a per-building quality factor.
 * Apply confirms that the reflected members exist and installs OnPowerGameTick as a prefix on
 * PowerSystem.GameTick. On the first tick seen for a planet id, EnsurePlanet walks that planet's
 * node pool once, hands every live node to ApplyOne, and then refreshes the planet's power node
 * model. ApplyForEntity does the same for a single entity. ResetState forgets the visited planets,
 * so each one is swept again on its next tick.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace DSPQualitySystem.Patches
{
    // Power node connection/coverage: a power node's connectDistance and coverRadius are set to the prefab
    // values multiplied by PowerRangeFactor, once per planet from a PowerSystem.GameTick prefix and for
    // single entities through ApplyForEntity.
    internal static class PowerRange
    {
        private static bool _armed;
        private static string _reason;
        private static long _applied;
        private static long _planets;
        private static int _logged;
        /// <summary>
        /// Planet ids already swept. A planet is swept only once until ResetState clears this set.
        /// </summary>
        private static readonly HashSet<int> PlanetsDone = new HashSet<int>();
        internal static bool Armed { get { return _armed; } }
        internal static void Apply(Harmony harmony)
        {
            try
            {
                if (QualityConfig.PowerRangeBonus == null || !QualityConfig.PowerRangeBonus.Value)
                { Disable("powerRangeBonus disabled"); return; }
                // Checks public fields by name, so a renamed field disarms the feature with that
                // name given as the reason.
                string miss = MissingMember();
                if (miss != null) { Disable(miss); return; }
                // Selects the (long, bool, bool, int) overload exactly; any other signature
                // disarms the feature.
                MethodInfo m = typeof(PowerSystem).GetMethod("GameTick", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new Type[] { typeof(long), typeof(bool), typeof(bool), typeof(int) }, null);
                if (m == null) { Disable("PowerSystem.GameTick(long,bool,bool,int) not found"); return; }
                MethodInfo p = typeof(PowerRange).GetMethod("OnPowerGameTick", BindingFlags.Static | BindingFlags.NonPublic);
                harmony.Patch(m, new HarmonyMethod(p));
                _armed = true;
                PatchCommon.Info("[QSystem][powerrange] armed: power node connect distance / cover radius x quality curve (one-shot planet sweep + per-build apply)");
            }
            catch (Exception e) { Disable("install failed: " + e.Message); PatchCommon.WarnOnce("powerrange.install", e.ToString()); }
        }
        private static string MissingMember()
        {
            if (typeof(PowerSystem).GetField("nodePool") == null) return "PowerSystem.nodePool missing";
            if (typeof(PlanetFactory).GetField("entityPool") == null) return "PlanetFactory.entityPool missing";
            if (typeof(EntityData).GetField("powerNodeId") == null) return "EntityData.powerNodeId missing";
            if (typeof(PrefabDesc).GetField("isPowerNode") == null) return "PrefabDesc.isPowerNode missing";
            if (typeof(PrefabDesc).GetField("powerConnectDistance") == null) return "PrefabDesc.powerConnectDistance missing";
            if (typeof(PrefabDesc).GetField("powerCoverRadius") == null) return "PrefabDesc.powerCoverRadius missing";
            return null;
        }
        // PowerSystem.GameTick prefix; once per planet apply every connected power node
        private static void OnPowerGameTick(PowerSystem __instance)
        {
            // Runs before every GameTick, so the disarmed case returns at once. Exceptions are
            // caught so the game tick is never interrupted.
            if (!_armed) return;
            try { EnsurePlanet(__instance); }
            catch (Exception e) { PatchCommon.WarnOnce("powerrange.tick", e.ToString()); }
        }
        private static void EnsurePlanet(PowerSystem powerSystem)
        {
            if (powerSystem == null) return;
            PlanetFactory factory = powerSystem.factory;
            if (factory == null || powerSystem.nodePool == null) return;
            int planetId = factory.planetId;
            // HashSet.Add both tests and marks the planet. The id is marked before the sweep runs,
            // so a sweep that throws partway is not retried until ResetState.
            if (planetId < 0 || !PlanetsDone.Add(planetId)) return;
            _planets++;
            int cursor = powerSystem.nodeCursor;
            // Bounded by both nodeCursor and the array length.
            for (int i = 0; i < cursor && i < powerSystem.nodePool.Length; i++)
            {
                PowerNodeComponent pn = powerSystem.nodePool[i];
                // A slot whose id differs from its index, or that has no entity, is not a live
                // node.
                if (pn.id != i || pn.entityId <= 0) continue; // holes left by removed nodes
                ApplyOne(factory, planetId, pn.entityId, i);
            }
            // The model is refreshed once after the whole sweep rather than once per node.
            RefreshModel(factory);
        }
        // single-entity path: apply the range to the power node of one entity
        internal static void ApplyForEntity(PlanetFactory factory, int planetId, int entityId)
        {
            if (!_armed || factory == null || entityId <= 0) return;
            try
            {
                EntityData[] pool = factory.entityPool;
                if (pool == null || entityId >= pool.Length) return;
                int nodeId = pool[entityId].powerNodeId;
                // A node id of 0 or less means the entity has no power node.
                if (nodeId <= 0) return;
                ApplyOne(factory, planetId, entityId, nodeId);
                RefreshModel(factory);
            }
            catch (Exception e) { PatchCommon.WarnOnce("powerrange.entity", e.ToString()); }
        }
        private static void ApplyOne(PlanetFactory factory, int planetId, int entityId, int nodeId)
        {
            PowerSystem ps = factory.powerSystem;
            if (ps == null || ps.nodePool == null || nodeId < 0 || nodeId >= ps.nodePool.Length) return;
            // Skips the node if the slot now belongs to a different entity.
            if (ps.nodePool[nodeId].entityId != entityId) return;
            EntityData[] pool = factory.entityPool;
            if (pool == null || entityId <= 0 || entityId >= pool.Length) return;
            ItemProto proto = LDB.items.Select(pool[entityId].protoId);
            // Only prefabs flagged as power nodes are touched.
            if (proto == null || proto.prefabDesc == null || !proto.prefabDesc.isPowerNode) return;
            PrefabDesc pd = proto.prefabDesc;
            float f = QualityData.PowerRangeFactor(planetId, entityId);
            // A non-positive or NaN factor falls back to 1, which restores the prefab range.
            if (!(f > 0f) || float.IsNaN(f)) f = 1f;
            // Computed from the prefab values, not from the node's current ones, so repeated
            // applies do not compound. For example, a prefab distance of 10 with f 1.2 gives 12
            // every time, never 14.4.
            float conn = pd.powerConnectDistance * f;
            float cover = pd.powerCoverRadius * f;
            ps.nodePool[nodeId].connectDistance = conn;
            ps.nodePool[nodeId].coverRadius = cover;
            _applied++;
            // Only nodes that were actually enlarged are logged.
            if (f > 1f) PatchCommon.Debug(ref _logged, "[QSystem][powerrange] eid=" + entityId + " node=" + nodeId
                + " points=" + QualityData.GetBuildingInc(planetId, entityId) + " factor=" + f.ToString("0.###")
                + " conn=" + conn.ToString("0.##") + " cover=" + cover.ToString("0.##"));
        }
        private static void RefreshModel(PlanetFactory factory)
        {
            try
            {
                PlanetData planet = factory.planet;
                // Skipped when the factory is not loaded or has no model; the node values are
                // still set.
                if (planet != null && planet.factoryLoaded && planet.factoryModel != null) planet.factoryModel.RefreshPowerNodes();
            }
            catch (Exception) { /* best effort */ }
        }
        internal static void ResetState()
        {
            // Leaves _armed and _reason untouched, so an armed patch stays armed.
            try { PlanetsDone.Clear(); _applied = 0; _planets = 0; _logged = 0; }
            catch (Exception) { }
        }
        private static void Disable(string reason)
        {
            _armed = false; _reason = reason;
            PatchCommon.Info("[QSystem][powerrange] NOT ARMED (vanilla node range): " + reason);
        }

        internal static string Describe()
        { return "armed=" + _armed + " reason=" + (_reason ?? "-") + " planets=" + _planets + " applied=" + _applied; }
    }
}

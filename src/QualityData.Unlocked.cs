/*
 * Keeps per-planet, per-entity quality state in static tables and gives game patches accessors and
 * hook methods for it. PlanetQuality arrays are indexed by entity id and hold building quality
 * points, input and pending levels, product pools, produced-slot history, pick counters and
 * storage bases. Setters grow those arrays on demand through GetOrCreate and EnsureCapacity.
 * Getters never allocate and return neutral values (0 or -1) for an unknown planet or an id past
 * the array. Separate dictionaries hold prebuild quality keyed by prebuild id, splitter and sorter
 * filter rules (guarded by a rule total and an epoch counter) and recycler carried points with
 * JSON save and load helpers. Hooks such as MinerOutputInc, DismantleInc and the feature factors
 * catch their own exceptions and fall back to the value that means no quality effect.
 */
using System;
using HarmonyLib;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using BepInEx;
using DSPQualitySystem.Diag;
using DSPQualitySystem.Patches;

namespace DSPQualitySystem
{
    public static class QualityData
    {
        /// <summary>
        /// PlanetQuality per planet id. GetOrCreate adds entries and RemovePlanet or ClearAll drops
        /// them; both drop paths also invalidate the single-entry cache so a removed instance is
        /// not handed out again.
        /// </summary>
        public static readonly Dictionary<int, PlanetQuality> planets = new Dictionary<int, PlanetQuality>();
        /// <summary>
        /// Quality points per item for prebuilds, keyed by prebuild id. Ids &lt;= 0 are never
        /// stored, and a value of 0 is represented by the key being absent.
        /// </summary>
        public static readonly Dictionary<int, byte> prebuildInc = new Dictionary<int, byte>();

        /// <summary>
        /// Number of prevProduced entries reserved per entity. The array is flat, so slot s of
        /// entity e lives at e * ProducedSlots + s.
        /// </summary>
        public const int ProducedSlots = 4;

        /// <summary>
        /// Highest entity id the setters accept. Checks use &gt;, so ids 0 through MaxEntityId
        /// inclusive are valid.
        /// </summary>
        public const int MaxEntityId = 1048576;

        /// <summary>
        /// Single-entry lookup cache shared by Get and GetOrCreate. It can hold a null result for a
        /// planet that has no data.
        /// </summary>
        private static PlanetQuality _cached;
        private static int _cachedPlanetId = int.MinValue;
        /// <summary>
        /// Counters that cap debug log output at 20 lines each for dismantle and isolation
        /// messages. Nothing shown here resets them.
        /// </summary>
        private static int _dismantleDebugLogged;
        private static int _isolationDebugCount;

        /// <summary>
        /// Filter entity ids must be below this value, since the checks use &gt;=.
        /// PlanetFilterTable capacity never grows past it.
        /// </summary>
        internal const int FilterMaxEntityId = 1048576;
        private static readonly Dictionary<int, PlanetFilterTable> filterTables = new Dictionary<int, PlanetFilterTable>();
        /// <summary>
        /// Number of non-zero splitter and sorter rules across all planets. While it is zero,
        /// FiltersForRead returns null without touching any dictionary.
        /// </summary>
        private static int filterRuleTotal;
        /// <summary>
        /// Incremented on every filter change, so each thread's cached table is fetched again after
        /// any rule add, rule removal or table drop.
        /// </summary>
        private static int filterEpoch;

        /// <summary>
        /// Per-thread cache of the last table returned by FiltersForRead. It stays valid only while
        /// cachedFilterPlanetId and cachedFilterEpoch still match.
        /// </summary>
        [ThreadStatic]
        private static PlanetFilterTable cachedFilterTable;
        [ThreadStatic]
        private static int cachedFilterPlanetId;
        [ThreadStatic]
        private static int cachedFilterEpoch;


        /// <summary>
        /// Recycler carried points per planet, then per entity. TakeRecyclerPoints,
        /// ClearRecyclerState and ApplyRecyclersJson remove a planet's inner map once it becomes
        /// empty.
        /// </summary>
        private static readonly Dictionary<int, Dictionary<int, RecyclerState>> RecyclersByPlanet =
            new Dictionary<int, Dictionary<int, RecyclerState>>();

        private static void InvalidateCache()
        {
            _cachedPlanetId = int.MinValue;
            _cached = null;
        }

        /// <summary>
        /// Looks up without creating anything. A miss is cached as well, so repeated calls for a
        /// planet with no data skip the dictionary until the cache is replaced or invalidated.
        /// </summary>
        public static PlanetQuality Get(int planetId)
        {
            if (_cachedPlanetId == planetId) return _cached;
            PlanetQuality q;
            planets.TryGetValue(planetId, out q);
            _cachedPlanetId = planetId;
            _cached = q;
            return q;
        }

        /// <summary>
        /// Unlike Get, a cached null is not trusted here. The dictionary is consulted, a new
        /// PlanetQuality is inserted when the planet is missing, and that instance replaces the
        /// cached null.
        /// </summary>
        public static PlanetQuality GetOrCreate(int planetId)
        {
            if (planetId == _cachedPlanetId && _cached != null) return _cached;
            PlanetQuality q;
            if (!planets.TryGetValue(planetId, out q))
            {
                q = new PlanetQuality();
                q.planetId = planetId;
                planets[planetId] = q;
            }
            _cachedPlanetId = planetId;
            _cached = q;
            return q;
        }

        public static void EnsureCapacity(PlanetQuality quality, int capacity)
        {
            if (quality == null) return;
            quality.EnsureCapacity(capacity);
        }

        /// <summary>
        /// Drops the planet's quality arrays and filter rules. Recycler state and prebuildInc
        /// entries are not touched by this call.
        /// </summary>
        public static void RemovePlanet(int planetId)
        {
            planets.Remove(planetId);
            ClearFiltersForPlanet(planetId);
            InvalidateCache();
        }

        /// <summary>
        /// Resets quality, prebuild and filter state. Recycler state is cleared separately through
        /// ClearAllRecyclers.
        /// </summary>
        public static void ClearAll()
        {
            planets.Clear();
            prebuildInc.Clear();
            ClearAllFilters();
            InvalidateCache();
        }

        /// <summary>
        /// Returns 0 for an unknown planet or an id outside the current array, so callers treat
        /// missing data as no quality.
        /// </summary>
        public static byte GetBuildingInc(int planetId, int entityId)
        {
            PlanetQuality q = Get(planetId);
            if (q == null || entityId < 0 || entityId >= q.buildingInc.Length)
                return 0;
            return q.buildingInc[entityId];
        }

        /// <summary>
        /// Raised after every completed SetBuildingInc with (planetId, entityId). The delegate is
        /// copied to a local before the null check and the invoke.
        /// </summary>
        public static Action<int, int> BuildingIncChanged;

        /// <summary>
        /// Values above QualityMath.IncPerItemMax are stored as that maximum. An out-of-range id
        /// returns before any planet entry is created and before the event fires.
        /// </summary>
        public static void SetBuildingInc(int planetId, int entityId, byte inc)
        {
            if (entityId < 0 || entityId > MaxEntityId) return;
            PlanetQuality q = GetOrCreate(planetId);
            q.EnsureCapacity(entityId + 1);
            q.buildingInc[entityId] = inc > QualityMath.IncPerItemMax ? (byte)QualityMath.IncPerItemMax : inc;

            Action<int, int> ch = BuildingIncChanged;
            if (ch != null) ch.Invoke(planetId, entityId);
        }

        /// <summary>
        /// -1 is the no-level sentinel. It is also returned for an unknown planet or an id past the
        /// array.
        /// </summary>
        public static short GetInputLevel(int planetId, int entityId)
        {
            PlanetQuality q = Get(planetId);
            if (q == null || entityId < 0 || entityId >= q.inputLevel.Length)
                return -1;
            return q.inputLevel[entityId];
        }

        public static void SetInputLevel(int planetId, int entityId, short level)
        {
            if (entityId < 0 || entityId > MaxEntityId) return;
            PlanetQuality q = GetOrCreate(planetId);
            q.EnsureCapacity(entityId + 1);
            q.inputLevel[entityId] = level;
        }

        /// <summary>
        /// Merges incPoints for productCount products into the entity's pool through
        /// QualityMath.AddPool and stores both results. Non-positive counts are ignored here.
        /// </summary>
        public static void AddPool(int planetId, int entityId, int incPoints, int productCount)
        {
            if (entityId < 0 || entityId > MaxEntityId || productCount <= 0) return;
            PlanetQuality q = GetOrCreate(planetId);
            q.EnsureCapacity(entityId + 1);
            int newInc;
            int newCount;
            QualityMath.AddPool(q.poolInc[entityId], q.poolCount[entityId], incPoints, productCount,
                out newInc, out newCount);
            q.poolInc[entityId] = newInc;
            q.poolCount[entityId] = newCount;
        }

        /// <summary>
        /// Removes one product's points from the pool via QualityMath.TakeOne, capped at
        /// IncPerItemMax, and writes back the remainder. Returns 0 when the entity has no pool
        /// slot.
        /// </summary>
        public static int TakeOneProductInc(int planetId, int entityId)
        {
            PlanetQuality q = Get(planetId);
            if (q == null || entityId < 0 || entityId >= q.poolCount.Length) return 0;
            int remInc;
            int remCount;
            int taken = QualityMath.TakeOne(q.poolInc[entityId], q.poolCount[entityId],
                QualityMath.IncPerItemMax, out remInc, out remCount);
            q.poolInc[entityId] = remInc;
            q.poolCount[entityId] = remCount;
            return taken;
        }

        public static int GetPoolInc(int planetId, int entityId)
        {
            PlanetQuality q = Get(planetId);
            if (q == null || entityId < 0 || entityId >= q.poolInc.Length) return 0;
            return q.poolInc[entityId];
        }

        public static int GetPoolCount(int planetId, int entityId)
        {
            PlanetQuality q = Get(planetId);
            if (q == null || entityId < 0 || entityId >= q.poolCount.Length) return 0;
            return q.poolCount[entityId];
        }

        /// <summary>
        /// Example: entity 10, slot 2 reads index 42. A slot outside 0..ProducedSlots-1, or an
        /// index past the array, gives -1.
        /// </summary>
        public static int GetPrevProduced(int planetId, int entityId, int slot)
        {
            PlanetQuality q = Get(planetId);
            if (q == null || entityId < 0 || slot < 0 || slot >= ProducedSlots)
                return -1;
            int idx = entityId * ProducedSlots + slot;
            if (idx >= q.prevProduced.Length) return -1;
            return q.prevProduced[idx];
        }

        /// <summary>
        /// Uses the same flat index as GetPrevProduced. The write is skipped when that index is
        /// past prevProduced.
        /// </summary>
        public static void SetPrevProduced(int planetId, int entityId, int slot, int value)
        {
            if (entityId < 0 || entityId > MaxEntityId || slot < 0 || slot >= ProducedSlots) return;
            PlanetQuality q = GetOrCreate(planetId);
            q.EnsureCapacity(entityId + 1);
            int idx = entityId * ProducedSlots + slot;
            if (idx < q.prevProduced.Length)
                q.prevProduced[idx] = value;
        }

        /// <summary>
        /// Counts pick events since the last ConsumeProductPicked. The counter stops at
        /// int.MaxValue instead of wrapping.
        /// </summary>
        public static void NoteProductPicked(int planetId, int entityId)
        {
            if (entityId < 0 || entityId > MaxEntityId) return;
            PlanetQuality q = GetOrCreate(planetId);
            q.EnsureCapacity(entityId + 1);
            if (entityId < q.pickedSinceTick.Length && q.pickedSinceTick[entityId] < int.MaxValue)
                q.pickedSinceTick[entityId]++;
        }

        /// <summary>
        /// Read-and-reset: returns the count accumulated by NoteProductPicked and zeroes it, so
        /// each pick is reported once.
        /// </summary>
        public static int ConsumeProductPicked(int planetId, int entityId)
        {
            PlanetQuality q = Get(planetId);
            if (q == null || entityId < 0 || entityId >= q.pickedSinceTick.Length)
                return 0;
            int v = q.pickedSinceTick[entityId];
            q.pickedSinceTick[entityId] = 0;
            return v;
        }

        /// <summary>
        /// -1 means no pending level, matching the value ClearEntity writes.
        /// </summary>
        public static short GetPendingLevel(int planetId, int entityId)
        {
            PlanetQuality q = Get(planetId);
            if (q == null || entityId < 0 || entityId >= q.pendingLevel.Length)
                return -1;
            return q.pendingLevel[entityId];
        }

        public static void SetPendingLevel(int planetId, int entityId, short level)
        {
            if (entityId < 0 || entityId > MaxEntityId) return;
            PlanetQuality q = GetOrCreate(planetId);
            q.EnsureCapacity(entityId + 1);
            q.pendingLevel[entityId] = level;
        }

        /// <summary>
        /// 0 is the default, returned for an unknown planet or an id past the array.
        /// </summary>
        public static byte GetWasReplicating(int planetId, int entityId)
        {
            PlanetQuality q = Get(planetId);
            if (q == null || entityId < 0 || entityId >= q.wasReplicating.Length)
                return 0;
            return q.wasReplicating[entityId];
        }

        public static void SetWasReplicating(int planetId, int entityId, byte value)
        {
            if (entityId < 0 || entityId > MaxEntityId) return;
            PlanetQuality q = GetOrCreate(planetId);
            q.EnsureCapacity(entityId + 1);
            q.wasReplicating[entityId] = value;
        }

        /// <summary>
        /// A perItem of 0 or less deletes the entry instead of storing zero. Larger values are
        /// clamped to IncPerItemMax before the byte cast.
        /// </summary>
        public static void SetPrebuildInc(int prebuildId, int perItem)
        {
            if (prebuildId <= 0) return;
            if (perItem <= 0) { prebuildInc.Remove(prebuildId); return; }
            if (perItem > QualityMath.IncPerItemMax) perItem = QualityMath.IncPerItemMax;
            prebuildInc[prebuildId] = (byte)perItem;
        }

        /// <summary>
        /// One-shot: the value is removed as it is read, so a second call for the same prebuild
        /// returns 0.
        /// </summary>
        public static int TakePrebuildInc(int prebuildId)
        {
            if (prebuildId <= 0) return 0;
            byte v;
            if (!prebuildInc.TryGetValue(prebuildId, out v)) return 0;
            prebuildInc.Remove(prebuildId);
            return v;
        }

        public static void ClearPrebuild(int prebuildId)
        {
            if (prebuildId > 0) prebuildInc.Remove(prebuildId);
        }

        /// <summary>
        /// Planet-id overload. Non-positive capacities are ignored before any planet entry is
        /// created.
        /// </summary>
        public static void EnsureCapacity(int planetId, int capacity)
        {
            if (capacity <= 0) return;
            GetOrCreate(planetId).EnsureCapacity(capacity);
        }

        /// <summary>
        /// Overwrites the pool directly instead of merging. Negative inputs are stored as 0.
        /// </summary>
        public static void SetPool(int planetId, int entityId, int poolInc, int poolCount)
        {
            if (entityId < 0 || entityId > MaxEntityId) return;
            PlanetQuality q = GetOrCreate(planetId);
            q.EnsureCapacity(entityId + 1);
            q.poolInc[entityId] = poolInc < 0 ? 0 : poolInc;
            q.poolCount[entityId] = poolCount < 0 ? 0 : poolCount;
        }

        /// <summary>
        /// Miner hook: rolls output quality with QualityRules.RollMinerQuality and records probe
        /// counters, with a hit counted only for a positive result. Any failure is logged once
        /// under miner.roll and yields 0.
        /// </summary>
        public static int MinerOutputInc(PlanetFactory factory, int entityId)
        {
            try
            {
                if (!QualityConfig.Enabled.Value || factory == null || factory.planet == null)
                    return 0;

                int result = QualityRules.RollMinerQuality(factory.planet.id, entityId);
                Probes.RecordMinerCall(entityId, result);
                if (result > 0) Probes.RecordMinerHit(entityId, result);
                return result;
            }
            catch (Exception ex)
            {
                QualityEnv.WarnOnce("miner.roll", ex);
                return 0;
            }
        }

        /// <summary>
        /// Same roll as MinerOutputInc, but it also requires entityId &gt; 0 and a positive
        /// transferCount. When nothing is transferred it returns 0 without rolling.
        /// </summary>
        public static int MinerCollectorIncLevel(PlanetFactory factory, int entityId, int transferCount)
        {
            try
            {
                if (!QualityConfig.Enabled.Value || factory == null || factory.planet == null
                    || entityId <= 0 || transferCount <= 0)
                    return 0;
                int result = QualityRules.RollMinerQuality(factory.planet.id, entityId);
                Probes.RecordMinerCall(entityId, result);
                if (result > 0) Probes.RecordMinerHit(entityId, result);
                return result;
            }
            catch (Exception ex)
            {
                QualityEnv.WarnOnce("miner.collector.roll", ex);
                return 0;
            }
        }

        /// <summary>
        /// Resets one entity in every array it fits, using the getters' sentinels: -1 for levels
        /// and produced slots, 0 elsewhere. Its filter rules are cleared too. Recycler points and
        /// prebuild quality are left alone.
        /// </summary>
        public static void ClearEntity(int planetId, int entityId)
        {
            PlanetQuality q = Get(planetId);
            if (q == null || entityId < 0) return;
            if (entityId < q.inputLevel.Length) q.inputLevel[entityId] = -1;
            if (entityId < q.pendingLevel.Length) q.pendingLevel[entityId] = -1;
            if (entityId < q.wasReplicating.Length) q.wasReplicating[entityId] = 0;
            if (entityId < q.buildingInc.Length) q.buildingInc[entityId] = 0;
            if (entityId < q.storageBase.Length) q.storageBase[entityId] = 0;
            ClearFilterEntity(planetId, entityId);
            if (entityId < q.poolCount.Length)
            {
                q.poolInc[entityId] = 0;
                q.poolCount[entityId] = 0;
            }

            if (entityId < q.pickedSinceTick.Length)
                q.pickedSinceTick[entityId] = 0;

            if (entityId * ProducedSlots < q.prevProduced.Length)
            {
                // -1 marks each of the entity's produced slots as having no previous value.
                for (int s = 0; s < ProducedSlots; s++)
                    q.prevProduced[entityId * ProducedSlots + s] = -1;
            }
        }

        /// <summary>
        /// Returns the inc handed back when a building is dismantled, derived from its stored
        /// points by QualityMath.DismantleIncFrom. The global toggle and GiveDismantleInc must both
        /// be on, and the planet id must be non-negative.
        /// </summary>
        public static int DismantleInc(PlanetFactory factory, int entityId)
        {
            try
            {
                if (!QualityConfig.Enabled.Value) return 0;
                if (QualityConfig.GiveDismantleInc == null
                    || !QualityConfig.GiveDismantleInc.Value)
                    return 0;
                if (factory == null || factory.planet == null || entityId <= 0) return 0;
                int planetId = factory.planet.id;
                if (planetId < 0) return 0;
                byte pts = GetBuildingInc(planetId, entityId);
                int inc = QualityMath.DismantleIncFrom(pts, QualityMath.IncPerItemMax, true);
                // Debug output is limited to the first 20 non-zero results across the whole
                // process.
                if (inc > 0 && QualityConfig.DebugProbes.Value
                    && _dismantleDebugLogged < 20)
                {
                    _dismantleDebugLogged++;
                    if (Plugin.Log != null)
                        Plugin.Log.LogInfo("[QSystem][dismantle] inc returned eid=" + entityId
                            + " points=" + pts + " inc=" + inc);
                }
                return inc;
            }
            catch (Exception ex)
            {
                QualityEnv.WarnOnce("dismantle.inc", ex);
                return 0;
            }
        }

        /// <summary>
        /// Each feature factor is a multiplier. 1f means unchanged behaviour and is returned
        /// whenever the feature toggle is off or its config entry is null.
        /// </summary>
        public static float LabSpeedFactor(int planetId, int entityId)
        {
            return FeatureFactor(planetId, entityId,
                QualityConfig.LabSpeedBonus != null && QualityConfig.LabSpeedBonus.Value);
        }

        public static float TurretFireFactor(int planetId, int entityId)
        {
            return FeatureFactor(planetId, entityId,
                QualityConfig.TurretFireRateBonus != null && QualityConfig.TurretFireRateBonus.Value);
        }

        public static float PowerGenFactor(int planetId, int entityId)
        {
            return FeatureFactor(planetId, entityId,
                QualityConfig.PowerGenBonus != null && QualityConfig.PowerGenBonus.Value);
        }

        public static float LauncherSpeedFactor(int planetId, int entityId)
        {
            return FeatureFactor(planetId, entityId,
                QualityConfig.LauncherSpeedBonus != null && QualityConfig.LauncherSpeedBonus.Value);
        }

        public static float PowerRangeFactor(int planetId, int entityId)
        {
            return FeatureFactor(planetId, entityId,
                QualityConfig.PowerRangeBonus != null && QualityConfig.PowerRangeBonus.Value);
        }

        /// <summary>
        /// Reads the building's points and converts them with QualityMath.FeatureFactorFrom, using
        /// the configured curve flag, per-point speed and maximum bonus. Disabled config, negative
        /// ids or any exception give the neutral 1f.
        /// </summary>
        private static float FeatureFactor(int planetId, int entityId, bool enabled)
        {
            try
            {
                if (!enabled || QualityConfig.Enabled == null
                    || !QualityConfig.Enabled.Value)
                    return 1f;
                if (planetId < 0 || entityId < 0) return 1f;
                int pts = GetBuildingInc(planetId, entityId);
                return QualityMath.FeatureFactorFrom(pts, enabled,
                    QualityConfig.SpeedBonusIsCurve,
                    QualityConfig.SpeedPerPointClamped,
                    QualityConfig.MaxSpeedBonusClamped);
            }
            catch (Exception)
            {
                return 1f;
            }
        }

        /// <summary>
        /// Returns the inc to apply after spraying. Every early exit, and any exception, returns
        /// sprayedInc unchanged, so spraying still works without the bonus. The planet comes from
        /// QualityEnv.CurrentPlanetId rather than a parameter, so entityId is looked up on that
        /// planet.
        /// </summary>
        public static int SprayBonusPoints(int sprayedInc, int entityId)
        {
            try
            {
                if (sprayedInc <= 0 || entityId < 0) return sprayedInc;
                if (QualityConfig.Enabled == null || !QualityConfig.Enabled.Value) return sprayedInc;
                if (QualityConfig.SprayerIncBonus == null
                    || !QualityConfig.SprayerIncBonus.Value)
                    return sprayedInc;
                int planetId = QualityEnv.CurrentPlanetId;
                if (planetId < 0) return sprayedInc;
                int pts = GetBuildingInc(planetId, entityId);
                int gained = QualityMath.SprayBonus(
                    sprayedInc, pts,
                    QualityRules.RollPercent,
                    QualityMath.IncPerItemMax);
                // Reports the original and the adjusted value to the sprayer patch.
                Patches.Sprayer.NoteSpray(sprayedInc, gained);
                return gained;
            }
            catch (Exception)
            {
                return sprayedInc;
            }
        }

        /// <summary>
        /// Converts the fractionator's fluid inc and count into an input level capped at
        /// QualityConfig.MaxLevel. It then rolls one product's quality, adds it to the entity's
        /// pool as a single product and also returns the rolled value.
        /// </summary>
        public static int FractionatorProduceInc(PlanetFactory factory, int entityId,
            int fluidInputInc, int fluidInputCount)
        {
            try
            {
                if (!QualityConfig.Enabled.Value || factory == null || entityId < 0) return 0;
                int planetId = factory.planetId;
                if (planetId < 0) return 0;
                int level = QualityMath.FractionatorInputLevel(fluidInputInc, fluidInputCount,
                    QualityConfig.MaxLevel);
                int produced = QualityRules.RollCycleQuality(planetId, entityId, level, false);
                AddPool(planetId, entityId, produced, 1);
                return produced;
            }
            catch (Exception ex)
            {
                QualityEnv.WarnOnce("fractionator.produce", ex);
                return 0;
            }
        }

        /// <summary>
        /// Inserts one fractionator product onto the belt carrying inc taken from the entity's
        /// pool. When quality is off, the factory is missing or the planet id is negative, the item
        /// goes in with inc 0 and the pool is untouched.
        /// </summary>
        public static bool TryInsertFractionatorProduct(CargoTraffic traffic, int beltId,
            int productId, PlanetFactory factory, int entityId)
        {
            if (traffic == null) return false;
            bool took = false;
            int planetId = -1;
            int tookInc = 0;
            try
            {
                if (!QualityConfig.Enabled.Value || factory == null || entityId < 0)
                    return traffic.TryInsertItemAtHead(beltId, productId, 1, 0);
                planetId = factory.planetId;
                if (planetId < 0)
                    return traffic.TryInsertItemAtHead(beltId, productId, 1, 0);

                // took is captured before TakeOneProductInc, so a failed insert knows whether a
                // pooled product was consumed and has to be returned.
                took = GetPoolCount(planetId, entityId) > 0;
                tookInc = TakeOneProductInc(planetId, entityId);

                bool inserted = traffic.TryInsertItemAtHead(beltId, productId, 1, (byte)tookInc);
                // When the belt refuses the item, the taken product and its inc go back into the
                // pool so its quality is not lost.
                if (!inserted && took)
                    AddPool(planetId, entityId, tookInc, 1);
                return inserted;
            }
            catch (Exception ex)
            {
                // On exception the pool is restored the same way. That restore is wrapped in its
                // own try, so a second failure cannot escape this method.
                if (took)
                {
                    try { AddPool(planetId, entityId, tookInc, 1); }
                    catch (Exception) { }
                }
                QualityEnv.WarnOnce("fractionator.ship", ex);
                return false;
            }
        }

        public static void ClearPool(int planetId, int entityId)
        {
            PlanetQuality q = Get(planetId);
            if (q == null || entityId < 0 || entityId >= q.poolCount.Length) return;
            q.poolInc[entityId] = 0;
            q.poolCount[entityId] = 0;
        }

        /// <summary>
        /// True only when LDB has a proto for the id and its CanBuild flag is set. Missing item
        /// data or a lookup error reports false.
        /// </summary>
        public static bool IsBuildingItem(int itemId)
        {
            if (itemId <= 0) return false;
            try
            {
                ItemProtoSet it = LDB.items;
                if (it == null) return false;
                ItemProto proto = it.Select(itemId);
                return proto != null && proto.CanBuild;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Counts protos with CanBuild set. It returns 0 when item data is not available or reading
        /// it throws.
        /// </summary>
        public static int CountBuildingItems()
        {
            try
            {
                ItemProtoSet it = LDB.items;
                ItemProto[] arr = it == null ? null : it.dataArray;
                if (arr == null) return 0;
                int n = 0;
                for (int i = 0; i < arr.Length; i++)
                    if (arr[i] != null && arr[i].CanBuild) n++;
                return n;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// Adds count items with total inc to the storage while keeping different quality apart: a
        /// grid holding the same item is joined only where QualityMath.SharesStack agrees. Returns
        /// the number added. remainInc reports the inc that was not placed; it starts as inc, so
        /// every early exit returns all of it.
        /// </summary>
        public static int AddIsolatedStacked(StorageComponent storage, int itemId, int count,
            int inc, out int remainInc)
        {
            remainInc = inc;
            if (storage == null || itemId <= 0 || count <= 0) return 0;
            StorageComponent.GRID[] grids = storage.grids;
            if (grids == null) return 0;
            int size = storage.size;
            // size is clamped to grids.Length so a storage whose size exceeds its grid array is
            // never indexed past the end.
            if (size > grids.Length) size = grids.Length;
            if (size <= 0) return 0;

            int remaining = count;
            int remInc = inc;
            // stackSize is resolved once, from the first grid merged into or from StackSizeOf, and
            // then reused for every later grid.
            int stackSize = 0;
            int skippedGrids = 0;

            // First pass: fill grids that already hold this item, in slot order.
            for (int i = 0; i < size && remaining > 0; i++)
            {
                if (grids[i].itemId != itemId) continue;
                if (!QualityMath.SharesStack(itemId,
                        grids[i].itemId, grids[i].count, grids[i].inc,
                        count, inc, true, true))
                { skippedGrids++; continue; }
                if (!MergeIntoGrid(ref grids[i], ref stackSize, ref remaining, ref remInc))
                    skippedGrids++;
            }

            // Second pass: claim empty grids whose filter is unset or matches the item. Filtered
            // grids keep their own stackSize.
            if (remaining > 0)
            {
                for (int i = 0; i < size && remaining > 0; i++)
                {
                    if (grids[i].itemId == 0 && (grids[i].filter == 0 || grids[i].filter == itemId))
                    {
                        if (stackSize == 0) stackSize = StackSizeOf(itemId);
                        grids[i].itemId = itemId;
                        if (grids[i].filter == 0) grids[i].stackSize = stackSize;
                    }
                    if (grids[i].itemId != itemId) continue;

                    if (!QualityMath.SharesStack(itemId,
                            grids[i].itemId, grids[i].count, grids[i].inc,
                            count, inc, true, true))
                    { skippedGrids++; continue; }
                    if (!MergeIntoGrid(ref grids[i], ref stackSize, ref remaining, ref remInc))
                        skippedGrids++;
                }
            }

            // Example: count 50 with 30 placed and 20 left without room gives added 30.
            int added = count - remaining;
            if (added > 0)
            {
                // searchStart and lastEmptyItem are reset and the storage is notified because the
                // grids were written directly rather than through the storage's own add methods.
                storage.searchStart = 0;
                storage.lastEmptyItem = -1;
                storage.NotifyStorageChange();
                LogIsolationSplit(itemId, inc, skippedGrids, ContainerLabel(storage));
            }

            remainInc = remInc;
            return added;
        }

        /// <summary>
        /// Merges into one grid. If the grid has room for all remaining items, they go in with
        /// their full inc: a grid at 80 of 100 taking 15 items ends at 95 with all their inc.
        /// Otherwise the grid is filled to stackSize and QualityMath.SplitInc returns the inc share
        /// for the room items through the ref counters. Returns false when the grid is already
        /// full.
        /// </summary>
        private static bool MergeIntoGrid(ref StorageComponent.GRID grid, ref int stackSize,
            ref int remaining, ref int remainingInc)
        {
            if (stackSize == 0) stackSize = grid.stackSize;
            int room = stackSize - grid.count;
            if (room <= 0) return false;
            if (remaining <= room)
            {
                grid.count += remaining;
                grid.inc += remainingInc;
                remaining = 0;
                remainingInc = 0;
                return true;
            }
            grid.count = stackSize;
            grid.inc += QualityMath.SplitInc(ref remaining, ref remainingInc, room);
            return true;
        }

        /// <summary>
        /// Stack size from the game's itemStackCount table. Falls back to 1000 when the id is out
        /// of range, the entry is not positive or access throws.
        /// </summary>
        private static int StackSizeOf(int itemId)
        {
            try
            {
                int[] sizes = StorageComponent.itemStackCount;
                if (sizes != null && itemId > 0 && itemId < sizes.Length && sizes[itemId] > 0)
                    return sizes[itemId];
            }
            catch (Exception) { }
            return 1000;
        }

        /// <summary>
        /// Container name used only in the isolation log. It is "player" for the player inventory,
        /// otherwise the storage type, and "unknown" if either read throws.
        /// </summary>
        private static string ContainerLabel(StorageComponent storage)
        {
            try
            {
                return storage.isPlayerInventory ? "player" : storage.type.ToString();
            }
            catch (Exception) { return "unknown"; }
        }

        /// <summary>
        /// Logs only when grids were skipped, debug probes are on and fewer than 20 messages have
        /// been written. Any error here is swallowed.
        /// </summary>
        private static void LogIsolationSplit(int itemId, int inc, int skippedGrids, string container)
        {
            if (skippedGrids <= 0 || _isolationDebugCount >= 20) return;
            try
            {
                if (!QualityConfig.DebugProbes.Value || Plugin.Log == null) return;
                _isolationDebugCount++;
                Plugin.Log.LogInfo("[QSystem][isolation] split item=" + itemId
                    + " inc=" + inc + " grids=" + skippedGrids + " container=" + container);
            }
            catch (Exception) { }
        }


        /// <summary>
        /// Fills entityIds with the ids whose building points are at least minLevel, starting at 1
        /// so entity 0 is skipped. The list is cleared first and its count is returned. A
        /// non-positive minLevel returns an empty list.
        /// </summary>
        public static int CollectFullQualityEntities(int planetId, int minLevel, System.Collections.Generic.List<int> entityIds)
        {
            if (entityIds == null) return 0;
            entityIds.Clear();
            try
            {
                PlanetQuality q = Get(planetId);
                if (q == null || q.buildingInc == null) return 0;
                int m = minLevel <= 0 ? 1 : minLevel;
                if (minLevel <= 0) return 0;
                byte[] a = q.buildingInc;
                for (int i = 1; i < a.Length; i++)
                    if (a[i] >= m) entityIds.Add(i);
            }
            catch (Exception ex) { QualityEnv.WarnOnce("outline.collect", ex); }
            return entityIds.Count;
        }
        #region building-filters

        /// <summary>
        /// Per-planet filter storage in flat arrays: splitterRules holds SplitterPortCount packed
        /// rules per entity and sorterMin one minimum per entity, with 0 meaning no rule in both.
        /// The two rule counts track non-zero entries and are kept up to date by the QualityData
        /// setters, not by this class.
        /// </summary>
        internal sealed class PlanetFilterTable
        {
            internal int[] splitterRules = new int[0];

            internal byte[] sorterMin = new byte[0];

            internal int splitterRuleCount;

            internal int sorterRuleCount;

            internal int capacity;

            /// <summary>
            /// Grows both arrays together to the next power of two, starting from 64, that fits
            /// entityId, capped at FilterMaxEntityId. Example: capacity 0 and entityId 100 need
            /// 101, so capacity becomes 128. Old entries are copied, so existing rules survive
            /// growth.
            /// </summary>
            internal void EnsureCapacity(int entityId)
            {
                int need = entityId + 1;
                if (need <= capacity) return;
                int cap = capacity < 64 ? 64 : capacity;
                while (cap < need) cap *= 2;
                if (cap > FilterMaxEntityId) cap = FilterMaxEntityId;
                if (cap <= capacity) return;

                int[] rules = new int[cap * QualityMath.SplitterPortCount];
                byte[] mins = new byte[cap];
                if (splitterRules.Length > 0)
                    Array.Copy(splitterRules, rules, splitterRules.Length);
                if (sorterMin.Length > 0)
                    Array.Copy(sorterMin, mins, sorterMin.Length);
                splitterRules = rules;
                sorterMin = mins;
                capacity = cap;
            }

            /// <summary>
            /// An out-of-range entity, port or index returns 0, meaning no rule.
            /// </summary>
            internal int GetSplitterRule(int entityId, int port)
            {
                int idx = entityId * QualityMath.SplitterPortCount + port;
                if (entityId < 0 || port < 0 || port >= QualityMath.SplitterPortCount
                    || idx >= splitterRules.Length)
                    return 0;
                return splitterRules[idx];
            }

            /// <summary>
            /// True if any port of the entity has a non-zero rule. An entity beyond the array has
            /// none.
            /// </summary>
            internal bool HasAnySplitterRule(int entityId)
            {
                if (entityId < 0) return false;
                int o = entityId * QualityMath.SplitterPortCount;
                if (o + QualityMath.SplitterPortCount > splitterRules.Length) return false;
                for (int p = 0; p < QualityMath.SplitterPortCount; p++)
                    if (splitterRules[o + p] != 0) return true;
                return false;
            }

            internal int GetSorterMin(int entityId)
            {
                if (entityId < 0 || entityId >= sorterMin.Length) return 0;
                return sorterMin[entityId];
            }

            internal int EntityCapacity { get { return capacity; } }
        }

        /// <summary>
        /// Any change here makes every thread's FiltersForRead cache stale.
        /// </summary>
        private static void TouchFilters()
        {
            filterEpoch++;
        }

        /// <summary>
        /// Removes a table with no rules left and bumps the epoch so thread caches stop returning
        /// it.
        /// </summary>
        private static void DropFilterTableIfEmpty(int planetId, PlanetFilterTable table)
        {
            if (table.splitterRuleCount == 0 && table.sorterRuleCount == 0)
            {
                filterTables.Remove(planetId);
                TouchFilters();
            }
        }

        /// <summary>
        /// Read path for the filter hooks. Returns null while no rules exist anywhere. Otherwise it
        /// serves the calling thread's cached table if planet and epoch still match; if not, it
        /// looks the table up and caches the result, a null miss included.
        /// </summary>
        internal static PlanetFilterTable FiltersForRead(int planetId)
        {
            if (filterRuleTotal <= 0) return null;
            if (cachedFilterTable != null && cachedFilterPlanetId == planetId
                && cachedFilterEpoch == filterEpoch)
                return cachedFilterTable;
            PlanetFilterTable t;
            filterTables.TryGetValue(planetId, out t);
            cachedFilterPlanetId = planetId;
            cachedFilterTable = t;
            cachedFilterEpoch = filterEpoch;
            return t;
        }

        internal static bool HasAnyFilterRules { get { return filterRuleTotal > 0; } }

        internal static int TotalFilterRuleCount { get { return filterRuleTotal; } }
        /// <summary>
        /// Direct lookup that bypasses the thread cache and returns 0 when the planet has no table.
        /// </summary>
        internal static int GetSplitterRule(int planetId, int entityId, int port)
        {
            PlanetFilterTable t;
            if (!filterTables.TryGetValue(planetId, out t) || t == null) return 0;
            return t.GetSplitterRule(entityId, port);
        }

        internal static bool EntityHasSplitterRule(int planetId, int entityId)
        {
            PlanetFilterTable t;
            if (!filterTables.TryGetValue(planetId, out t) || t == null) return false;
            return t.HasAnySplitterRule(entityId);
        }

        internal static int SplitterRuleCount(int planetId)
        {
            PlanetFilterTable t;
            if (!filterTables.TryGetValue(planetId, out t) || t == null) return 0;
            return t.splitterRuleCount;
        }

        /// <summary>
        /// Stores a rule after unpacking its item and minimum and packing them again, so equivalent
        /// encodings compare equal. The per-table and global counts change only on a zero/non-zero
        /// transition; replacing one rule with another leaves them as they are. An unchanged value
        /// returns before the epoch is bumped.
        /// </summary>
        internal static void SetSplitterRule(int planetId, int entityId, int port, int packed)
        {
            if (entityId < 0 || entityId >= FilterMaxEntityId) return;
            if (port < 0 || port >= QualityMath.SplitterPortCount) return;
            int normalized = QualityMath.PackSplitterRule(
                QualityMath.SplitterRuleItem(packed), QualityMath.SplitterRuleMin(packed));
            PlanetFilterTable t = GetOrCreateFilterTable(planetId);
            t.EnsureCapacity(entityId);
            int idx = entityId * QualityMath.SplitterPortCount + port;
            int old = t.splitterRules[idx];
            if (old == normalized) return;
            t.splitterRules[idx] = normalized;
            if (old == 0 && normalized != 0) { t.splitterRuleCount++; filterRuleTotal++; }
            else if (old != 0 && normalized == 0) { t.splitterRuleCount--; filterRuleTotal--; }
            TouchFilters();
            // This also removes a table created by GetOrCreateFilterTable just to store a zero
            // rule.
            DropFilterTableIfEmpty(planetId, t);
        }

        /// <summary>
        /// Zeroes every port of one entity and decrements both counts once for each non-zero rule
        /// found.
        /// </summary>
        internal static void ClearSplitterRules(int planetId, int entityId)
        {
            PlanetFilterTable t;
            if (!filterTables.TryGetValue(planetId, out t) || t == null) return;
            if (entityId < 0 || entityId * QualityMath.SplitterPortCount + QualityMath.SplitterPortCount > t.splitterRules.Length)
                return;
            int baseIdx = entityId * QualityMath.SplitterPortCount;
            for (int p = 0; p < QualityMath.SplitterPortCount; p++)
            {
                if (t.splitterRules[baseIdx + p] != 0)
                {
                    t.splitterRules[baseIdx + p] = 0;
                    t.splitterRuleCount--;
                    filterRuleTotal--;
                }
            }
            TouchFilters();
            DropFilterTableIfEmpty(planetId, t);
        }

        internal static int GetSorterMin(int planetId, int entityId)
        {
            PlanetFilterTable t;
            if (!filterTables.TryGetValue(planetId, out t) || t == null) return 0;
            return t.GetSorterMin(entityId);
        }

        internal static int SorterRuleCount(int planetId)
        {
            PlanetFilterTable t;
            if (!filterTables.TryGetValue(planetId, out t) || t == null) return 0;
            return t.sorterRuleCount;
        }

        /// <summary>
        /// The minimum is clamped by QualityMath.ClampQualityPoints before the byte store. Counting
        /// follows the same zero/non-zero rule as splitter rules.
        /// </summary>
        internal static void SetSorterMin(int planetId, int entityId, int minPoints)
        {
            if (entityId < 0 || entityId >= FilterMaxEntityId) return;
            int clamped = QualityMath.ClampQualityPoints(minPoints);
            PlanetFilterTable t = GetOrCreateFilterTable(planetId);
            t.EnsureCapacity(entityId);
            int old = t.sorterMin[entityId];
            if (old == clamped) return;
            t.sorterMin[entityId] = (byte)clamped;
            if (old == 0 && clamped != 0) { t.sorterRuleCount++; filterRuleTotal++; }
            else if (old != 0 && clamped == 0) { t.sorterRuleCount--; filterRuleTotal--; }
            TouchFilters();
            DropFilterTableIfEmpty(planetId, t);
        }

        /// <summary>
        /// Setting 0 routes through the normal counting and the empty-table drop.
        /// </summary>
        internal static void ClearSorterMin(int planetId, int entityId)
        {
            SetSorterMin(planetId, entityId, 0);
        }

        internal static void ClearFilterEntity(int planetId, int entityId)
        {
            ClearSplitterRules(planetId, entityId);
            ClearSorterMin(planetId, entityId);
        }

        /// <summary>
        /// Subtracts the planet's counts from the total, flooring it at 0, removes the table and
        /// bumps the epoch. Only the calling thread's cache is cleared directly; other threads see
        /// the epoch change.
        /// </summary>
        internal static void ClearFiltersForPlanet(int planetId)
        {
            PlanetFilterTable t;
            if (!filterTables.TryGetValue(planetId, out t) || t == null) return;
            filterRuleTotal -= t.splitterRuleCount;
            filterRuleTotal -= t.sorterRuleCount;
            if (filterRuleTotal < 0) filterRuleTotal = 0;
            filterTables.Remove(planetId);
            TouchFilters();
            if (cachedFilterPlanetId == planetId) cachedFilterTable = null;
        }

        /// <summary>
        /// The thread-static cache fields are reset only for the calling thread. The epoch bump
        /// makes the caches on every other thread stale.
        /// </summary>
        internal static void ClearAllFilters()
        {
            filterTables.Clear();
            filterRuleTotal = 0;
            cachedFilterTable = null;
            cachedFilterPlanetId = 0;
            TouchFilters();
        }

        /// <summary>
        /// Save path: a plain lookup that ignores filterRuleTotal and the thread cache.
        /// </summary>
        internal static PlanetFilterTable FiltersForSave(int planetId)
        {
            PlanetFilterTable t;
            filterTables.TryGetValue(planetId, out t);
            return t;
        }

        /// <summary>
        /// Planet ids with at least one rule, sorted ascending so saves are written in a stable
        /// order.
        /// </summary>
        internal static System.Collections.Generic.List<int> PlanetIdsWithRules()
        {
            System.Collections.Generic.List<int> ids =
                new System.Collections.Generic.List<int>();
            foreach (System.Collections.Generic.KeyValuePair<int, PlanetFilterTable> kv
                in filterTables)
            {
                PlanetFilterTable t = kv.Value;
                if (t == null) continue;
                if (t.splitterRuleCount > 0 || t.sorterRuleCount > 0)
                    ids.Add(kv.Key);
            }
            ids.Sort();
            return ids;
        }

        /// <summary>
        /// Creating a table bumps the epoch, because a thread-cached null miss for this planet
        /// would otherwise hide the new table.
        /// </summary>
        private static PlanetFilterTable GetOrCreateFilterTable(int planetId)
        {
            PlanetFilterTable t;
            if (filterTables.TryGetValue(planetId, out t) && t != null) return t;
            t = new PlanetFilterTable();
            filterTables[planetId] = t;
            TouchFilters();
            return t;
        }

        #endregion building-filters

        #region recyclers

        /// <summary>
        /// Returns the planet's recycler map, creating and registering an empty one when the planet
        /// has none.
        /// </summary>
        private static Dictionary<int, RecyclerState> GetOrCreateRecyclerMap(int planetId)
        {
            Dictionary<int, RecyclerState> map;
            if (!RecyclersByPlanet.TryGetValue(planetId, out map) || map == null)
            {
                map = new Dictionary<int, RecyclerState>();
                RecyclersByPlanet[planetId] = map;
            }
            return map;
        }

        /// <summary>
        /// Combines points into the entity's carried total with QualityRecyclerMath.MergePoints and
        /// returns the new total. A missing entry starts from default(RecyclerState). A negative
        /// planet id or non-positive entity or points returns 0 without creating a map.
        /// </summary>
        public static int AddRecyclerPoints(int planetId, int entityId, int points)
        {
            if (planetId < 0 || entityId <= 0 || points <= 0) return 0;
            Dictionary<int, RecyclerState> map = GetOrCreateRecyclerMap(planetId);
            RecyclerState st;
            map.TryGetValue(entityId, out st);
            // The state is changed as a local and then written back under the entity key.
            st.Points = QualityRecyclerMath.MergePoints(st.Points, points);
            map[entityId] = st;
            return st.Points;
        }

        /// <summary>
        /// Grants at most the stored points. With 5 stored, a request for 8 grants 5 and removes
        /// the entry, and also removes the planet map if that was its last entity.
        /// </summary>
        public static int TakeRecyclerPoints(int planetId, int entityId, int take)
        {
            if (planetId < 0 || entityId <= 0 || take <= 0) return 0;
            Dictionary<int, RecyclerState> map;
            if (!RecyclersByPlanet.TryGetValue(planetId, out map) || map == null) return 0;
            RecyclerState st;
            if (!map.TryGetValue(entityId, out st)) return 0;
            int granted = take < st.Points ? take : st.Points;
            if (granted <= 0) return 0;
            st.Points -= granted;
            if (st.Points <= 0)
            {
                map.Remove(entityId);
                if (map.Count == 0) RecyclersByPlanet.Remove(planetId);
            }
            else
                map[entityId] = st;
            return granted;
        }

        /// <summary>
        /// Overwrites the total. A value of zero or less removes the entry instead of storing it.
        /// </summary>
        public static void SetRecyclerPoints(int planetId, int entityId, int points)
        {
            if (planetId < 0 || entityId <= 0) return;
            if (points <= 0)
            {
                ClearRecyclerState(planetId, entityId);
                return;
            }
            Dictionary<int, RecyclerState> map = GetOrCreateRecyclerMap(planetId);
            RecyclerState st;
            map.TryGetValue(entityId, out st);
            st.Points = points;
            map[entityId] = st;
        }

        /// <summary>
        /// Returns default(RecyclerState) for an unknown planet or entity.
        /// </summary>
        public static RecyclerState GetRecyclerState(int planetId, int entityId)
        {
            Dictionary<int, RecyclerState> map;
            if (!RecyclersByPlanet.TryGetValue(planetId, out map) || map == null)
                return default(RecyclerState);
            RecyclerState st;
            if (!map.TryGetValue(entityId, out st)) return default(RecyclerState);
            return st;
        }

        public static void ClearRecyclerState(int planetId, int entityId)
        {
            Dictionary<int, RecyclerState> map;
            if (!RecyclersByPlanet.TryGetValue(planetId, out map) || map == null) return;
            map.Remove(entityId);
            if (map.Count == 0) RecyclersByPlanet.Remove(planetId);
        }

        public static bool HasRecyclerState(int planetId, int entityId)
        {
            Dictionary<int, RecyclerState> map;
            return RecyclersByPlanet.TryGetValue(planetId, out map) && map != null
                   && map.ContainsKey(entityId);
        }

        /// <summary>
        /// Returns a new list copy, so callers can change recycler state while iterating it.
        /// </summary>
        public static List<int> RecyclerEntityIds(int planetId)
        {
            Dictionary<int, RecyclerState> map;
            if (!RecyclersByPlanet.TryGetValue(planetId, out map) || map == null)
                return new List<int>();
            return new List<int>(map.Keys);
        }

        /// <summary>
        /// Copy of the planet keys currently present in the recycler table.
        /// </summary>
        public static List<int> PlanetIdsWithRecyclers()
        {
            return new List<int>(RecyclersByPlanet.Keys);
        }

        public static void ClearRecyclerPlanet(int planetId)
        {
            RecyclersByPlanet.Remove(planetId);
        }

        public static void ClearAllRecyclers()
        {
            RecyclersByPlanet.Clear();
        }

        /// <summary>
        /// planetCount counts planet maps, entryCount counts all entries, and carriedPoints sums
        /// only positive point values.
        /// </summary>
        public static void RecyclerStats(out int planetCount, out int entryCount,
            out int carriedPoints)
        {
            planetCount = RecyclersByPlanet.Count;
            entryCount = 0;
            carriedPoints = 0;
            foreach (KeyValuePair<int, Dictionary<int, RecyclerState>> kv in RecyclersByPlanet)
            {
                if (kv.Value == null) continue;
                foreach (KeyValuePair<int, RecyclerState> e in kv.Value)
                {
                    entryCount++;
                    if (e.Value.Points > 0) carriedPoints += e.Value.Points;
                }
            }
        }

        /// <summary>
        /// Appends a ,"recyclers":[...] fragment, leading comma included, for insertion into an
        /// already open planet JSON object. Entries are sorted by entity id and entries without
        /// positive points are skipped; an entry looks like {"e":12,"p":40}. Numbers use
        /// InvariantCulture. Returns the number of entries written.
        /// </summary>
        public static int AppendRecyclersJson(StringBuilder sb, int planetId)
        {
            Dictionary<int, RecyclerState> map;
            if (sb == null || !RecyclersByPlanet.TryGetValue(planetId, out map)
                || map == null || map.Count == 0)
                return 0;

            List<int> keys = new List<int>(map.Keys);
            keys.Sort();
            int written = 0;
            sb.Append(",\"recyclers\":[");
            for (int i = 0; i < keys.Count; i++)
            {
                RecyclerState st;
                if (!map.TryGetValue(keys[i], out st) || st.Points <= 0) continue;
                if (written > 0) sb.Append(',');
                sb.Append("{\"e\":").Append(keys[i].ToString(CultureInfo.InvariantCulture))
                  .Append(",\"p\":").Append(st.Points.ToString(CultureInfo.InvariantCulture))
                  .Append('}');
                written++;
            }
            sb.Append(']');
            // If every entry was skipped, the empty fragment just appended is cut off again, so
            // the object gets no recyclers key.
            if (written == 0)
            {
                int strip = sb.Length - ",\"recyclers\":[]".Length;
                if (strip >= 0) sb.Length = strip;
            }
            return written;
        }

        /// <summary>
        /// Replaces the planet's recycler state from a parsed JSON node. Existing entries are
        /// cleared first, so a null node or a missing key leaves the planet with none. Entries with
        /// a non-positive entity or point value are skipped, a repeated entity keeps its last
        /// value, and the number of accepted entries is returned.
        /// </summary>
        public static int ApplyRecyclersJson(int planetId,
            Dictionary<string, object> planetNode)
        {
            if (planetId < 0) return 0;
            ClearRecyclerPlanet(planetId);
            if (planetNode == null) return 0;

            object raw;
            if (!planetNode.TryGetValue("recyclers", out raw) || raw == null) return 0;
            List<object> arr = raw as List<object>;
            if (arr == null) return 0;

            Dictionary<int, RecyclerState> map = GetOrCreateRecyclerMap(planetId);
            int loaded = 0;
            for (int i = 0; i < arr.Count; i++)
            {
                Dictionary<string, object> o = arr[i] as Dictionary<string, object>;
                if (o == null) continue;
                int ent = ReadRecyclerInt(o, "e");
                int pts = ReadRecyclerInt(o, "p");
                if (ent <= 0 || pts <= 0) continue;
                map[ent] = new RecyclerState { Points = pts };
                loaded++;
            }
            // An array with no valid entries leaves no empty map behind.
            if (map.Count == 0) RecyclersByPlanet.Remove(planetId);
            return loaded;
        }

        /// <summary>
        /// Accepts int, long, double (truncated toward zero) or numeric string values, so the node
        /// can come from parsers that produce different number types. Anything else, or a missing
        /// key, gives 0.
        /// </summary>
        private static int ReadRecyclerInt(Dictionary<string, object> entry, string key)
        {
            object raw;
            if (!entry.TryGetValue(key, out raw) || raw == null) return 0;
            if (raw is int) return (int)raw;
            if (raw is long) return (int)(long)raw;
            if (raw is double) return (int)(double)raw;
            string s = raw as string;
            int v;
            if (s != null && int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out v))
                return v;
            return 0;
        }

        #endregion recyclers

        #region container-storage

        /// <summary>
        /// Base grid count recorded per storage entity; 0 means none is recorded.
        /// </summary>
        public static int GetStorageBase(int planetId, int entityId)
        {
            PlanetQuality q = Get(planetId);
            if (q == null || entityId < 0 || entityId >= q.storageBase.Length)
                return 0;
            return q.storageBase[entityId];
        }

        /// <summary>
        /// Negative counts are stored as 0.
        /// </summary>
        public static void SetStorageBase(int planetId, int entityId, int baseGrids)
        {
            if (entityId < 0 || entityId > MaxEntityId) return;
            PlanetQuality q = GetOrCreate(planetId);
            q.EnsureCapacity(entityId + 1);
            q.storageBase[entityId] = baseGrids < 0 ? 0 : baseGrids;
        }

        public static void ClearStorageBase(int planetId, int entityId)
        {
            PlanetQuality q = Get(planetId);
            if (q == null || entityId < 0 || entityId >= q.storageBase.Length) return;
            q.storageBase[entityId] = 0;
        }

        /// <summary>
        /// Linear scan over the whole storageBase array that returns true on the first positive
        /// entry.
        /// </summary>
        public static bool HasAnyStorageBase(int planetId)
        {
            PlanetQuality q = Get(planetId);
            if (q == null) return false;
            foreach (int b in q.storageBase)
                if (b > 0) return true;
            return false;
        }

        #endregion container-storage

    }
}

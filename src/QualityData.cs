/*
 * Holds all quality state as static tables and is the one place the rest of the mod reads or
 * changes it. Per-entity arrays for building level, input and pending levels, product pools, pick
 * counts, produced counters and storage bases live in one PlanetQuality per planet. Those are
 * found through a ConcurrentDictionary, with a thread-static lookup cache that stays valid only
 * while the generation counter is unchanged. Splitter and sorter filters use separate flat tables
 * with their own rule counts and epoch, recycler points sit in a lock-guarded nested dictionary,
 * and prebuild levels sit in a plain dictionary. The miner, fractionator, sprayer, dismantle and
 * bonus-factor helpers read these tables, hand the formulas to QualityMath and QualityRules, and
 * return neutral values when anything throws.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace DSPQualitySystem
{
    /// <summary>
    /// Every member is static, so the state is shared by all planets and all threads. The pool,
    /// pick-count and recycler methods take locks. The other setters write the arrays directly
    /// after growing them.
    /// </summary>
    public static class QualityData
    {
        /// <summary>
        /// prevProduced keeps four slots per entity at index entityId * ProducedSlots + slot, so
        /// entity 3 uses indices 12 to 15.
        /// </summary>
        public const int ProducedSlots = 4;

        // 비정상적으로 큰 id로 배열이 과도하게 커지지 않도록
        // 엔티티 id 범위를 1,048,576으로 캡한다.
        public const int MaxEntityId = 1048576;

        // 캐시 무효화 세대 카운터.
        private static volatile int _generation;
        // 쓰기 시점에만 증가시키는 세대 번호 카운터(쓰기 경로에서만 변경).
        private static int _generationCounter;

        // 마지막 Get() 조회 결과 캐시. Get()은 핫패스이므로 ConcurrentDictionary.TryGetValue 대신
        // 이 캐시를 우선 확인하여 동일 행성 반복 조회를 빠르게 처리한다.
        // 캐시는 [ThreadStatic]으로 스레드마다 독립적이며, _generation 불일치 시
        // dictionary에서 다시 조회하여 캐시를 갱신한다.
        // _generation은 InvalidateCache()에서만 증가하므로, dictionary 변경 후 반드시 호출되어야 한다.
        [ThreadStatic] private static int _cachedPlanetId;
        [ThreadStatic] private static int _cachedGeneration;
        /// <summary>
        /// _cached may be null when the planet had no entry. The fast paths in Get and GetOrCreate
        /// need a non-null value, so a missing planet always falls through to the dictionary.
        /// </summary>
        [ThreadStatic] private static PlanetQuality _cached;

        // 진단 로그 상한 카운터(QualityConfig.DebugProbes).
        private static int _dismantleDebugLogged;
        /// <summary>
        /// These two counters limit the dismantle and isolation debug logs to 20 lines each.
        /// Nothing here resets them, so the limit holds for the whole session.
        /// </summary>
        private static int _isolationDebugCount;

        // 건물 설치 레벨이 바뀔 때 (planetId, entityId)로 통지한다.
        public static Action<int, int> BuildingIncChanged;

        /// <summary>
        /// Bumping the generation makes every thread's cached PlanetQuality stale, because its
        /// _cachedGeneration no longer matches. RemovePlanet and ClearAll call this after changing
        /// the dictionary. Adding a planet in GetOrCreate does not need it, because a cached null
        /// is never served.
        /// </summary>
        private static void InvalidateCache()
        {
            _generationCounter++;
            _generation = _generationCounter;
        }

        /// <summary>
        /// Returns null for a planet that was never created and never creates one. A hit needs a
        /// non-null cache, the same planet id and the current generation, so two lookups of planet
        /// 101 in a row on one thread touch the dictionary only once.
        /// </summary>
        public static PlanetQuality Get(int planetId)
        {
            // 스레드별 조회 캐시를 우선 확인한다.
            PlanetQuality qualityCache = _cached;
            if (qualityCache != null && _cachedPlanetId == planetId && _cachedGeneration == _generation)
            {
                return qualityCache;
            }
            PlanetQuality result;
            // A missing planet leaves result null. That null is still stored in the thread cache,
            // but the fast path ignores a null cache, so a later lookup checks the dictionary
            // again.
            planets.TryGetValue(planetId, out result);
            _cachedPlanetId = planetId;
            _cachedGeneration = _generation;
            _cached = result;
            return result;
        }

        /// <summary>
        /// Never returns null. Under contention, GetOrAdd may build more than one PlanetQuality,
        /// but the dictionary keeps only one, and that one is returned and cached.
        /// </summary>
        public static PlanetQuality GetOrCreate(int planetId)
        {
            // Get()과 같은 스레드별 조회 캐시를 우선 확인한다.
            PlanetQuality qualityCache = _cached;
            if (qualityCache != null && _cachedPlanetId == planetId && _cachedGeneration == _generation)
            {
                return qualityCache;
            }
            PlanetQuality quality = planets.GetOrAdd(planetId, (int _) => CreatePlanetQuality(planetId));
            _cachedPlanetId = planetId;
            _cachedGeneration = _generation;
            _cached = quality;
            return quality;
        }

        private static PlanetQuality CreatePlanetQuality(int planetId)
        {
            return new PlanetQuality { planetId = planetId };
        }

        /// <summary>
        /// Does nothing for a null quality, so callers can pass the result of Get without checking
        /// it first.
        /// </summary>
        public static void EnsureCapacity(PlanetQuality quality, int capacity)
        {
            if (quality == null)
            {
                return;
            }
            quality.EnsureCapacity(capacity);
        }

        /// <summary>
        /// Drops the planet's arrays and its filter table. Recycler points and prebuild levels are
        /// kept. The generation bump comes after the removal, so a thread that had this planet
        /// cached looks it up again and gets null.
        /// </summary>
        public static void RemovePlanet(int planetId)
        {
            planets.TryRemove(planetId, out _);
            ClearFiltersForPlanet(planetId);
            InvalidateCache();
        }

        /// <summary>
        /// Clears planets, prebuild levels and filters, but not recycler points, which
        /// ClearAllRecyclers clears separately.
        /// </summary>
        public static void ClearAll()
        {
            planets.Clear();
            prebuildInc.Clear();
            ClearAllFilters();
            InvalidateCache();
        }

        /// <summary>
        /// An unknown planet, a negative id or an id past the array all read as level 0, so callers
        /// treat missing data as an entity with no quality.
        /// </summary>
        public static byte GetBuildingInc(int planetId, int entityId)
        {
            PlanetQuality quality = Get(planetId);
            if (quality == null || entityId < 0 || entityId >= quality.buildingInc.Length) return 0;
            return quality.buildingInc[entityId];
        }

        /// <summary>
        /// Creates the planet entry and grows its arrays as a side effect. Levels above 10 are
        /// stored as 10, so passing 14 stores 10. The change event fires even when the stored value
        /// did not change.
        /// </summary>
        public static void SetBuildingInc(int planetId, int entityId, byte inc)
        {
            if (entityId < 0 || entityId > MaxEntityId)
            {
                return;
            }

            PlanetQuality quality = GetOrCreate(planetId);
            quality.EnsureCapacity(entityId + 1);
            quality.buildingInc[entityId] = inc > QualityMath.IncPerItemMax ? (byte)QualityMath.IncPerItemMax : inc;
            // 구독자에게 설치 레벨 변경을 통지한다.
            Action<int, int> changed = BuildingIncChanged;
            if (changed != null) changed(planetId, entityId);
        }

        /// <summary>
        /// Returns -1 when no level has been recorded, the same value ClearEntity writes back.
        /// </summary>
        public static short GetInputLevel(int planetId, int entityId)
        {
            PlanetQuality quality = Get(planetId);
            if (quality == null || entityId < 0 || entityId >= quality.inputLevel.Length) return -1;
            return quality.inputLevel[entityId];
        }

        /// <summary>
        /// Stores the level exactly as given, with no clamping.
        /// </summary>
        public static void SetInputLevel(int planetId, int entityId, short level)
        {
            if (entityId < 0 || entityId > MaxEntityId) return;
            PlanetQuality quality = GetOrCreate(planetId);
            quality.EnsureCapacity(entityId + 1);
            quality.inputLevel[entityId] = level;
        }

        /// <summary>
        /// A non-positive productCount is ignored, but incPoints is passed on unchecked. The arrays
        /// are grown before the lock is taken, and the read, merge and write of the point and count
        /// pair then happen under SyncRoot, so no concurrent take sees half of an update.
        /// </summary>
        public static void AddPool(int planetId, int entityId, int incPoints, int productCount)
        {
            if (entityId < 0 || entityId > MaxEntityId || productCount <= 0) return;

            PlanetQuality quality = GetOrCreate(planetId);
            quality.EnsureCapacity(entityId + 1);
            lock (quality.SyncRoot)
            {
                // 풀 합산 규칙은 QualityMath.AddPool 이 소유한다.
                QualityMath.AddPool(quality.poolInc[entityId], quality.poolCount[entityId],
                    incPoints, productCount, out int newIncPoints, out int newCount);
                quality.poolInc[entityId] = newIncPoints;
                quality.poolCount[entityId] = newCount;
            }
        }

        /// <summary>
        /// Uses Get rather than GetOrCreate, so an unknown planet returns 0 without creating
        /// anything. QualityMath.TakeOne gets the pool and a per-item cap of 10, and the remaining
        /// points and count it reports replace the pool in the same lock.
        /// </summary>
        public static int TakeOneProductInc(int planetId, int entityId)
        {
            PlanetQuality quality = Get(planetId);
            if (quality == null || entityId < 0 || entityId >= quality.poolCount.Length) return 0;

            lock (quality.SyncRoot)
            {
                // 소비 규칙은 QualityMath.TakeOne 이 소유한다.
                int taken = QualityMath.TakeOne(quality.poolInc[entityId], quality.poolCount[entityId],
                    QualityMath.IncPerItemMax, out int remainingPoints, out int remainingCount);
                quality.poolInc[entityId] = remainingPoints;
                quality.poolCount[entityId] = remainingCount;
                return taken;
            }
        }

        public static int TakeProductInc(int planetId, int entityId, int count)
        {
            // 하한 없는 소비. entityId·count 유효성은 TakeProductIncAbove가 검증한다.
            return TakeProductIncAbove(planetId, entityId, count, 0);
        }

        /// <summary>
        /// count and the id are checked before any lookup, and an unknown planet returns 0 without
        /// creating a table. The array lengths are checked again inside the lock, against the
        /// arrays the planet holds at that moment. QualityMath.TakeStackAbove receives the per-item
        /// minimum and the cap 10, and its remainders are written back.
        /// </summary>
        public static int TakeProductIncAbove(int planetId, int entityId, int count, int minPerItem)
        {
            if (entityId < 0 || entityId > MaxEntityId || count <= 0) return 0;
            PlanetQuality quality = Get(planetId);
            if (quality == null) return 0;

            lock (quality.SyncRoot)
            {
                if (entityId >= quality.poolInc.Length || entityId >= quality.poolCount.Length) return 0;
                // 소비 공식·검증은 QualityMath.TakeStackAbove 가 단일 소유한다.
                int totalPoints = QualityMath.TakeStackAbove(quality.poolInc[entityId], quality.poolCount[entityId],
                    count, minPerItem, QualityMath.IncPerItemMax, out int remainingPoints, out int remainingCount);
                quality.poolInc[entityId] = remainingPoints;
                quality.poolCount[entityId] = remainingCount;
                return totalPoints;
            }
        }

        /// <summary>
        /// The read happens under SyncRoot, so it waits for any AddPool or take that is running on
        /// the same planet.
        /// </summary>
        public static int GetPoolInc(int planetId, int entityId)
        {
            PlanetQuality quality = Get(planetId);
            if (quality == null || entityId < 0 || entityId >= quality.poolInc.Length) return 0;
            lock (quality.SyncRoot) return quality.poolInc[entityId];
        }

        public static int GetPoolCount(int planetId, int entityId)
        {
            PlanetQuality quality = Get(planetId);
            if (quality == null || entityId < 0 || entityId >= quality.poolCount.Length) return 0;
            lock (quality.SyncRoot) return quality.poolCount[entityId];
        }

        /// <summary>
        /// Returns -1 when nothing was recorded, for a bad slot, or when the index is past the
        /// array. Entity 5, slot 2 reads index 22.
        /// </summary>
        public static int GetPrevProduced(int planetId, int entityId, int slot)
        {
            PlanetQuality quality = Get(planetId);
            if (quality == null || entityId < 0 || slot < 0 || slot >= ProducedSlots) return -1;
            int index = entityId * ProducedSlots + slot;
            if (index >= quality.prevProduced.Length) return -1;
            return quality.prevProduced[index];
        }

        /// <summary>
        /// After the arrays are grown, a write whose index still falls past prevProduced is dropped
        /// without a message.
        /// </summary>
        public static void SetPrevProduced(int planetId, int entityId, int slot, int value)
        {
            if (entityId < 0 || entityId > MaxEntityId || slot < 0 || slot >= ProducedSlots) return;
            PlanetQuality quality = GetOrCreate(planetId);
            quality.EnsureCapacity(entityId + 1);
            int index = entityId * ProducedSlots + slot;
            if (index < quality.prevProduced.Length) quality.prevProduced[index] = value;
        }

        // 이 엔티티에서 물품이 pick으로 빠져나간 횟수를 기록한다(상한 int.MaxValue).
        public static void NoteProductPicked(int planetId, int entityId)
        {
            if (entityId < 0 || entityId > MaxEntityId) return;
            PlanetQuality quality = GetOrCreate(planetId);
            quality.EnsureCapacity(entityId + 1);
            lock (quality.SyncRoot)
            {
                // The length is checked again under the lock. The count stops at int.MaxValue
                // instead of wrapping to a negative value.
                if (entityId < quality.pickedSinceTick.Length && quality.pickedSinceTick[entityId] < int.MaxValue)
                    quality.pickedSinceTick[entityId]++;
            }
        }

        /// <summary>
        /// The read and the reset happen under one lock, so a pick that lands between them is not
        /// lost. After three picks the call returns 3, and an immediate second call returns 0.
        /// </summary>
        public static int ConsumeProductPicked(int planetId, int entityId)
        {
            PlanetQuality quality = Get(planetId);
            if (quality == null || entityId < 0 || entityId >= quality.pickedSinceTick.Length) return 0;
            lock (quality.SyncRoot)
            {
                int consumed = quality.pickedSinceTick[entityId];
                quality.pickedSinceTick[entityId] = 0;
                return consumed;
            }
        }

        /// <summary>
        /// Like the input level, -1 means no pending level, and that is also the result for an
        /// unknown planet or id.
        /// </summary>
        public static short GetPendingLevel(int planetId, int entityId)
        {
            PlanetQuality quality = Get(planetId);
            if (quality == null || entityId < 0 || entityId >= quality.pendingLevel.Length) return -1;
            return quality.pendingLevel[entityId];
        }

        public static void SetPendingLevel(int planetId, int entityId, short level)
        {
            if (entityId < 0 || entityId > MaxEntityId) return;
            PlanetQuality quality = GetOrCreate(planetId);
            quality.EnsureCapacity(entityId + 1);
            quality.pendingLevel[entityId] = level;
        }

        /// <summary>
        /// A byte flag where 0 means not set. Missing planets and ids read as 0.
        /// </summary>
        public static byte GetWasReplicating(int planetId, int entityId)
        {
            PlanetQuality quality = Get(planetId);
            if (quality == null || entityId < 0 || entityId >= quality.wasReplicating.Length) return 0;
            return quality.wasReplicating[entityId];
        }

        public static void SetWasReplicating(int planetId, int entityId, byte value)
        {
            if (entityId < 0 || entityId > MaxEntityId) return;
            PlanetQuality quality = GetOrCreate(planetId);
            quality.EnsureCapacity(entityId + 1);
            quality.wasReplicating[entityId] = value;
        }

        /// <summary>
        /// Non-positive prebuild ids are ignored. A non-positive level removes the entry instead of
        /// storing 0, and TakePrebuildInc returns 0 in both cases. Levels above 10 are stored as
        /// 10. The dictionary is not locked.
        /// </summary>
        public static void SetPrebuildInc(int prebuildId, int perItem)
        {
            if (prebuildId <= 0) return;
            if (perItem <= 0)
            {
                prebuildInc.Remove(prebuildId);
                return;
            }
            if (perItem > QualityMath.IncPerItemMax) perItem = QualityMath.IncPerItemMax;
            prebuildInc[prebuildId] = (byte)perItem;
        }

        /// <summary>
        /// Taking the level removes the entry, so each prebuild level is handed out once and a
        /// second call returns 0.
        /// </summary>
        public static int TakePrebuildInc(int prebuildId)
        {
            if (prebuildId <= 0) return 0;
            if (!prebuildInc.TryGetValue(prebuildId, out byte value)) return 0;
            prebuildInc.Remove(prebuildId);
            return value;
        }

        public static void ClearPrebuild(int prebuildId)
        {
            if (prebuildId <= 0) return;
            prebuildInc.Remove(prebuildId);
        }

        /// <summary>
        /// Unlike the overload that takes a PlanetQuality, this one creates the planet entry. A
        /// non-positive capacity returns before any entry is created.
        /// </summary>
        public static void EnsureCapacity(int planetId, int capacity)
        {
            if (capacity <= 0) return;
            PlanetQuality quality = GetOrCreate(planetId);
            quality.EnsureCapacity(capacity);
        }

        /// <summary>
        /// Overwrites the pool directly, without the QualityMath merge and without taking SyncRoot.
        /// Negative inputs are stored as 0.
        /// </summary>
        public static void SetPool(int planetId, int entityId, int poolInc, int poolCount)
        {
            if (entityId < 0 || entityId > MaxEntityId) return;
            PlanetQuality quality = GetOrCreate(planetId);
            quality.EnsureCapacity(entityId + 1);
            quality.poolInc[entityId] = poolInc < 0 ? 0 : poolInc;
            quality.poolCount[entityId] = poolCount < 0 ? 0 : poolCount;
        }

        // 채굴기에서 나오는 광물 1개의 품질 레벨을 결정한다.
        public static int MinerOutputInc(PlanetFactory factory, int entityId)
        {
            try
            {
                // When the master switch is off or there is no planet, this returns 0 without
                // rolling, so the diagnostic counters see nothing.
                if (!QualityConfig.Enabled.Value || factory == null || factory.planet == null) return 0;
                int planetId = factory.planet.id;

                int inc = QualityRules.RollMinerQuality(planetId, entityId);
                // 실제 호출(entityId·결과 레벨)을 진단 카운터에 기록한다.
                Diag.Probes.RecordMinerCall(entityId, inc);
                if (inc <= 0) return inc;
                Diag.Probes.RecordMinerHit(entityId, inc);
                return inc;
            }
            catch (Exception ex)
            {
                // Any exception is reported once under this key, and the ore gets level 0.
                QualityEnv.WarnOnce("miner.roll", ex);
                return 0;
            }
        }

        // 채굴기 수집 전송분의 품질 레벨을 결정한다. 전송 수량이 없으면 0이다.
        public static int MinerCollectorIncLevel(PlanetFactory factory, int entityId, int transferCount)
        {
            try
            {
                if (!QualityConfig.Enabled.Value || factory == null || factory.planet == null
                    || entityId <= 0 || transferCount <= 0) return 0;
                int inc = QualityRules.RollMinerQuality(factory.planet.id, entityId);
                Diag.Probes.RecordMinerCall(entityId, inc);
                if (inc <= 0) return inc;
                Diag.Probes.RecordMinerHit(entityId, inc);
                return inc;
            }
            catch (Exception ex)
            {
                QualityEnv.WarnOnce("miner.collector.roll", ex);
                return 0;
            }
        }

        /// <summary>
        /// Resets the entity to its empty values: -1 for the input and pending levels and the
        /// produced slots, and 0 elsewhere. It also removes its filter rules. When the planet has
        /// no PlanetQuality it returns early, so its filter rules are not cleared either. Recycler
        /// points and prebuild levels are not touched.
        /// </summary>
        public static void ClearEntity(int planetId, int entityId)
        {
            PlanetQuality quality = Get(planetId);
            if (quality == null || entityId < 0) return;
            if (entityId < quality.inputLevel.Length) quality.inputLevel[entityId] = -1;
            if (entityId < quality.pendingLevel.Length) quality.pendingLevel[entityId] = -1;
            if (entityId < quality.wasReplicating.Length) quality.wasReplicating[entityId] = 0;
            if (entityId < quality.buildingInc.Length) quality.buildingInc[entityId] = 0;
            if (entityId < quality.storageBase.Length) quality.storageBase[entityId] = 0;
            ClearFilterEntity(planetId, entityId);
            // poolInc and poolCount are grown together, so one length check covers both writes.
            if (entityId < quality.poolCount.Length)
            {
                quality.poolInc[entityId] = 0;
                quality.poolCount[entityId] = 0;
            }
            if (entityId < quality.pickedSinceTick.Length) quality.pickedSinceTick[entityId] = 0;
            // Entity 7 resets prevProduced indices 28 to 31. Only the first index is checked
            // against the array length.
            int producedBase = entityId * ProducedSlots;
            if (producedBase < quality.prevProduced.Length)
            {
                for (int slot = 0; slot < ProducedSlots; slot++)
                    quality.prevProduced[producedBase + slot] = -1;
            }
        }

        // 건물 해체 시 반환 아이템에 실을 증산 점수를 이 엔티티의 설치 레벨에서 환산한다.
        public static int DismantleInc(PlanetFactory factory, int entityId)
        {
            try
            {
                // The GiveDismantleInc entry is checked for null before it is read, so a missing
                // setting turns the feature off instead of throwing.
                if (!QualityConfig.Enabled.Value || QualityConfig.GiveDismantleInc == null || !QualityConfig.GiveDismantleInc.Value) return 0;
                if (factory == null || factory.planet == null || entityId <= 0) return 0;
                int planetId = factory.planet.id;
                if (planetId < 0) return 0;
                // An entity with no recorded level reads 0 points, and
                // QualityMath.DismantleIncFrom gets that value together with the cap 10.
                byte points = GetBuildingInc(planetId, entityId);
                // 환산 규칙은 QualityMath.DismantleIncFrom 이 소유한다.
                int inc = QualityMath.DismantleIncFrom(points, QualityMath.IncPerItemMax, true);
                // Logs only positive results while DebugProbes is on, and at most 20 times.
                if (inc > 0 && QualityConfig.DebugProbes.Value && _dismantleDebugLogged < 20)
                {
                    _dismantleDebugLogged++;
                    if (Plugin.Log != null) Plugin.Log.LogInfo($"[QSystem][dismantle] inc returned eid={entityId} points={points} inc={inc}");
                }
                return inc;
            }
            catch (Exception ex)
            {
                QualityEnv.WarnOnce("dismantle.inc", ex);
                return 0;
            }
        }

        // 성능 보너스의 효과 배율. 기능 설정과 마스터 on/off(Enabled)가 모두 켜져야 하며,
        // 예외·설정 누락 시 배율 1.0이다.
        public static float LabSpeedFactor(int planetId, int entityId) => FeatureFactor(planetId, entityId,
            QualityConfig.LabSpeedBonus != null && QualityConfig.LabSpeedBonus.Value);
        public static float TurretFireFactor(int planetId, int entityId) => FeatureFactor(planetId, entityId,
            QualityConfig.TurretFireRateBonus != null && QualityConfig.TurretFireRateBonus.Value);
        public static float PowerGenFactor(int planetId, int entityId) => FeatureFactor(planetId, entityId,
            QualityConfig.PowerGenBonus != null && QualityConfig.PowerGenBonus.Value);
        public static float LauncherSpeedFactor(int planetId, int entityId) => FeatureFactor(planetId, entityId,
            QualityConfig.LauncherSpeedBonus != null && QualityConfig.LauncherSpeedBonus.Value);

        public static float PowerRangeFactor(int planetId, int entityId) => FeatureFactor(planetId, entityId,
            QualityConfig.PowerRangeBonus != null && QualityConfig.PowerRangeBonus.Value);

        /// <summary>
        /// The enabled flag is checked here first and then passed on to
        /// QualityMath.FeatureFactorFrom together with the curve mode and the clamped speed
        /// settings. A negative id, a missing level or any exception gives 1, the neutral
        /// multiplier, and no warning is logged.
        /// </summary>
        private static float FeatureFactor(int planetId, int entityId, bool enabled)
        {
            try
            {
                if (!enabled || QualityConfig.Enabled == null || !QualityConfig.Enabled.Value) return 1f;
                if (planetId < 0 || entityId < 0) return 1f;
                return QualityMath.FeatureFactorFrom(GetBuildingInc(planetId, entityId), enabled,
                    QualityConfig.SpeedBonusIsCurve, QualityConfig.SpeedPerPointClamped,
                    QualityConfig.MaxSpeedBonusClamped);
            }
            catch (Exception) { return 1f; }
        }

        // 분사기가 뿌리는 증산 점수를 분사기 레벨에 따라 증폭한다.
        // inc<=0이거나 마스터·분사기 설정이 꺼져 있으면 원래 값을 그대로 돌려준다.
        public static int SprayBonusPoints(int sprayedInc, int entityId)
        {
            // 산식은 QualityMath.SprayBonus 가 단일 소유한다.
            try
            {
                // A non-positive spray or entity id skips the bonus and returns the input as it
                // is.
                if (sprayedInc <= 0 || entityId < 0) return sprayedInc;
                if (QualityConfig.Enabled == null || !QualityConfig.Enabled.Value
                    || QualityConfig.SprayerIncBonus == null || !QualityConfig.SprayerIncBonus.Value)
                {
                    return sprayedInc;
                }
                // The sprayer's level is looked up on the planet QualityEnv reports as current,
                // because no planet is passed in. With no current planet the input is returned
                // unchanged.
                int planetId = QualityEnv.CurrentPlanetId;
                if (planetId < 0) return sprayedInc;
                int points = GetBuildingInc(planetId, entityId);
                // QualityMath.SprayBonus gets the sprayed points, the sprayer's level,
                // QualityRules.RollPercent and the cap 10. Sprayer then records both the input
                // and the result.
                int result = QualityMath.SprayBonus(sprayedInc, points,
                    QualityRules.RollPercent, QualityMath.IncPerItemMax);
                Patches.Sprayer.NoteSpray(sprayedInc, result);
                return result;
            }
            catch (Exception) { return sprayedInc; }
        }

        // 분류탑 산출물 1개의 레벨을 입력 유체 레벨로 굴려 정하고 엔티티 풀에 넣는다.
        public static int FractionatorProduceInc(PlanetFactory factory, int entityId, int fluidInputInc, int fluidInputCount)
        {
            try
            {
                // The planet comes from factory.planetId here, while the miner helpers read
                // factory.planet.id.
                if (!QualityConfig.Enabled.Value || factory == null || entityId < 0) return 0;
                int planetId = factory.planetId;
                if (planetId < 0) return 0;
                // The fluid's total points and count are reduced to one input level, with
                // QualityConfig.MaxLevel as the limit, before the cycle roll.
                int inputLevel = QualityMath.FractionatorInputLevel(fluidInputInc, fluidInputCount, QualityConfig.MaxLevel);
                int level = QualityRules.RollCycleQuality(planetId, entityId, inputLevel, false);
                // The rolled level goes into the entity's pool as one product, even when it is 0,
                // so TryInsertFractionatorProduct later takes it from the pool.
                AddPool(planetId, entityId, level, 1);
                return level;
            }
            catch (Exception ex)
            {
                QualityEnv.WarnOnce("fractionator.produce", ex);
                return 0;
            }
        }

        // 분류탑 산출물을 풀의 레벨을 실어 벨트에 넣는다. 넣지 못하면 꺼낸 레벨을 풀에 되돌린다.
        public static bool TryInsertFractionatorProduct(CargoTraffic traffic, int beltId, int productId, PlanetFactory factory, int entityId)
        {
            if (traffic == null) return false;
            bool taken = false;
            int planetId = -1;
            int inc = 0;
            try
            {
                if (!QualityConfig.Enabled.Value || factory == null || entityId < 0)
                    return traffic.TryInsertItemAtHead(beltId, productId, 1, 0);
                planetId = factory.planetId;
                if (planetId < 0)
                    return traffic.TryInsertItemAtHead(beltId, productId, 1, 0);
                taken = GetPoolCount(planetId, entityId) > 0;
                inc = TakeOneProductInc(planetId, entityId);
                // The level taken from the pool is carried on the belt item. If the insert fails,
                // the product taken goes back into the pool with its level, level 0 too, so a full
                // belt loses no quality and no product.
                bool inserted = traffic.TryInsertItemAtHead(beltId, productId, 1, (byte)inc);
                if (!inserted && taken) AddPool(planetId, entityId, inc, 1);
                return inserted;
            }
            catch (Exception ex)
            {
                if (taken)
                {
                    // The refund may itself throw, and that exception is swallowed, so the warning
                    // below is still logged and false is returned.
                    try { AddPool(planetId, entityId, inc, 1); }
                    catch (Exception) { }
                }
                QualityEnv.WarnOnce("fractionator.ship", ex);
                return false;
            }
        }

        /// <summary>
        /// Zeroes the pool without taking SyncRoot. An unknown planet or an id past the array does
        /// nothing.
        /// </summary>
        public static void ClearPool(int planetId, int entityId)
        {
            PlanetQuality quality = Get(planetId);
            if (quality == null || entityId < 0 || entityId >= quality.poolCount.Length) return;
            quality.poolInc[entityId] = 0;
            quality.poolCount[entityId] = 0;
        }

        /// <summary>
        /// True only when the item's proto exists and has CanBuild set. A missing table, an id of 0
        /// or less, or any exception gives false.
        /// </summary>
        public static bool IsBuildingItem(int itemId)
        {
            if (itemId <= 0) return false;
            try
            {
                ItemProtoSet items = LDB.items;
                if (items == null) return false;
                ItemProto proto = items.Select(itemId);
                return proto != null && proto.CanBuild;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Counts the item protos with CanBuild set. A missing table or an exception gives 0.
        /// </summary>
        public static int CountBuildingItems()
        {
            try
            {
                ItemProtoSet items = LDB.items;
                ItemProto[] protos = items == null ? null : items.dataArray;
                if (protos == null) return 0;
                int count = 0;
                for (int i = 0; i < protos.Length; i++)
                {
                    if (protos[i] != null && protos[i].CanBuild) count++;
                }
                return count;
            }
            catch (Exception) { return 0; }
        }

        // 품질이 다른 스택과 섞이지 않도록, 스택을 공유할 수 있는 칸에만 합치고
        // 남은 수량은 빈 칸에 넣는다. 넣은 수량을 돌려주고 남은 증산 점수는 remainInc로 알린다.
        public static int AddIsolatedStacked(StorageComponent storage, int itemId, int count, int inc, out int remainInc)
        {
            remainInc = inc;
            if (storage == null || itemId <= 0 || count <= 0) return 0;
            StorageComponent.GRID[] grids = storage.grids;
            if (grids == null) return 0;
            int size = storage.size;
            if (size > grids.Length) size = grids.Length;
            if (size <= 0) return 0;

            int remaining = count;
            int remainingInc = inc;
            int stackSize = 0;
            int skippedGrids = 0;

            for (int i = 0; i < size && remaining > 0; i++)
            {
                if (grids[i].itemId != itemId) continue;
                // SharesStack gets the grid's current contents and the batch's original count and
                // inc, not what is still left to place. Grids it rejects, and full grids, are
                // counted in skippedGrids, and that count is used only for the log.
                if (!QualityMath.SharesStack(itemId, grids[i].itemId, grids[i].count, grids[i].inc, count, inc, true, true)
                    || !MergeIntoGrid(ref grids[i], ref stackSize, ref remaining, ref remainingInc))
                {
                    skippedGrids++;
                }
            }

            if (remaining > 0)
            {
                for (int i = 0; i < size && remaining > 0; i++)
                {
                    if (grids[i].itemId == 0 && (grids[i].filter == 0 || grids[i].filter == itemId))
                    {
                        // The stack size is looked up only when no earlier grid has set it. A grid
                        // filtered to this item keeps its own stackSize; one filtered to another
                        // item is left empty.
                        if (stackSize == 0) stackSize = StackSizeOf(itemId);
                        grids[i].itemId = itemId;
                        if (grids[i].filter == 0) grids[i].stackSize = stackSize;
                    }
                    if (grids[i].itemId != itemId) continue;
                    if (!QualityMath.SharesStack(itemId, grids[i].itemId, grids[i].count, grids[i].inc, count, inc, true, true)
                        || !MergeIntoGrid(ref grids[i], ref stackSize, ref remaining, ref remainingInc))
                    {
                        skippedGrids++;
                    }
                }
            }

            // The storage's search hints are reset and listeners are notified only when at least
            // one item was placed. remainInc then reports the points that stayed with the unplaced
            // items.
            int added = count - remaining;
            if (added > 0)
            {
                storage.searchStart = 0;
                storage.lastEmptyItem = -1;
                storage.NotifyStorageChange();
                LogIsolationSplit(itemId, inc, skippedGrids, ContainerLabel(storage));
            }
            remainInc = remainingInc;
            return added;
        }

        /// <summary>
        /// Returns false for a full grid, which the caller counts as skipped. The first grid's
        /// stackSize is then reused for every later grid, including empty grids claimed in the
        /// second pass. When everything fits, all the remaining points move too. Otherwise the grid
        /// is filled to stackSize, and QualityMath.SplitInc gets space and the remaining counters
        /// by reference and returns the points for this grid. With stackSize 100 and 80 already in
        /// the grid, space is 20.
        /// </summary>
        private static bool MergeIntoGrid(ref StorageComponent.GRID grid, ref int stackSize, ref int remaining, ref int remainingInc)
        {
            if (stackSize == 0) stackSize = grid.stackSize;
            int space = stackSize - grid.count;
            if (space <= 0) return false;
            if (remaining <= space)
            {
                grid.count += remaining;
                grid.inc += remainingInc;
                remaining = 0;
                remainingInc = 0;
                return true;
            }
            grid.count = stackSize;
            grid.inc += QualityMath.SplitInc(ref remaining, ref remainingInc, space);
            return true;
        }

        /// <summary>
        /// Reads the game's per-item stack table. An id outside the table, a non-positive entry or
        /// an exception falls back to 1000.
        /// </summary>
        private static int StackSizeOf(int itemId)
        {
            try
            {
                int[] stackCounts = StorageComponent.itemStackCount;
                if (stackCounts != null && itemId > 0 && itemId < stackCounts.Length && stackCounts[itemId] > 0)
                    return stackCounts[itemId];
            }
            catch (Exception) { }
            return 1000;
        }

        /// <summary>
        /// Gives "player" for the player inventory, otherwise the storage type name. It is used
        /// only in the isolation log line.
        /// </summary>
        private static string ContainerLabel(StorageComponent storage)
        {
            try
            {
                return storage.isPlayerInventory ? "player" : storage.type.ToString();
            }
            catch (Exception) { return "unknown"; }
        }

        private static void LogIsolationSplit(int itemId, int inc, int skippedGrids, string container)
        {
            // The skip count and the 20-line limit are checked before the config is read. The
            // counter goes up only when a line is actually written.
            if (skippedGrids <= 0 || _isolationDebugCount >= 20) return;
            try
            {
                if (!QualityConfig.DebugProbes.Value || Plugin.Log == null) return;
                _isolationDebugCount++;
                Plugin.Log.LogInfo($"[QSystem][isolation] split item={itemId} inc={inc} grids={skippedGrids} container={container}");
            }
            catch (Exception) { }
        }

        // 설치 레벨이 minLevel 이상인 엔티티 id를 모은다(entityIds는 비운 뒤 채운다).
        public static int CollectFullQualityEntities(int planetId, int minLevel, List<int> entityIds)
        {
            if (entityIds == null) return 0;
            entityIds.Clear();
            try
            {
                PlanetQuality quality = Get(planetId);
                if (quality == null || quality.buildingInc == null) return 0;
                // A threshold of zero or less leaves the list empty instead of matching every
                // entity.
                if (minLevel <= 0) return 0;
                byte[] levels = quality.buildingInc;
                // The scan starts at 1, so entity id 0 is never collected. If an exception is
                // thrown midway, the ids found so far stay in the list and their count is
                // returned.
                for (int entityId = 1; entityId < levels.Length; entityId++)
                {
                    if (levels[entityId] >= minLevel) entityIds.Add(entityId);
                }
            }
            catch (Exception ex)
            {
                QualityEnv.WarnOnce("outline.collect", ex);
            }
            return entityIds.Count;
        }

        /// <summary>
        /// The filter tables share the same ceiling as the per-planet arrays, but they accept only
        /// ids strictly below it.
        /// </summary>
        internal const int FilterMaxEntityId = MaxEntityId;
        public static readonly ConcurrentDictionary<int, PlanetQuality> planets = new ConcurrentDictionary<int, PlanetQuality>();
        // 프리빌드 id별 레벨. 건설 확정·파기 때 정리한다.
        public static readonly Dictionary<int, byte> prebuildInc = new Dictionary<int, byte>();

        // ---------------- 스플리터 품질 필터 + 분류기 최소 레벨 ----------------
        // "엔티티 인덱스 → 품질 필터 규칙"만 기록하는 별도 플랫 테이블을 행성별로 둔다.
        // 대상 건물은 스플리터·분류기다.
        internal sealed class PlanetFilterTable
        {
            // 스플리터 = entityId*4 + 포트 슬롯, 분류기 = entityId, 0=필터 없음.
            internal int[] splitterRules = new int[0];
            /// <summary>
            /// One byte per entity for the sorter's minimum level. The two counts hold the number
            /// of non-zero splitter slots and sorter bytes, and only the static setters update
            /// them.
            /// </summary>
            internal byte[] sorterMin = new byte[0];
            internal int splitterRuleCount;
            internal int sorterRuleCount;
            /// <summary>
            /// Capacity counts entities, not slots, so splitterRules holds capacity * 4 ints.
            /// </summary>
            internal int capacity;

            /// <summary>
            /// Grows to at least 64 entities and then doubles, up to FilterMaxEntityId. Entity 100
            /// needs 101, so 64 becomes 128. The setters pass only ids below the ceiling, and
            /// doubling from 64 reaches exactly the ceiling, so the needed size always fits. The
            /// old rules are copied to the front of the new arrays.
            /// </summary>
            internal void EnsureCapacity(int entityId)
            {
                int needed = entityId + 1;
                if (needed <= capacity) return;
                int newCapacity = capacity < 64 ? 64 : capacity;
                while (newCapacity < needed) newCapacity *= 2;
                if (newCapacity > FilterMaxEntityId) newCapacity = FilterMaxEntityId;
                if (newCapacity <= capacity) return;

                int[] newSplitter = new int[newCapacity * QualityMath.SplitterPortCount];
                byte[] newSorter = new byte[newCapacity];
                if (splitterRules.Length > 0) Array.Copy(splitterRules, newSplitter, splitterRules.Length);
                if (sorterMin.Length > 0) Array.Copy(sorterMin, newSorter, sorterMin.Length);
                splitterRules = newSplitter;
                sorterMin = newSorter;
                capacity = newCapacity;
            }

            /// <summary>
            /// The index is computed first but used only after the range checks. Any out-of-range
            /// id or port reads as 0, meaning no rule.
            /// </summary>
            internal int GetSplitterRule(int entityId, int port)
            {
                int index = entityId * QualityMath.SplitterPortCount + port;
                if (entityId < 0 || port < 0 || port >= QualityMath.SplitterPortCount
                    || index >= splitterRules.Length) return 0;
                return splitterRules[index];
            }

            // 규칙이 하나라도 있으면 true, 모든 슬롯이 0이면 false다.
            internal bool HasAnySplitterRule(int entityId)
            {
                if (entityId < 0) return false;
                int baseIndex = entityId * QualityMath.SplitterPortCount;
                if (baseIndex + QualityMath.SplitterPortCount > splitterRules.Length) return false;
                for (int port = 0; port < QualityMath.SplitterPortCount; port++)
                {
                    if (splitterRules[baseIndex + port] != 0) return true;
                }
                return false;
            }

            /// <summary>
            /// Ids past the array read as 0, meaning no minimum.
            /// </summary>
            internal int GetSorterMin(int entityId)
            {
                if (entityId < 0 || entityId >= sorterMin.Length) return 0;
                return sorterMin[entityId];
            }

            internal int EntityCapacity { get { return capacity; } }
        }

        /// <summary>
        /// A plain Dictionary, not locked. filterEpoch goes up after every change, so the thread
        /// caches in FiltersForRead do not keep serving a stale table.
        /// </summary>
        private static readonly Dictionary<int, PlanetFilterTable> filterTables = new Dictionary<int, PlanetFilterTable>();

        // 테이블 내용 변경(읽기 캐시 무효화) 세대 카운터.
        private static int filterEpoch;

        // 전체 테이블의 총 규칙 수(0이면 핫패스에서 조회를 생략한다).
        private static int filterRuleTotal;
        // 최근 조회한 행성의 읽기 캐시(스레드 단위, 세대 무효화).
        [ThreadStatic] private static PlanetFilterTable cachedFilterTable;
        [ThreadStatic] private static int cachedFilterPlanetId;
        [ThreadStatic] private static int cachedFilterEpoch;

        // 읽기 전용 조회. 룰이 하나도 없는 경우 딕셔너리를 조회하지 않고 null을 반환하여
        // 핫패스 비용을 줄이며, 변경이 없으면 스레드별 캐시 결과를 재사용한다.
        internal static PlanetFilterTable FiltersForRead(int planetId)
        {
            if (filterRuleTotal <= 0) return null;
            if (cachedFilterTable != null && cachedFilterPlanetId == planetId && cachedFilterEpoch == filterEpoch)
                return cachedFilterTable;
            PlanetFilterTable table;
            filterTables.TryGetValue(planetId, out table);
            cachedFilterPlanetId = planetId;
            cachedFilterTable = table;
            cachedFilterEpoch = filterEpoch;
            return table;
        }

        internal static bool HasAnyFilterRules { get { return filterRuleTotal > 0; } }
        internal static int TotalFilterRuleCount { get { return filterRuleTotal; } }

        // 포트별 스플리터 규칙 조회(packed 값 정의는 QualityMath 참조).
        internal static int GetSplitterRule(int planetId, int entityId, int port)
        {
            PlanetFilterTable table;
            if (!filterTables.TryGetValue(planetId, out table) || table == null) return 0;
            return table.GetSplitterRule(entityId, port);
        }

        // 엔티티에 스플리터 규칙이 하나라도 있으면 true다. 모든 슬롯이 0이면 false다.
        internal static bool EntityHasSplitterRule(int planetId, int entityId)
        {
            PlanetFilterTable table;
            if (!filterTables.TryGetValue(planetId, out table) || table == null) return false;
            return table.HasAnySplitterRule(entityId);
        }

        // 행성의 스플리터 규칙 수.
        internal static int SplitterRuleCount(int planetId)
        {
            PlanetFilterTable table;
            if (!filterTables.TryGetValue(planetId, out table) || table == null) return 0;
            return table.splitterRuleCount;
        }

        // 스플리터 포트 규칙 설정. packed 0이면 규칙을 지운다.
        internal static void SetSplitterRule(int planetId, int entityId, int port, int packed)
        {
            if (entityId < 0 || entityId >= FilterMaxEntityId) return;
            if (port < 0 || port >= QualityMath.SplitterPortCount) return;
            int normalized = QualityMath.PackSplitterRule(QualityMath.SplitterRuleItem(packed), QualityMath.SplitterRuleMin(packed));
            PlanetFilterTable table = GetOrCreateFilterTable(planetId);
            table.EnsureCapacity(entityId);
            int index = entityId * QualityMath.SplitterPortCount + port;
            int old = table.splitterRules[index];
            if (old == normalized) return;
            table.splitterRules[index] = normalized;
            if (old == 0 && normalized != 0)
            {
                table.splitterRuleCount++;
                filterRuleTotal++;
            }
            else if (old != 0 && normalized == 0)
            {
                table.splitterRuleCount--;
                filterRuleTotal--;
            }
            TouchFilters();
            DropFilterTableIfEmpty(planetId, table);
        }

        // 스플리터의 모든 포트 규칙 지우기.
        internal static void ClearSplitterRules(int planetId, int entityId)
        {
            PlanetFilterTable table;
            if (!filterTables.TryGetValue(planetId, out table) || table == null) return;
            if (entityId < 0 || entityId * QualityMath.SplitterPortCount + QualityMath.SplitterPortCount > table.splitterRules.Length) return;
            int baseIndex = entityId * QualityMath.SplitterPortCount;
            for (int port = 0; port < QualityMath.SplitterPortCount; port++)
            {
                if (table.splitterRules[baseIndex + port] != 0)
                {
                    table.splitterRules[baseIndex + port] = 0;
                    table.splitterRuleCount--;
                    filterRuleTotal--;
                }
            }
            TouchFilters();
            DropFilterTableIfEmpty(planetId, table);
        }

        // 분류기 최소 레벨. 0은 규칙 없음이다.
        internal static int GetSorterMin(int planetId, int entityId)
        {
            PlanetFilterTable table;
            if (!filterTables.TryGetValue(planetId, out table) || table == null) return 0;
            return table.GetSorterMin(entityId);
        }

        internal static int SorterRuleCount(int planetId)
        {
            PlanetFilterTable table;
            if (!filterTables.TryGetValue(planetId, out table) || table == null) return 0;
            return table.sorterRuleCount;
        }

        // 최소 레벨 설정. 0이면 규칙을 지운다.
        internal static void SetSorterMin(int planetId, int entityId, int minPoints)
        {
            if (entityId < 0 || entityId >= FilterMaxEntityId) return;
            int normalized = QualityMath.ClampQualityPoints(minPoints);
            PlanetFilterTable table = GetOrCreateFilterTable(planetId);
            table.EnsureCapacity(entityId);
            int old = table.sorterMin[entityId];
            if (old == normalized) return;
            table.sorterMin[entityId] = (byte)normalized;
            if (old == 0 && normalized != 0)
            {
                table.sorterRuleCount++;
                filterRuleTotal++;
            }
            else if (old != 0 && normalized == 0)
            {
                table.sorterRuleCount--;
                filterRuleTotal--;
            }
            TouchFilters();
            DropFilterTableIfEmpty(planetId, table);
        }

        internal static void ClearSorterMin(int planetId, int entityId)
        {
            SetSorterMin(planetId, entityId, 0);
        }

        // 엔티티 제거 시 해당 엔티티의 필터 규칙을 모두 지운다.
        internal static void ClearFilterEntity(int planetId, int entityId)
        {
            ClearSplitterRules(planetId, entityId);
            ClearSorterMin(planetId, entityId);
        }

        // 행성 언로드 시 리셋.
        internal static void ClearFiltersForPlanet(int planetId)
        {
            PlanetFilterTable table;
            if (filterTables.TryGetValue(planetId, out table) && table != null)
            {
                filterRuleTotal -= table.splitterRuleCount;
                filterRuleTotal -= table.sorterRuleCount;
                if (filterRuleTotal < 0) filterRuleTotal = 0;
                filterTables.Remove(planetId);
                TouchFilters();
                if (cachedFilterPlanetId == planetId) cachedFilterTable = null;
            }
        }

        /// <summary>
        /// Resets the table, the total and this thread's cache. Other threads rely on the epoch
        /// bump.
        /// </summary>
        internal static void ClearAllFilters()
        {
            filterTables.Clear();
            filterRuleTotal = 0;
            cachedFilterTable = null;
            cachedFilterPlanetId = 0;
            TouchFilters();
        }

        // 저장 직렬화용 조회: 테이블이 없으면 null을 반환한다.
        internal static PlanetFilterTable FiltersForSave(int planetId)
        {
            PlanetFilterTable table;
            filterTables.TryGetValue(planetId, out table);
            return table;
        }

        // 규칙이 있는 행성 id 목록(정렬됨).
        internal static List<int> PlanetIdsWithRules()
        {
            List<int> result = new List<int>();
            foreach (KeyValuePair<int, PlanetFilterTable> kvp in filterTables)
            {
                PlanetFilterTable table = kvp.Value;
                if (table == null) continue;
                if (table.splitterRuleCount > 0 || table.sorterRuleCount > 0) result.Add(kvp.Key);
            }
            result.Sort();
            return result;
        }

        /// <summary>
        /// Creating a table bumps the epoch, so cached lookups that missed this planet are made
        /// again.
        /// </summary>
        private static PlanetFilterTable GetOrCreateFilterTable(int planetId)
        {
            PlanetFilterTable table;
            if (!filterTables.TryGetValue(planetId, out table) || table == null)
            {
                table = new PlanetFilterTable();
                filterTables[planetId] = table;
                TouchFilters();
            }
            return table;
        }

        private static void TouchFilters()
        {
            filterEpoch++;
        }

        /// <summary>
        /// Removes a planet's table once both of its counts reach 0, so PlanetIdsWithRules and
        /// FiltersForSave do not list empty planets.
        /// </summary>
        private static void DropFilterTableIfEmpty(int planetId, PlanetFilterTable table)
        {
            if (table.splitterRuleCount == 0 && table.sorterRuleCount == 0)
            {
                filterTables.Remove(planetId);
                TouchFilters();
            }
        }

        // ---------------- 재활용기 점수 ----------------
        // 행성 → (엔티티 → 상태). 모든 접근은 RecyclerSync 잠금 아래에서 한다.
        private static readonly Dictionary<int, Dictionary<int, RecyclerState>> RecyclersByPlanet = new Dictionary<int, Dictionary<int, RecyclerState>>();
        private static readonly object RecyclerSync = new object();

        /// <summary>
        /// The caller must already hold RecyclerSync. This creates the planet's map when it is
        /// missing.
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
        /// Rejects a negative planet, entity id 0 or less, and non-positive points.
        /// QualityRecyclerMath.MergePoints combines the new points with any stored ones, starting
        /// from a default state for a new entity, and the total is stored back and returned.
        /// </summary>
        public static int AddRecyclerPoints(int planetId, int entityId, int points)
        {
            if (planetId < 0 || entityId <= 0 || points <= 0) return 0;
            lock (RecyclerSync)
            {
                Dictionary<int, RecyclerState> map = GetOrCreateRecyclerMap(planetId);
                RecyclerState state;
                map.TryGetValue(entityId, out state);
                state.Points = QualityRecyclerMath.MergePoints(state.Points, points);
                map[entityId] = state;
                return state.Points;
            }
        }

        /// <summary>
        /// Takes the smaller of the request and what is stored: with 7 stored and 10 asked, 7 are
        /// returned. A state left at 0 is removed, and so is the planet's map once it is empty, so
        /// no empty maps are left behind.
        /// </summary>
        public static int TakeRecyclerPoints(int planetId, int entityId, int take)
        {
            if (planetId < 0 || entityId <= 0 || take <= 0) return 0;
            lock (RecyclerSync)
            {
                Dictionary<int, RecyclerState> map;
                if (!RecyclersByPlanet.TryGetValue(planetId, out map) || map == null) return 0;
                RecyclerState state;
                if (!map.TryGetValue(entityId, out state)) return 0;
                int taken = take < state.Points ? take : state.Points;
                if (taken <= 0) return 0;
                state.Points -= taken;
                if (state.Points <= 0)
                {
                    map.Remove(entityId);
                    if (map.Count == 0) RecyclersByPlanet.Remove(planetId);
                }
                else
                {
                    map[entityId] = state;
                }
                return taken;
            }
        }

        /// <summary>
        /// Setting 0 or less removes the entry. That path calls ClearRecyclerState, which takes the
        /// lock itself.
        /// </summary>
        public static void SetRecyclerPoints(int planetId, int entityId, int points)
        {
            if (planetId < 0 || entityId <= 0) return;
            if (points <= 0)
            {
                ClearRecyclerState(planetId, entityId);
                return;
            }
            lock (RecyclerSync)
            {
                Dictionary<int, RecyclerState> map = GetOrCreateRecyclerMap(planetId);
                RecyclerState state;
                map.TryGetValue(entityId, out state);
                state.Points = points;
                map[entityId] = state;
            }
        }

        /// <summary>
        /// Does not check the ids. Any missing planet or entity returns a default state.
        /// </summary>
        public static RecyclerState GetRecyclerState(int planetId, int entityId)
        {
            lock (RecyclerSync)
            {
                Dictionary<int, RecyclerState> map;
                if (!RecyclersByPlanet.TryGetValue(planetId, out map) || map == null) return default(RecyclerState);
                RecyclerState state;
                return map.TryGetValue(entityId, out state) ? state : default(RecyclerState);
            }
        }

        public static void ClearRecyclerState(int planetId, int entityId)
        {
            lock (RecyclerSync)
            {
                Dictionary<int, RecyclerState> map;
                if (!RecyclersByPlanet.TryGetValue(planetId, out map) || map == null) return;
                map.Remove(entityId);
                if (map.Count == 0) RecyclersByPlanet.Remove(planetId);
            }
        }

        public static bool HasRecyclerState(int planetId, int entityId)
        {
            lock (RecyclerSync)
            {
                Dictionary<int, RecyclerState> map;
                return RecyclersByPlanet.TryGetValue(planetId, out map) && map != null && map.ContainsKey(entityId);
            }
        }

        /// <summary>
        /// Returns a new list, so callers can iterate it while other threads change the recycler
        /// maps.
        /// </summary>
        public static List<int> RecyclerEntityIds(int planetId)
        {
            lock (RecyclerSync)
            {
                Dictionary<int, RecyclerState> map;
                if (!RecyclersByPlanet.TryGetValue(planetId, out map) || map == null) return new List<int>();
                return new List<int>(map.Keys);
            }
        }

        public static List<int> PlanetIdsWithRecyclers()
        {
            lock (RecyclerSync)
            {
                return new List<int>(RecyclersByPlanet.Keys);
            }
        }

        public static void ClearRecyclerPlanet(int planetId)
        {
            lock (RecyclerSync)
            {
                RecyclersByPlanet.Remove(planetId);
            }
        }

        public static void ClearAllRecyclers()
        {
            lock (RecyclerSync)
            {
                RecyclersByPlanet.Clear();
            }
        }

        /// <summary>
        /// Counts every entry but adds only positive point values to carriedPoints.
        /// </summary>
        public static void RecyclerStats(out int planetCount, out int entryCount, out int carriedPoints)
        {
            lock (RecyclerSync)
            {
                planetCount = RecyclersByPlanet.Count;
                entryCount = 0;
                carriedPoints = 0;
                foreach (KeyValuePair<int, Dictionary<int, RecyclerState>> planet in RecyclersByPlanet)
                {
                    if (planet.Value == null) continue;
                    foreach (KeyValuePair<int, RecyclerState> entry in planet.Value)
                    {
                        entryCount++;
                        if (entry.Value.Points > 0) carriedPoints += entry.Value.Points;
                    }
                }
            }
        }

        // 행성의 재활용기 점수를 ",\"recyclers\":[...]" 형태로 덧붙인다. 기록한 항목이 없으면 아무것도 남기지 않는다.
        public static int AppendRecyclersJson(StringBuilder sb, int planetId)
        {
            lock (RecyclerSync)
            {
                Dictionary<int, RecyclerState> map;
                if (sb == null || !RecyclersByPlanet.TryGetValue(planetId, out map) || map == null || map.Count == 0) return 0;
                List<int> entityIds = new List<int>(map.Keys);
                entityIds.Sort();
                int written = 0;
                sb.Append(",\"recyclers\":[");
                for (int i = 0; i < entityIds.Count; i++)
                {
                    RecyclerState state;
                    if (!map.TryGetValue(entityIds[i], out state) || state.Points <= 0) continue;
                    if (written > 0) sb.Append(',');
                    sb.Append("{\"e\":").Append(entityIds[i].ToString(CultureInfo.InvariantCulture))
                        .Append(",\"p\":").Append(state.Points.ToString(CultureInfo.InvariantCulture))
                        .Append('}');
                    written++;
                }
                sb.Append(']');
                if (written == 0)
                {
                    int length = sb.Length - ",\"recyclers\":[]".Length;
                    if (length >= 0) sb.Length = length;
                }
                return written;
            }
        }

        // 행성 노드의 "recyclers" 배열로 재활용기 점수를 교체한다.
        public static int ApplyRecyclersJson(int planetId, Dictionary<string, object> planetNode)
        {
            if (planetId < 0) return 0;
            lock (RecyclerSync)
            {
                ClearRecyclerPlanet(planetId);
                if (planetNode == null) return 0;
                object node;
                if (!planetNode.TryGetValue("recyclers", out node) || node == null) return 0;
                List<object> entries = node as List<object>;
                if (entries == null) return 0;
                Dictionary<int, RecyclerState> map = GetOrCreateRecyclerMap(planetId);
                int applied = 0;
                for (int i = 0; i < entries.Count; i++)
                {
                    Dictionary<string, object> entry = entries[i] as Dictionary<string, object>;
                    if (entry == null) continue;
                    int entityId = ReadRecyclerInt(entry, "e");
                    int points = ReadRecyclerInt(entry, "p");
                    if (entityId > 0 && points > 0)
                    {
                        map[entityId] = new RecyclerState { Points = points };
                        applied++;
                    }
                }
                if (map.Count == 0) RecyclersByPlanet.Remove(planetId);
                return applied;
            }
        }

        /// <summary>
        /// Accepts numbers parsed as int, long or double, the double cut to a whole number, and
        /// strings holding an integer. A missing key or any other type reads as 0.
        /// </summary>
        private static int ReadRecyclerInt(Dictionary<string, object> entry, string key)
        {
            object value;
            if (!entry.TryGetValue(key, out value) || value == null) return 0;
            if (value is int) return (int)value;
            if (value is long) return (int)(long)value;
            if (value is double) return (int)(double)value;
            string text = value as string;
            int parsed;
            if (text != null && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed)) return parsed;
            return 0;
        }

        // ---------------- 저장소 기본 칸 수 ----------------
        public static int GetStorageBase(int planetId, int entityId)
        {
            PlanetQuality quality = Get(planetId);
            if (quality == null || entityId < 0 || entityId >= quality.storageBase.Length) return 0;
            return quality.storageBase[entityId];
        }

        /// <summary>
        /// Negative values are stored as 0, which reads the same as never set.
        /// </summary>
        public static void SetStorageBase(int planetId, int entityId, int baseGrids)
        {
            if (entityId < 0 || entityId > MaxEntityId) return;
            PlanetQuality quality = GetOrCreate(planetId);
            quality.EnsureCapacity(entityId + 1);
            quality.storageBase[entityId] = baseGrids < 0 ? 0 : baseGrids;
        }

        public static void ClearStorageBase(int planetId, int entityId)
        {
            PlanetQuality quality = Get(planetId);
            if (quality == null || entityId < 0 || entityId >= quality.storageBase.Length) return;
            quality.storageBase[entityId] = 0;
        }

        /// <summary>
        /// Scans the planet's whole storageBase array, so its cost grows with the planet's entity
        /// capacity, not with the number of storages.
        /// </summary>
        public static bool HasAnyStorageBase(int planetId)
        {
            PlanetQuality quality = Get(planetId);
            if (quality == null) return false;
            foreach (int baseGrids in quality.storageBase)
            {
                if (baseGrids > 0) return true;
            }
            return false;
        }
    }
}

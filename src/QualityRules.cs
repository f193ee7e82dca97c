/*
 * Rolls the quality level of production outputs and miner outputs from the building's stored
 * quality points, and decides which storage components get quality isolation. Both roll paths read
 * the points from QualityData, leave the curve and chance math to QualityMath, and draw random
 * numbers from a per-thread Random through RollPercent. Cycle rolls may also be written to a
 * capped debug log. The isolation check scans the player's mecha storages once a player exists and
 * keeps them out of isolation.
 */
using System;
using System.Collections.Generic;

namespace DSPQualitySystem {

    public static class QualityRules {

        // Per-thread RNG: DSP multithreads factory updates; ThreadStatic<Random> avoids cross-thread collisions.
        [ThreadStatic]
        private static Random _rng;

        /// <summary>
        /// Each thread creates its own Random the first time it uses this property. The unchecked
        /// block lets the multiplication wrap around instead of throwing when overflow checking is
        /// on.
        /// </summary>
        private static Random Rng {
            get {
                if (_rng == null) {
                    // Include thread id so parallel generators get different seeds.
                    _rng = new Random(unchecked(Environment.TickCount * 31 + System.Threading.Thread.CurrentThread.ManagedThreadId));
                }
                return _rng;
            }
        }

        public static int ClampLevel(int level) {
            return QualityMath.ClampLevel(level, QualityConfig.MaxLevel);
        }

        /// <summary>
        /// Uses the default, which allows the extra upgrade.
        /// </summary>
        public static int RollCycleQuality(int planetId, int entityId, int inputLevel) {
            return RollCycleQuality(planetId, entityId, inputLevel, true);
        }

        /// <summary>
        /// RollPercent is passed in as a delegate, so the curve draws from this thread's RNG. The
        /// out values mode, baseHit and extraHit are used only for the probe log.
        /// </summary>
        public static int RollCycleQuality(int planetId, int entityId, int inputLevel, bool allowExtraUpgrade) {
            byte buildingInc = QualityData.GetBuildingInc(planetId, entityId);
            int mode;
            bool baseHit;
            bool extraHit;
            int level = QualityMath.RollCycleLevelCurve(
                inputLevel, buildingInc, allowExtraUpgrade,
                QualityConfig.DoubleUpgradeAtClamped, QualityConfig.ExtraUpgradeAboveClamped, QualityConfig.MaxLevel,
                RollPercent,
                out mode, out baseHit, out extraHit);
            LogRoll(planetId, entityId, inputLevel, buildingInc, allowExtraUpgrade, mode, baseHit, extraHit, level);
            return level;
        }

        /// <summary>
        /// Returns 0 early when there are no points, no rolls or no chance. Otherwise each of the
        /// rolls adds one level on a hit. A chance of 100 or more skips the random draw. For
        /// example, 3 rolls at a chance of 100 return 3.
        /// </summary>
        public static int RollMinerQuality(int planetId, int entityId) {
            byte buildingInc = QualityData.GetBuildingInc(planetId, entityId);
            if (buildingInc <= 0) {
                return 0;
            }

            int rolls = QualityMath.MinerRollsOf(buildingInc);
            if (rolls <= 0) {
                return 0;
            }

            float chance = QualityMath.MinerChance(buildingInc, QualityConfig.MinerChancePerPoint.Value);
            if (chance <= 0f) {
                return 0;
            }

            int result = 0;
            for (int i = 0; i < rolls; i++) {
                if (chance >= 100f || RollPercent(chance)) {
                    result++;
                }
            }

            return result <= rolls ? result : rolls;
        }

        /// <summary>
        /// The field is ThreadStatic, so this reseeds only the calling thread's generator.
        /// </summary>
        internal static void ResetRandomForTests(int seed) {
            _rng = new Random(seed);
        }

        /// <summary>
        /// Counts how many probe lines each (planet, entity) pair has written, up to RollLogLimit
        /// each.
        /// </summary>
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<long, int> RollLogCounts
            = new System.Collections.Concurrent.ConcurrentDictionary<long, int>();
        private const int RollLogLimit = 20;
        private const int RollLogMaxKeys = 4096;

        private static void LogRoll(int planetId, int entityId, int inputLevel, int buildingInc, bool allowExtraUpgrade, int mode, bool baseHit, bool extraHit, int pooled) {
            try {
                if (QualityConfig.DebugProbes == null || !QualityConfig.DebugProbes.Value || Plugin.Log == null) {
                    return;
                }
                // The planet sits in the high 32 bits and the entity's unsigned bits in the low
                // 32. The shifted value has zero low bits, so the XOR works like an OR here.
                long key = ((long)planetId << 32) ^ (uint)entityId;
                int count;
                // When the key is missing, count stays 0.
                RollLogCounts.TryGetValue(key, out count);
                if (count >= RollLogLimit) {
                    return;
                }
                RollLogCounts[key] = count + 1;
                // Clearing resets every count, so entities that had reached the limit can log
                // again.
                if (RollLogCounts.Count > RollLogMaxKeys) {
                    // Probe log must never grow without bound on long sessions.
                    RollLogCounts.Clear();
                }
                Plugin.Log.LogInfo("[QSystem][roll] eid=" + entityId
                                   + " in=" + inputLevel
                                   + " bld=" + buildingInc
                                   + " mode=" + mode
                                   + " base=" + (baseHit ? 1 : 0)
                                   + " extra=" + (extraHit ? 1 : 0)
                                   + " pooled=" + pooled
                                   + " allowExtra=" + (allowExtraUpgrade ? "true" : "false"));
            } catch (Exception) {
                // Diagnostics must never affect the roll.
            }
        }

        /// <summary>
        /// Filled once from the mecha's own storages, which are never isolated.
        /// </summary>
        private static readonly HashSet<int> ExcludedStorageIds = new HashSet<int>();
        private static bool _mechaStoragesScanned;
        private static bool _mechaStorageWarningLogged;

        /// <summary>
        /// Player inventories are decided by QualityMath alone, with the container setting off.
        /// Other storage needs the setting on, must not be a mecha storage, and must have no filter
        /// set in its used grids. Any exception gives false.
        /// </summary>
        public static bool ShouldIsolateStorage(StorageComponent storage) {
            try {
                if (storage == null) {
                    return false;
                }
                if (storage.isPlayerInventory) {
                    return QualityMath.ShouldIsolateStorage(true, (int)storage.type, storage.size, false);
                }
                bool cfg = QualityConfig.IsolateStorageContainers != null && QualityConfig.IsolateStorageContainers.Value;
                if (!QualityMath.ShouldIsolateStorage(false, (int)storage.type, storage.size, cfg)) {
                    return false;
                }
                EnsureMechaStoragesExcluded();
                if (ExcludedStorageIds.Contains(storage.id)) {
                    return false;
                }
                // Filtered grids are player-defined. Isolation may remap grids, so never touch them.
                StorageComponent.GRID[] grids = storage.grids;
                if (grids == null || grids.Length == 0) {
                    return false;
                }
                // Takes the smaller of size and array length so the loop never indexes past the
                // grids array.
                int checkCount = storage.size <= grids.Length ? storage.size : grids.Length;
                for (int i = 0; i < checkCount; i++) {
                    if (grids[i].filter != 0) {
                        return false;
                    }
                }
                return true;
            } catch (Exception) {
                return false;
            }
        }

        /// <summary>
        /// The scanned flag is set only once a mecha exists, so early calls retry. A failure is
        /// warned about once.
        /// </summary>
        private static void EnsureMechaStoragesExcluded() {
            if (_mechaStoragesScanned) {
                return;
            }
            try {
                Player p = GameMain.mainPlayer;
                Mecha m = p == null ? null : p.mecha;
                if (m == null) {
                    // Player not loaded yet: retry later.
                    return;
                }
                _mechaStoragesScanned = true;
                AddExcludedStorage(m.reactorStorage);
                AddExcludedStorage(m.warpStorage);
                AddExcludedStorage(m.ammoStorage);
                AddExcludedStorage(m.bombStorage);
                AddExcludedStorage(m.fighterStorage);
            } catch (Exception ex) {
                if (!_mechaStorageWarningLogged) {
                    _mechaStorageWarningLogged = true;
                    QualityEnv.WarnOnce("isolation.mecha", ex);
                }
            }
        }

        private static void AddExcludedStorage(StorageComponent storage) {
            if (storage != null && storage.id > 0) {
                ExcludedStorageIds.Add(storage.id);
            }
        }

        /// <summary>
        /// Public so it can be handed to QualityMath as the percent roller.
        /// </summary>
        public static bool RollPercent(float percent) {
            return QualityMath.RollPercent(percent, Rng);
        }

    }
}

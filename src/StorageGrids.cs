/*
 * Keeps storage container sizes in line with their building's quality points. A change to the
 * points pushes a packed (planet, entity) key onto a concurrent queue. Tick drains a budget of
 * keys, retries loads that were waiting, advances a budgeted sweep over all factories, and every
 * 30th tick tries to shrink expanded containers. All sizing goes through Apply, which records each
 * container's base size and grows or shrinks it, but never shrinks over occupied cells.
 * BeginExportShave and EndExportShave must bracket the save export, and the overflow is read
 * between them. ApplyLoadedStorage and RestoreInto rebuild the sizes and cells on load.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace DSPQualitySystem {

    // Quality-gated extra storage grids.
    //
    // Container size grows with the building's quality points. Around save export the containers are
    // shrunk back to their vanilla base size and the overflow cells are kept in the mod's own trailer;
    // on load the base size is restored and the overflow cells are put back.
    internal static class StorageGrids {
        /// <summary>
        /// The concurrent queue lets keys be added from any thread; Tick is the consumer shown
        /// here.
        /// </summary>
        private static readonly ConcurrentQueue<long> dirty = new ConcurrentQueue<long>();
        /// <summary>
        /// Keys of containers currently believed to be larger than their base. CollapseStep,
        /// BeginExportShave and Describe work from this set.
        /// </summary>
        private static readonly HashSet<long> expanded = new HashSet<long>();
        /// <summary>
        /// Containers shrunk by the export now in progress, with the values EndExportShave must put
        /// back.
        /// </summary>
        private static readonly List<ShavedState> shaved = new List<ShavedState>();
        /// <summary>
        /// Overflow records from the last shave. SaveSnapshot hands out this same list object.
        /// </summary>
        private static readonly List<OverflowRecord> overflow = new List<OverflowRecord>();
        /// <summary>
        /// Loads whose container could not be resolved yet.
        /// </summary>
        private static readonly List<PendingLoad> pendingLoads = new List<PendingLoad>();
        /// <summary>
        /// Set only by Install. Tick, the hook, the shave and the load path all do nothing until it
        /// is set.
        /// </summary>
        private static bool armed;
        /// <summary>
        /// These are the sweep cursor: an index into GameMain.data.factories and an entity index
        /// that restarts at 1 for each factory.
        /// </summary>
        private static int sweepPlanet;
        private static int sweepEntity;
        private static bool sweepRequested;
        /// <summary>
        /// Per-tick limits: queued keys handled, entity slots swept, and expanded containers
        /// checked for collapse.
        /// </summary>
        private const int DirtyBudget = 128;
        private const int SweepBudget = 2048;
        private const int CollapseBudget = 8;
        /// <summary>
        /// Counts ticks so that CollapseStep runs on every 30th one.
        /// </summary>
        private static int collapseTick;
        /// <summary>
        /// Where the next CollapseStep starts in its snapshot of expanded.
        /// </summary>
        private static int collapseCursor;
        /// <summary>
        /// Caps and tallies for debug logging only.
        /// </summary>
        private static int expandedLogs;
        private static int shaveLogs;
        private static int sweepContainers;
        private static int sweepExpanded;
        private static int unsupportedLogs;

        internal static bool Armed { get { return armed; } }
        internal static int ExpandedCount { get { return expanded.Count; } }
        internal static bool Enabled { get { return QualityConfig.StorageGridsEnabled; } }
        // Overflow cells captured by the last export shave.
        internal static List<OverflowRecord> SaveSnapshot { get { return overflow; } }

        /// <summary>
        /// Assigning the hook replaces any delegate already in QualityData.BuildingIncChanged. The
        /// full sweep then sizes every existing container.
        /// </summary>
        internal static void Install() {
            armed = true;
            QualityData.BuildingIncChanged = OnBuildingIncChanged;
            RequestFullSweep();
            QualityEnv.LogInfo("[QSystem][storage] rule armed: perPoint="
                + QualityConfig.StorageGridsPerPointClamped.ToString("0.###")
                + " maxExtra=" + QualityConfig.StorageGridsMaxClamped.ToString());
        }

        /// <summary>
        /// Drops queued keys and all tracking, but leaves armed, the log counters and
        /// collapseCursor as they are. A sweep in progress is cancelled.
        /// </summary>
        internal static void ResetRuntime() {
            long dropped;
            while (dirty.TryDequeue(out dropped)) {
            }
            expanded.Clear();
            shaved.Clear();
            overflow.Clear();
            pendingLoads.Clear();
            sweepRequested = false;
            collapseTick = 0;
        }

        /// <summary>
        /// Entity 0 and negative ids are ignored, so only real entities reach Apply.
        /// </summary>
        private static void OnBuildingIncChanged(int planetId, int entityId) {
            if (!armed || entityId <= 0) {
                return;
            }
            Enqueue(planetId, entityId);
        }

        /// <summary>
        /// Packs the planet into the high 32 bits and the entity into the low 32. For example,
        /// planet 3 and entity 5 give 0x0000000300000005; Tick and CollapseStep undo this with
        /// &gt;&gt;32 and a 32-bit mask.
        /// </summary>
        private static long Key(int planetId, int entityId) {
            return ((long)planetId << 32) | (uint)entityId;
        }

        private static void Enqueue(int planetId, int entityId) {
            dirty.Enqueue(Key(planetId, entityId));
        }

        /// <summary>
        /// Calling this in the middle of a sweep starts it over from the first factory.
        /// </summary>
        internal static void RequestFullSweep() {
            sweepRequested = true;
            sweepPlanet = 0;
            sweepEntity = 1;
        }

        /// <summary>
        /// The order is queued changes first, then waiting loads, then the sweep, then collapse. An
        /// exception skips the rest of that tick's steps and is warned about once.
        /// </summary>
        internal static void Tick() {
            if (!armed) {
                return;
            }
            try {
                for (int i = 0; i < DirtyBudget; i++) {
                    long key;
                    if (!dirty.TryDequeue(out key)) {
                        break;
                    }
                    int planetId = (int)(key >> 32);
                    int entityId = (int)(key & 0xFFFFFFFFL);
                    Apply(planetId, entityId);
                }
                FlushPendingLoads();
                if (sweepRequested) {
                    SweepStep();
                }
                collapseTick++;
                // The first collapse check happens on tick 30 after a reset.
                if (collapseTick % 30 == 0) {
                    CollapseStep();
                }
            } catch (Exception ex) {
                QualityEnv.WarnOnce("storage.tick", ex);
            }
        }

        /// <summary>
        /// The budget counts entity slots visited, not containers, so each tick scans at most 2048
        /// slots, possibly across several factories. Null or unloaded factories are skipped without
        /// using budget. When the cursor passes the last factory, the sweep ends and its tallies
        /// reset.
        /// </summary>
        private static void SweepStep() {
            GameData data = GameMain.data;
            if (data == null || data.factories == null) {
                return;
            }
            int budget = SweepBudget;
            while (budget > 0) {
                if (sweepPlanet >= data.factories.Length) {
                    sweepRequested = false;
                    sweepPlanet = 0;
                    sweepEntity = 1;
                    if (QualityConfig.DebugProbes.Value) {
                        QualityEnv.LogInfo("[QSystem][storage] sweep done: containers="
                            + sweepContainers + " expandedInSweep=" + sweepExpanded
                            + " expandedTotal=" + expanded.Count
                            + " (perPoint=" + QualityConfig.StorageGridsPerPointClamped.ToString("0.###")
                            + " maxExtra=" + QualityConfig.StorageGridsMaxClamped + ")");
                    }
                    sweepContainers = 0;
                    sweepExpanded = 0;
                    return;
                }
                PlanetFactory factory = data.factories[sweepPlanet];
                if (factory == null || factory.entityPool == null || factory.planet == null) {
                    sweepPlanet++;
                    sweepEntity = 1;
                    continue;
                }
                int planetId = factory.planet.id;
                int poolLength = factory.entityPool.Length;
                // When entityCursor falls inside the pool, only slots below it are scanned. For
                // example, a pool of 1024 with a cursor of 300 scans slots 1 to 299.
                if (factory.entityCursor > 0 && factory.entityCursor < poolLength) {
                    poolLength = factory.entityCursor;
                }
                while (sweepEntity < poolLength && budget > 0) {
                    EntityData entity = factory.entityPool[sweepEntity];
                    if (entity.storageId > 0) {
                        sweepContainers++;
                        if (QualityConfig.DebugProbes.Value && sweepContainers <= 8) {
                            StorageComponent scanned = StorageOf(factory, sweepEntity);
                            QualityEnv.LogInfo("[QSystem][storage] container p=" + planetId
                                + " e=" + sweepEntity
                                + " storageId=" + entity.storageId
                                + " size=" + (scanned == null ? -1 : scanned.size)
                                + " type=" + (scanned == null ? "-" : scanned.type.ToString())
                                + " points=" + QualityData.GetBuildingInc(planetId, sweepEntity)
                                + " supported=" + (scanned != null && IsSupportedContainer(scanned)));
                        }
                        // Apply does not say whether it grew the container, so a growth in the
                        // expanded set is what counts as one expansion in this sweep.
                        int before = expanded.Count;
                        Apply(planetId, sweepEntity);
                        if (expanded.Count > before) {
                            sweepExpanded++;
                        }
                    }
                    sweepEntity++;
                    budget--;
                }
                // A planet is pruned only after all of its slots have been scanned.
                if (sweepEntity >= poolLength) {
                    sweepPlanet++;
                    sweepEntity = 1;
                    PrunePlanet(planetId, factory);
                }
            }
        }

        /// <summary>
        /// Clears the recorded base size, and the expanded entry, of every slot that no longer
        /// holds a storage. A container built later in that slot then records a fresh base.
        /// </summary>
        private static void PrunePlanet(int planetId, PlanetFactory factory) {
            PlanetQuality state = QualityData.Get(planetId);
            if (state == null || state.storageBase == null) {
                return;
            }
            int[] bases = state.storageBase;
            for (int i = 1; i < bases.Length; i++) {
                if (bases[i] > 0) {
                    bool live = factory.entityPool != null && i < factory.entityPool.Length
                        && factory.entityPool[i].storageId > 0;
                    if (!live) {
                        QualityData.ClearStorageBase(planetId, i);
                        expanded.Remove(Key(planetId, i));
                    }
                }
            }
        }

        // Idempotent size enforcement from current counters. Only ever changes `size`; never writes
        // an item, so it cannot duplicate anything regardless of when it runs.
        private static void Apply(int planetId, int entityId) {
            // Works out a base size and a target, then either grows the container or shrinks it
            // when that is allowed.
            PlanetFactory factory = FactoryOf(planetId);
            if (factory == null) {
                return;
            }
            StorageComponent storage = StorageOf(factory, entityId);
            if (storage == null || !IsSupportedContainer(storage)) {
                if (storage != null && QualityConfig.DebugProbes.Value && unsupportedLogs < 5) {
                    unsupportedLogs++;
                    QualityEnv.LogInfo("[QSystem][storage] skip unsupported container p=" + planetId
                        + " e=" + entityId + " type=" + storage.type + " size=" + storage.size
                        + " entityId=" + storage.entityId);
                }
                return;
            }
            // The first time a container is seen, its current size becomes its base.
            int baseGrids = QualityData.GetStorageBase(planetId, entityId);
            if (baseGrids <= 0) {
                baseGrids = storage.size;
                if (baseGrids <= 0) {  // no grids: nothing to size.
                    return;
                }
                QualityData.SetStorageBase(planetId, entityId, baseGrids);
            }
            if (storage.size < baseGrids) {
                baseGrids = storage.size;   // the container was made smaller: follow it.
                QualityData.SetStorageBase(planetId, entityId, baseGrids);
            }
            int points = QualityData.GetBuildingInc(planetId, entityId);
            int extra = Enabled
                ? QualityMath.StorageExtraGrids(points, QualityConfig.StorageGridsPerPointClamped, QualityConfig.StorageGridsMaxClamped, baseGrids)
                : 0;   // feature off: collapse back to the base size.
            // For example, a base of 30 with an extra of 6 gives a target of 36, and the container
            // grows. If the points later drop so the extra is 2, it shrinks to 32, but only once
            // grids 32 to 35 are empty.
            int target = baseGrids + extra;
            long key = Key(planetId, entityId);
            if (target > storage.size) {
                storage.SetSize(target);
                expanded.Add(key);
                LogExpanded(planetId, entityId, baseGrids, extra, storage.size, points);
            } else if (target < storage.size) {
                if (!OverflowEmpty(storage, target, storage.size)) {
                    return;   // NEVER delete items: reduction is deferred until the overflow is empty.
                }
                // Bans are lowered before the size so they never exceed the new size.
                if (storage.bans > target) {
                    storage.SetBans(target);
                }
                storage.SetSize(target);
                // A partial shrink that is still above base stays in expanded, so CollapseStep
                // comes back to it.
                if (target <= baseGrids) {
                    expanded.Remove(key);
                }
            }
        }

        private static void LogExpanded(int planetId, int entityId, int baseGrids, int extra, int total, int points) {
            if (!QualityConfig.DebugProbes.Value) {
                return;
            }
            if (expandedLogs >= 20) {
                return;
            }
            expandedLogs++;
            QualityEnv.LogInfo("[QSystem][storage] expanded p=" + planetId + " e=" + entityId
                + " points=" + points + " base=" + baseGrids + " extra=" + extra + " total=" + total);
        }

        // Only currently-expanded containers are candidates; checking a few of them every 30 ticks,
        // from where the last check stopped, keeps the cost low.
        private static void CollapseStep() {
            // The set is copied because CanCollapse and Apply remove keys from expanded while this
            // loop runs. For example, with 20 candidates and a cursor of 16, it checks 16 to 19
            // and then 0 to 3; the cursor becomes 24, and the next start is 24 % 20 = 4.
            if (expanded.Count == 0) {
                return;
            }
            List<long> candidates = new List<long>(expanded);
            int start = collapseCursor % candidates.Count;
            int attempts = 0;
            for (int i = 0; i < candidates.Count && attempts < CollapseBudget; i++) {
                long key = candidates[(start + i) % candidates.Count];
                int planetId = (int)(key >> 32);
                int entityId = (int)(key & 0xFFFFFFFFL);
                attempts++;
                if (CanCollapse(planetId, entityId)) {
                    Apply(planetId, entityId);
                }
            }
            collapseCursor = start + attempts;
        }

        /// <summary>
        /// Stale keys are removed as they are found: no factory, no storage, no base, or a size
        /// already at or below base. It returns true only when every cell above base is empty, and
        /// Apply then picks the actual target.
        /// </summary>
        private static bool CanCollapse(int planetId, int entityId) {
            PlanetFactory factory = FactoryOf(planetId);
            if (factory == null) {
                expanded.Remove(Key(planetId, entityId));
                return false;
            }
            StorageComponent storage = StorageOf(factory, entityId);
            if (storage == null) {
                expanded.Remove(Key(planetId, entityId));
                return false;
            }
            int baseGrids = QualityData.GetStorageBase(planetId, entityId);
            if (baseGrids <= 0 || storage.size <= baseGrids) {
                expanded.Remove(Key(planetId, entityId));
                return false;
            }
            return OverflowEmpty(storage, baseGrids, storage.size);
        }

        /// <summary>
        /// A cell counts as occupied when it has an item id or a count, whatever its filter. The
        /// end is clamped to the array length. Null grids count as empty.
        /// </summary>
        private static bool OverflowEmpty(StorageComponent storage, int from, int size) {
            StorageComponent.GRID[] grids = storage.grids;
            if (grids == null) {
                return true;
            }
            if (size > grids.Length) {
                size = grids.Length;
            }
            for (int i = from; i < size; i++) {
                if (grids[i].itemId > 0 || grids[i].count > 0) {
                    return false;
                }
            }
            return true;
        }

        // Only containers that storage isolation would cover; player inventories are excluded.
        internal static bool IsSupportedContainer(StorageComponent storage) {
            // The isolation flag is passed as true, so support does not depend on the
            // IsolateStorageContainers setting.
            if (storage == null || storage.isPlayerInventory) {
                return false;
            }
            return QualityMath.ShouldIsolateStorage(false, (int)storage.type, storage.size, true);
        }

        /// <summary>
        /// Looks up the planet through the galaxy and uses its factoryIndex after a bounds check.
        /// Returns null when the planet has no loaded factory.
        /// </summary>
        internal static PlanetFactory FactoryOf(int planetId) {
            GameData data = GameMain.data;
            if (data == null || data.factories == null || data.galaxy == null) {
                return null;
            }
            PlanetData planet = data.galaxy.PlanetById(planetId);
            if (planet == null) {
                return null;
            }
            int index = planet.factoryIndex;
            if (index < 0 || index >= data.factories.Length) {
                return null;
            }
            return data.factories[index];
        }

        /// <summary>
        /// Requires the storage's id and its entity back-reference to match the entity slot.
        /// </summary>
        internal static StorageComponent StorageOf(PlanetFactory factory, int entityId) {
            if (factory == null || factory.entityPool == null) {
                return null;
            }
            if (entityId <= 0 || entityId >= factory.entityPool.Length) {
                return null;
            }
            int storageId = factory.entityPool[entityId].storageId;
            if (storageId <= 0) {
                return null;
            }
            FactoryStorage fs = factory.factoryStorage;
            if (fs == null || fs.storagePool == null || storageId >= fs.storagePool.Length) {
                return null;
            }
            StorageComponent candidate = fs.storagePool[storageId];
            if (candidate == null || candidate.id != storageId || candidate.entityId != entityId) {
                return null;   // stale pool slot: fail closed
            }
            return candidate;
        }

        // ---- Save-time boundary ------------------------------------------------
        // Shrink to the vanilla base size for the duration of SaveData.Export,
        // capture the overflow cells, then restore the original size afterward.

        private sealed class ShavedState {
            public StorageComponent storage;
            public int originalSize;
            public int originalBans;
        }

        /// <summary>
        /// One record per container. It holds the base size and the occupied cells above the base
        /// that compaction could not move.
        /// </summary>
        internal sealed class OverflowRecord {
            public int planetId;
            public int entityId;
            public int baseGrids;
            public List<OverflowCell> cells = new List<OverflowCell>();
        }

        /// <summary>
        /// Copies the GRID fields of one cell. grid is the absolute index in the container, not an
        /// offset from the base.
        /// </summary>
        internal struct OverflowCell {
            public int grid;
            public int itemId;
            public int filter;
            public int count;
            public int stackSize;
            public int inc;
        }

        /// <summary>
        /// For each expanded container above its base, it moves items into free base cells,
        /// captures the cells still occupied above the base, and saves the original size and bans.
        /// It then writes the size and bans fields directly. EndExportShave restores only those two
        /// fields, so the cells above the base are expected to stay in the grids array meanwhile.
        /// Both lists are cleared first, so the snapshot covers this export only.
        /// </summary>
        internal static void BeginExportShave(GameData data) {
            if (!armed) {
                return;
            }
            try {
                shaved.Clear();
                overflow.Clear();
                if (expanded.Count == 0 || data == null || data.factories == null) {
                    return;
                }
                int cellsTotal = 0;
                List<long> keys = new List<long>(expanded);
                for (int i = 0; i < keys.Count; i++) {
                    long key = keys[i];
                    int planetId = (int)(key >> 32);
                    int entityId = (int)(key & 0xFFFFFFFFL);
                    PlanetFactory factory = FactoryOf(planetId);
                    if (factory == null) {
                        continue;
                    }
                    StorageComponent storage = StorageOf(factory, entityId);
                    if (storage == null) {
                        continue;
                    }
                    int baseGrids = QualityData.GetStorageBase(planetId, entityId);
                    if (baseGrids <= 0 || storage.size <= baseGrids) {
                        continue;
                    }
                    CompactIntoBase(storage, baseGrids);
                    OverflowRecord rec = new OverflowRecord();
                    rec.planetId = planetId;
                    rec.entityId = entityId;
                    rec.baseGrids = baseGrids;
                    StorageComponent.GRID[] grids = storage.grids;
                    // Clamped to the array length, like CompactIntoBase.
                    int end = storage.size < grids.Length ? storage.size : grids.Length;
                    for (int g = baseGrids; g < end; g++) {
                        if (grids[g].itemId > 0 || grids[g].count > 0) {
                            OverflowCell cell = new OverflowCell();
                            cell.grid = g;
                            cell.itemId = grids[g].itemId;
                            cell.filter = grids[g].filter;
                            cell.count = grids[g].count;
                            cell.stackSize = grids[g].stackSize;
                            cell.inc = grids[g].inc;
                            rec.cells.Add(cell);
                            cellsTotal++;
                        }
                    }
                    ShavedState state = new ShavedState();
                    state.storage = storage;
                    state.originalSize = storage.size;
                    state.originalBans = storage.bans;
                    shaved.Add(state);
                    if (storage.bans > baseGrids) {
                        storage.bans = baseGrids;
                    }
                    storage.size = baseGrids;
                    // Containers that were shaved but had nothing left above the base are
                    // restored, yet add no trailer record.
                    if (rec.cells.Count > 0) {
                        overflow.Add(rec);
                    }
                }
                if (shaved.Count > 0 && shaveLogs < 20) {
                    shaveLogs++;
                    QualityEnv.LogInfo("[QSystem][storage] save shave: containers=" + shaved.Count
                        + " overflowCells=" + cellsTotal
                        + (cellsTotal > 0 ? " (kept in the MOD trailer)" : string.Empty));
                }
            } catch (Exception ex) {
                // Undoes any partial shave so containers are not left shrunk after a failure.
                QualityEnv.WarnOnce("storage.shave", ex);
                EndExportShave();
            }
        }

        /// <summary>
        /// Clearing in finally makes a second call do nothing.
        /// </summary>
        internal static void EndExportShave() {
            if (shaved.Count == 0) {
                return;
            }
            try {
                for (int i = 0; i < shaved.Count; i++) {
                    ShavedState state = shaved[i];
                    if (state == null || state.storage == null) {
                        continue;
                    }
                    state.storage.size = state.originalSize;
                    state.storage.bans = state.originalBans;
                }
            } catch (Exception ex) {
                QualityEnv.WarnOnce("storage.restore", ex);
            } finally {
                shaved.Clear();
            }
        }

        /// <summary>
        /// Moves each occupied cell above the base into the first empty, unfiltered slot among the
        /// usable base cells (base minus bans). For example, a base of 30 with 2 bans fills only
        /// slots 0 to 27. It stops at the first cell it cannot place, so that cell and every later
        /// one stay in the overflow.
        /// </summary>
        private static void CompactIntoBase(StorageComponent storage, int baseGrids) {
            StorageComponent.GRID[] grids = storage.grids;
            if (grids == null || baseGrids <= 0 || baseGrids > grids.Length) {
                return;
            }
            int end = storage.size < grids.Length ? storage.size : grids.Length;
            // When bans is at or above the base, limit is zero or less, so no hole exists and
            // nothing moves.
            int limit = baseGrids - storage.bans;
            if (limit > baseGrids) {
                limit = baseGrids;
            }
            for (int i = baseGrids; i < end; i++) {
                if (grids[i].itemId <= 0 && grids[i].count <= 0) {
                    continue;
                }
                int hole = -1;
                for (int j = 0; j < limit; j++) {
                    if (grids[j].itemId <= 0 && grids[j].count <= 0 && grids[j].filter == 0) {
                        hole = j;
                        break;
                    }
                }
                if (hole < 0) {
                    return;   // cannot make room within the base: caller leaves the cell in the overflow
                }
                // The whole struct is copied, including the filter and inc. The source fields are
                // then zeroed so the item exists only once.
                grids[hole] = grids[i];
                grids[i].itemId = 0;
                grids[i].filter = 0;
                grids[i].count = 0;
                grids[i].stackSize = 0;
                grids[i].inc = 0;
            }
        }

        // ---- Save-time capture, per planet --------------------------------------
        // Overflow records captured for one planet, or null when there are none.
        internal static List<OverflowRecord> OverflowForPlanet(int planetId) {
            // A linear scan. The returned list holds the same record objects as the snapshot.
            List<OverflowRecord> result = null;
            for (int i = 0; i < overflow.Count; i++) {
                if (overflow[i].planetId == planetId) {
                    if (result == null) {
                        result = new List<OverflowRecord>();
                    }
                    result.Add(overflow[i]);
                }
            }
            return result;
        }

        /// <summary>
        /// Clears only the captured overflow; shaved entries belong to EndExportShave.
        /// </summary>
        internal static void ClearSaveSnapshot() {
            overflow.Clear();
        }

        // Restores a container's base size and overflow cells read from the save trailer. Containers
        // that cannot be resolved yet are kept and retried on later ticks.
        internal static void ApplyLoadedStorage(int planetId, int entityId, int baseGrids, List<OverflowCell> cells) {
            // When not armed, only a warning is logged, and only if cells exist.
            if (!armed) {
                if (cells != null && cells.Count > 0) {
                    QualityEnv.WarnOnce("storage.load.notarmed",
                        "[QSystem][storage] trailer has overflow cells but the feature is NOT ARMED; "
                        + "those cells stay inside the save blob only (vanilla grids keep their items)");
                }
                return;
            }
            if (entityId <= 0 || baseGrids <= 0) {
                return;
            }
            try {
                // The base is recorded before the container is resolved, so Apply already knows it
                // if the container appears later.
                QualityData.SetStorageBase(planetId, entityId, baseGrids);
                PlanetFactory factory = FactoryOf(planetId);
                StorageComponent storage = factory == null ? null : StorageOf(factory, entityId);
                if (storage == null) {
                    // The queue is capped at 4096 entries; loads past that are not queued.
                    if (pendingLoads.Count < 4096) {
                        PendingLoad pend = new PendingLoad();
                        pend.planetId = planetId;
                        pend.entityId = entityId;
                        pend.baseGrids = baseGrids;
                        pend.cells = cells;
                        pendingLoads.Add(pend);
                    }
                    return;
                }
                RestoreInto(planetId, entityId, baseGrids, storage, cells);
            } catch (Exception ex) {
                QualityEnv.WarnOnce("storage.load", ex);
            }
        }

        // Loads whose container could not be resolved yet; retried from Tick.

        private sealed class PendingLoad {
            public int planetId;
            public int entityId;
            public int baseGrids;
            public List<OverflowCell> cells;
        }

        /// <summary>
        /// Restores at most 16 resolved entries per tick. Unresolved entries stay queued with no
        /// expiry. The i-- keeps the index right after RemoveAt.
        /// </summary>
        private static void FlushPendingLoads() {
            if (pendingLoads.Count == 0) {
                return;
            }
            int budget = 16;
            for (int i = 0; i < pendingLoads.Count && budget > 0; i++) {
                PendingLoad pend = pendingLoads[i];
                PlanetFactory factory = FactoryOf(pend.planetId);
                StorageComponent storage = factory == null ? null : StorageOf(factory, pend.entityId);
                if (storage == null) {
                    continue;
                }
                pendingLoads.RemoveAt(i);
                i--;
                budget--;
                RestoreInto(pend.planetId, pend.entityId, pend.baseGrids, storage, pend.cells);
            }
        }

        /// <summary>
        /// Resets the container to its base size, then grows it by the extra for its current
        /// points. Unlike Apply, this does not check Enabled; when the feature is off, the expanded
        /// entry lets CollapseStep shrink it back once it is empty. Saved cells then overwrite
        /// their absolute slots.
        /// </summary>
        private static void RestoreInto(int planetId, int entityId, int baseGrids, StorageComponent storage,
                                        List<OverflowCell> cells)
        {
            if (storage == null || !IsSupportedContainer(storage)) {
                return;
            }
            if (storage.size != baseGrids) {
                storage.SetSize(baseGrids);
            }
            int extra = QualityMath.StorageExtraGrids(
                QualityData.GetBuildingInc(planetId, entityId),
                QualityConfig.StorageGridsPerPointClamped,
                QualityConfig.StorageGridsMaxClamped,
                baseGrids);
            if (extra > 0 && storage.size < baseGrids + extra) {
                storage.SetSize(baseGrids + extra);
            }
            if (storage.size > baseGrids) {
                expanded.Add(Key(planetId, entityId));
            }
            if (cells == null || cells.Count == 0) {
                return;
            }
            StorageComponent.GRID[] grids = storage.grids;
            int placed = 0;
            for (int i = 0; i < cells.Count; i++) {
                OverflowCell cell = cells[i];
                // For example, with a base of 30 and an extra of 2, the size is 32. A saved cell
                // at grid 35 calls SetSize(36) and places the item.
                if (cell.grid >= storage.size) {
                    // Points dropped since save, or cfg changed: the container grows to keep the
                    // items, and Apply shrinks it once that overflow is empty.
                    storage.SetSize(cell.grid + 1);
                    grids = storage.grids;
                    expanded.Add(Key(planetId, entityId));
                }
                // Negative indices, and cells still out of range after growing, are skipped and
                // counted as dropped.
                if (cell.grid < 0 || cell.grid >= storage.size || cell.grid >= grids.Length) {
                    continue;
                }
                grids[cell.grid].itemId = cell.itemId;
                grids[cell.grid].filter = cell.filter;
                grids[cell.grid].count = cell.count;
                grids[cell.grid].stackSize = cell.stackSize;
                grids[cell.grid].inc = cell.inc;
                placed++;
            }
            // Called after the cell loop, once all cells have been written.
            storage.NotifyStorageChange();
            int dropped = cells.Count - placed;
            if (dropped > 0) {
                QualityEnv.WarnOnce("storage.load.cells",
                    "[QSystem][storage] " + dropped + " overflow cell(s) did not fit after load (quality points"
                    + " dropped or cfg changed); p=" + planetId + " e=" + entityId);
            }
            QualityEnv.LogInfo("[QSystem][storage] restored p=" + planetId + " e=" + entityId
                + " base=" + baseGrids + " cells=" + placed);
        }

        /// <summary>
        /// Returns a status line; the expanded count here is the size of the tracking set.
        /// </summary>
        internal static string Describe() {
            if (!armed) {
                return "storage grids: NOT ARMED (storageQualityGrids=false)";
            }
            if (!QualityConfig.StorageGridsEnabled) {
                return "storage grids: armed, feature off (collapsing " + expanded.Count + " containers)";
            }
            return "storage grids: armed, perPoint=" + QualityConfig.StorageGridsPerPointClamped.ToString("0.###")
                + " maxExtra=" + QualityConfig.StorageGridsMaxClamped + " expanded=" + expanded.Count;
        }
    }
}

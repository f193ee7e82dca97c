/*
 * Keeps diagnostic state for the quality system and prints it to Plugin.Log on demand. The Record
 * methods update static counters and a 20-slot ring of assembler PickFrom calls. The dump methods
 * read those shared statics along with the local planet's factory pools and QualityData. Two
 * injection methods write quality values for testing; each is gated first by the debugProbes
 * setting and then by the mod switch. The public dump and inject methods wrap their work in
 * try/catch and report failures as warnings, and the aimed-miner dump hands off to three private
 * trace helpers.
 */
using System.Text;
using BepInEx.Logging;
using DSPQualitySystem.Patches;

namespace DSPQualitySystem.Diag
{
    /// <summary>
    /// In-game probe functions (F5-F12). All probes log through Plugin.Log
    /// only. The dump and injection entry points catch any exception and
    /// report it as a LogWarning.
    /// </summary>
    public static class Probes
    {
        // ================================================================
        // F7 PickFrom ring buffer
        // ================================================================
        // Records the last 20 assembler PickFrom calls (entity/item/inc).
        private const int PickRingSize = 20;
        /// <summary>
        /// The three parallel arrays form one ring. Slot i of each holds the entity, item and inc
        /// from the same RecordPick call, so they are always written together and read with the
        /// same index.
        /// </summary>
        private static readonly int[] _pickEntity = new int[PickRingSize];
        private static readonly int[] _pickItem = new int[PickRingSize];
        private static readonly int[] _pickInc = new int[PickRingSize];
        /// <summary>
        /// _pickCursor stays in 0..19 and, once the ring has wrapped, points at the oldest entry.
        /// _pickTotal keeps growing past 20, and DumpPicks uses it to tell how many slots hold real
        /// data.
        /// </summary>
        private static int _pickCursor;   // next write slot
        private static int _pickTotal;    // total PickFrom calls observed

        /// <summary>
        /// Stores the call into the ring buffer. Allocation-free, O(1),
        /// overwrites the oldest entry.
        /// </summary>
        public static void RecordPick(int entityId, int itemId, int inc)
        {
            // Copying the cursor into a local keeps all three writes on the same slot before the
            // cursor moves on.
            int i = _pickCursor;
            _pickEntity[i] = entityId;
            _pickItem[i] = itemId;
            _pickInc[i] = inc;
            // The modulo wraps the cursor: at i=19 the next slot is (19+1)%20 = 0, so the 21st
            // call overwrites the first.
            _pickCursor = (i + 1) % PickRingSize;
            _pickTotal++;
        }

        // ================================================================
        // Construction quality probes
        // ================================================================
        // Logging is gated by QualityConfig.DebugProbes.
        private static int _buildBoundTotal;
        /// <summary>
        /// Nothing here resets these counters, so once a log cap is reached it holds for the rest
        /// of the session.
        /// </summary>
        private static int _buildBatchLogs;
        private static int _buildBindLogs;

        /// <summary>
        /// One construction batch has captured prebuild quality. The total is
        /// always accumulated; the first 10 batches are logged.
        /// </summary>
        public static void RecordBuildBatch(int bound)
        {
            // The total is accumulated before the config gate, so later log lines include batches
            // seen while debugProbes was off.
            _buildBoundTotal += bound;
            if (QualityConfig.DebugProbes == null ||
                !QualityConfig.DebugProbes.Value) return;
            // The counter only rises when a line is about to be written, so the logged batches are
            // the first 10 seen with probes on; the 11th such batch returns here.
            if (_buildBatchLogs >= 10) return;   // log cap
            _buildBatchLogs++;
            if (Plugin.Log != null)
                Plugin.Log.LogInfo("[Probe][Build] prebuild quality captured: " +
                    "batch=" + bound +
                    " total=" + _buildBoundTotal);
        }

        /// <summary>
        /// One building quality binding has been written. Gated by config and
        /// capped so repeated construction does not flood the log.
        /// </summary>
        public static void RecordBuildBinding(int entityId, int perItem)
        {
            // The config entry is null-checked before Value is read, so a null entry silently
            // skips logging.
            if (QualityConfig.DebugProbes == null ||
                !QualityConfig.DebugProbes.Value) return;
            // The binding log reuses the ring size as its cap, so at most 20 binding lines are
            // written.
            if (_buildBindLogs >= PickRingSize) return;   // bound the file
            _buildBindLogs++;
            if (Plugin.Log != null)
                Plugin.Log.LogInfo("[Probe][Build] bound entityId=" + entityId +
                    " buildingInc=" + perItem);
        }

        // ================================================================
        // F10 hand item quality injection
        // ================================================================
        // Sets the inc of the item stack in the player's hand to
        // debugInjectPoints per item. Debug only: requires debugProbes=true
        // and the mod to be enabled.
        public static void InjectHandItemQuality()
        {
            // Log may be null. Each log call below is guarded instead of returning early, so the
            // config and player checks still run.
            ManualLogSource log = Plugin.Log;
            try
            {
                // The probe setting is checked before the mod switch, so a disabled probe reports
                // that reason even when the mod is also off.
                if (!QualityConfig.DebugProbes.Value) {
                    if (log != null) log.LogInfo("[Probe][F10] disabled by config debugProbes=false");
                    return;
                }
                if (!QualityConfig.Enabled.Value) {
                    if (log != null) log.LogInfo("[Probe][F10] ignored because the mod is disabled");
                    return;
                }
                Player player = GameMain.mainPlayer;
                // Both the item id and the count must be positive. An empty hand or a zero-count
                // stack returns before the inc is touched.
                if (player == null || player.inhandItemId <= 0 || player.inhandItemCount <= 0) {
                    if (log != null) log.LogInfo("[Probe][F10] no item in hand");
                    return;
                }
                // n is the per-item inc. A zero or negative value leaves the hand unchanged and
                // only logs.
                int n = QualityConfig.DebugInjectPointsClamped;
                if (n <= 0) {
                    if (log != null) log.LogInfo("[Probe][F10] debugInjectPoints=" + n + " (nothing injected)");
                    return;
                }
                // The hand holds the total inc for the whole stack, so the per-item value is
                // multiplied by the count: n=3 with 50 items in hand writes 150.
                player.SetHandItemInc_Unsafe(n * player.inhandItemCount);
                // This is logged as a warning so injected quality stands out from the info-level
                // probe lines.
                if (log != null) log.LogWarning("[Probe][F10] DEBUG INJECTION: item=" + player.inhandItemId +
                    " count=" + player.inhandItemCount + " perItem=" + n +
                    " (debugProbes=true; test only, do not use in normal play)");
            }
            catch (System.Exception e) {
                if (log != null) log.LogWarning("[Probe][F10] failed: " + e);
            }
        }

        // ================================================================
        // F11 buildingInc placement probe
        // ================================================================
        // Writes debugInjectPoints as the buildingInc of the hovered (or
        // inspected) building. Debug only: requires debugProbes=true and
        // the mod to be enabled.
        public static void InjectAimedBuildingQuality()
        {
            ManualLogSource log = Plugin.Log;
            try
            {
                if (!QualityConfig.DebugProbes.Value) {
                    if (log != null) log.LogInfo("[Probe][F11] disabled by config debugProbes=false");
                    return;
                }
                if (!QualityConfig.Enabled.Value) {
                    if (log != null) log.LogInfo("[Probe][F11] ignored because the mod is disabled");
                    return;
                }
                Player player = GameMain.mainPlayer;
                if (player == null) {
                    if (log != null) log.LogInfo("[Probe][F11] no main player (main menu or loading)");
                    return;
                }
                // eid stays 0 when there is no controller or inspect action, and the validation
                // below then reports that no building is aimed at.
                int eid = 0;
                PlayerController pc = player.controller;
                if (pc != null && pc.actionInspect != null) {
                    eid = pc.actionInspect.hoveringEntityId;
                    // Hover takes priority. The inspect id is used only when nothing is hovered.
                    if (eid <= 0) eid = pc.actionInspect.inspectId;
                }
                PlanetData planet = GameMain.localPlanet;
                // The checks short-circuit in order, so the bounds test runs before
                // entityPool[eid] is indexed. The final id comparison rejects slots whose stored
                // id differs from their index.
                if (eid <= 0 || planet == null || planet.factory == null ||
                    planet.factory.entityPool == null ||
                    eid >= planet.factory.entityPool.Length ||
                    planet.factory.entityPool[eid].id != eid) {
                    if (log != null) log.LogInfo("[Probe][F11] no aimed building (hover a building first, entityId=" + eid + ")");
                    return;
                }
                // With n of zero or less, nothing is written to QualityData.
                int n = QualityConfig.DebugInjectPointsClamped;
                if (n <= 0) {
                    if (log != null) log.LogInfo("[Probe][F11] debugInjectPoints=" + n + " (nothing injected)");
                    return;
                }
                // The value is stored through QualityData, keyed by planet id and entity id, and
                // narrowed to a byte.
                QualityData.SetBuildingInc(planet.id, eid, (byte)n);
                // entityPool is indexed again for the proto id; eid was validated above, so the
                // index is in range.
                if (log != null) log.LogWarning("[Probe][F11] DEBUG INJECTION: entityId=" + eid +
                    " proto=" + planet.factory.entityPool[eid].protoId +
                    " buildingInc=" + n +
                    " (debugProbes=true; test only, do not use in normal play)");
            }
            catch (System.Exception e) {
                if (log != null) log.LogWarning("[Probe][F11] failed: " + e);
            }
        }

        // ================================================================
        // F5 assembler dump
        // ================================================================
        public static void DumpAssemblers()
        {
            ManualLogSource log = Plugin.Log;
            // Without a logger a dump has nothing to do, so it returns before touching game state.
            if (log == null) return;
            try
            {
                PlanetData planet = GameMain.localPlanet;
                // All three objects are needed for the pool read below; the message treats a null
                // one as menu or loading.
                if (planet == null || planet.factory == null || planet.factory.factorySystem == null)
                {
                    log.LogInfo("[Probe][F5] no local planet/factory (main menu or loading)");
                    return;
                }
                int planetId = planet.id;
                FactorySystem fs = planet.factory.factorySystem;
                AssemblerComponent[] pool = fs.assemblerPool;
                if (pool == null)
                {
                    log.LogInfo("[Probe][F5] assemblerPool is null");
                    return;
                }
                // The cursor bounds the scan. Clamping it to the array length keeps the loop index
                // inside pool even if the two disagree.
                int cursor = fs.assemblerCursor;
                if (cursor > pool.Length) cursor = pool.Length;
                // env is the planet id QualityEnv currently holds, printed beside planet so the
                // two can be compared.
                log.LogInfo("[Probe][F5] planet=" + planetId +
                    " env=" + QualityEnv.CurrentPlanetId +
                    " cursor=" + cursor +
                    " enabled=" + QualityConfig.Enabled.Value);

                // Non-empty assemblers (first 10) with their quality state.
                int shown = 0;
                // Slot 0 is skipped and at most 10 assemblers are printed. shown counts only
                // printed entries, so skipped empty slots do not use up the limit.
                for (int i = 1; i < cursor && shown < 10; i++)
                {
                    // The ref avoids copying the struct for each slot; it is only read here.
                    ref AssemblerComponent a = ref pool[i];
                    // A slot whose id does not equal its index, or that has no entity, is treated
                    // as empty and skipped.
                    if (a.id != i || a.entityId <= 0) continue;   // skip empty slots
                    int eid = a.entityId;
                    log.LogInfo("[Probe][F5] eid=" + eid +
                        " recipe=" + a.recipeId +
                        " inputLevel=" + QualityData.GetInputLevel(planetId, eid) +
                        " pending=" + QualityData.GetPendingLevel(planetId, eid) +
                        " repl=" + QualityData.GetWasReplicating(planetId, eid) +
                        " poolInc=" + QualityData.GetPoolInc(planetId, eid) +
                        " poolCount=" + QualityData.GetPoolCount(planetId, eid) +
                        " buildingInc=" + QualityData.GetBuildingInc(planetId, eid));
                    // Per-slot served / incServed / required counts.
                    RecipeExecuteData executeData = a.recipeExecuteData;
                    // All three arrays must exist. An assembler without them still got its quality
                    // line above and simply has no slot line.
                    if (executeData != null && executeData.requireCounts != null &&
                        a.served != null && a.incServed != null)
                    {
                        // Slots are limited to the shortest of the three arrays so every index
                        // below is valid: requireCounts of 3 with served of 2 prints only s0 and
                        // s1.
                        int slots = executeData.requireCounts.Length;
                        if (a.served.Length < slots) slots = a.served.Length;
                        if (a.incServed.Length < slots) slots = a.incServed.Length;
                        string slotText = "";
                        // Each slot appends " sN=served/incServed/need", for example " s0=4/12/2".
                        for (int s = 0; s < slots; s++)
                            slotText += " s" + s + "=" + a.served[s] + "/" +
                                        a.incServed[s] + "/" + executeData.requireCounts[s];
                        log.LogInfo("[Probe][F5] eid=" + eid +
                            " slots(served/incServed/need)" + slotText);
                    }
                    // The counter rises after printing, whether or not a slot line was written.
                    shown++;
                }
                // Reports how many assemblers were printed, which is below 10 when fewer non-empty
                // slots exist.
                log.LogInfo("[Probe][F5] shown=" + shown);
            }
            catch (System.Exception e)
            {
                log.LogWarning("[Probe][F5] failed: " + e);
            }
        }

        // ================================================================
        // F7 dump (ring buffer readout)
        // ================================================================
        // Prints the buffered PickFrom calls newest-first.
        public static void DumpPicks()
        {
            ManualLogSource log = Plugin.Log;
            if (log == null) return;
            try
            {
                // Before the ring fills, only _pickTotal slots hold data; after that all 20 are
                // read. A total of 7 gives 7 lines, and a total of 45 gives 20.
                int count = _pickTotal < PickRingSize ? _pickTotal : PickRingSize;
                log.LogInfo("[Probe][F7] env=" + QualityEnv.CurrentPlanetId +
                    " recent assembler PickFrom calls (newest first), total=" +
                    _pickTotal);
                for (int k = 0; k < count; k++)
                {
                    // Walking back from the slot before the cursor gives newest first, and
                    // negative indexes wrap: cursor 3 with k=5 gives -3, then 17.
                    int idx = _pickCursor - 1 - k;
                    while (idx < 0) idx += PickRingSize;
                    log.LogInfo("[Probe][F7] eid=" + _pickEntity[idx] +
                        " item=" + _pickItem[idx] +
                        " inc=" + _pickInc[idx]);
                }
            }
            catch (System.Exception e)
            {
                log.LogWarning("[Probe][F7] failed: " + e);
            }
        }

        // ================================================================
        // F8 dump (table arrays)
        // ================================================================
        public static void DumpTables()
        {
            ManualLogSource log = Plugin.Log;
            if (log == null) return;
            try
            {
                log.LogInfo("[Probe][F8] enabled=" + QualityConfig.Enabled.Value);
                // QualityTables writes the table arrays itself, using the logger passed in.
                Patches.QualityTables.LogArrays(log);
            }
            catch (System.Exception e)
            {
                log.LogWarning("[Probe][F8] failed: " + e);
            }
        }

        // ================================================================
        // F9 dump (local planet buildingInc distribution)
        // ================================================================
        // Counts the planet's full buildingInc[] by value (levels above 10
        // are counted as 10). Read-only.
        public static void DumpBuildingInc()
        {
            ManualLogSource log = Plugin.Log;
            if (log == null) return;
            try
            {
                PlanetData planet = GameMain.localPlanet;
                if (planet == null) {
                    log.LogInfo("[Probe][F9] no local planet (main menu or loading)");
                    return;
                }
                // pq may be null. The histogram then stays all zero and is still printed.
                var pq = QualityData.Get(planet.id);
                // There is one bucket per quality level, and values are clamped to IncPerItemMax
                // before they index it.
                int[] hist = new int[QualityTables.LevelCount];
                int nonZeroEntities = 0;
                if (pq != null) {
                    byte[] arr = pq.buildingInc;
                    if (arr == null) {
                        log.LogInfo("[Probe][F9] planet=" + planet.id + " buildingInc array is null");
                        // A null array returns without printing the histogram line.
                        return;
                    }
                    // Index 0 is skipped, so only entries 1 and up are counted, and the zero
                    // bucket counts every such entry with no building inc.
                    for (int i = 1; i < arr.Length; i++) {
                        int level = arr[i];
                        if (level < 0) level = 0;
                        // Values above the per-item maximum are folded into the top bucket.
                        if (level > QualityMath.IncPerItemMax) level = QualityMath.IncPerItemMax;
                        hist[level]++;
                        // nonZeroEntities counts entries with any level, while hist[0] counts the
                        // rest; the log labels this count as entities.
                        if (level > 0) nonZeroEntities++;
                    }
                }
                var sb = new System.Text.StringBuilder();
                // Builds "0=a 1=b ..." with a space before every pair except the first, for
                // example "0=900 1=12 2=3".
                for (int v = 0; v < hist.Length; v++) {
                    if (sb.Length > 0) sb.Append(' ');
                    sb.Append(v).Append('=').Append(hist[v]);
                }
                log.LogInfo("[Probe][F9] planet=" + planet.id + " entities=" + nonZeroEntities +
                            " buildingInc " + sb);
            }
            catch (System.Exception e) {
                log.LogWarning("[Probe][F9] failed: " + e);
            }
        }

        // ================================================================
        // Miner quality probes (F12)
        // ================================================================
        private static int _minerHits;              // miner quality hit count
        /// <summary>
        /// _minerHits counts every hit, while _minerHitLogs counts only those actually logged,
        /// capped at the ring size of 20.
        /// </summary>
        private static int _minerHitLogs;           // first-N hit-log cap
        private static int _minerCalls;             // recorded miner call count
        /// <summary>
        /// Both fields are overwritten on each call, so the F12 dump shows only the most recent
        /// miner examined.
        /// </summary>
        private static int _lastMinerEntity;        // last miner call, for the F12 dump
        private static int _lastMinerLevel;

        /// <summary>Records one miner quality hit. The first 20 hits are
        /// logged under the debugProbes config; the cumulative count is
        /// always kept for the F12 dump.</summary>
        public static void RecordMinerHit(int entityId, int inc)
        {
            // The count rises before the config gate, so the F12 total includes hits seen with
            // probes off.
            _minerHits++;
            if (QualityConfig.DebugProbes == null ||
                !QualityConfig.DebugProbes.Value) return;
            // After 20 logged hits, further hits are still counted but write nothing.
            if (_minerHitLogs < PickRingSize)
            {
                _minerHitLogs++;
                if (Plugin.Log != null)
                    Plugin.Log.LogInfo("[Probe][Miner] quality hit eid=" + entityId +
                        " inc=" + inc + " hits=" + _minerHits);
            }
        }

        /// <summary>Records one miner call and remembers the miner id and
        /// level it examined (for the F12 dump).</summary>
        public static void RecordMinerCall(int entityId, int level)
        {
            // Recorded unconditionally, like the pick ring; no logging.
            _minerCalls++;
            _lastMinerEntity = entityId;
            _lastMinerLevel = level;
        }

        /// <summary>
        /// Prints the counters gathered by the miner Record methods together with two config
        /// values; it reads nothing from the planet.
        /// </summary>
        public static void DumpMinerStats()
        {
            ManualLogSource log = Plugin.Log;
            if (log == null) return;
            try
            {
                log.LogInfo("[Probe][F12] miner quality hits=" + _minerHits +
                    " calls=" + _minerCalls +
                    " lastMinerCall=eid=" + _lastMinerEntity +
                    " level=" + _lastMinerLevel +
                    " enabled=" + QualityConfig.Enabled.Value +
                    " minerChancePerPoint=" + QualityConfig.MinerChancePerPoint.Value);
            }
            catch (System.Exception e)
            {
                log.LogWarning("[Probe][F12] failed: " + e);
            }
        }

        // F6: diagnose why a hovered miner is not mining or not delivering.
        // Like the F11 probe, this requires debugProbes=true.
        public static void DumpAimedMiner()
        {
            ManualLogSource log = Plugin.Log;
            if (log == null) return;
            try
            {
                // Only the debugProbes gate applies here. There is no mod-enabled check, and F6
                // only reads state.
                if (!QualityConfig.DebugProbes.Value) {
                    log.LogInfo("[Probe][F6] disabled by config debugProbes=false");
                    return;
                }
                Player player = GameMain.mainPlayer;
                if (player == null) {
                    log.LogInfo("[Probe][F6] no main player (main menu or loading)");
                    return;
                }
                // The entity lookup matches F11: the hovered entity first, then the inspected one,
                // and 0 if neither exists.
                int eid = 0;
                PlayerController pc = player.controller;
                if (pc != null && pc.actionInspect != null) {
                    eid = pc.actionInspect.hoveringEntityId;
                    if (eid <= 0) eid = pc.actionInspect.inspectId;
                }
                PlanetData planet = GameMain.localPlanet;
                PlanetFactory factory = planet != null ? planet.factory : null;
                // factorySystem is required as well, because the miner pool read below lives
                // there. The bounds test comes before entityPool is indexed.
                if (factory == null || factory.entityPool == null || factory.factorySystem == null ||
                    eid <= 0 || eid >= factory.entityPool.Length || factory.entityPool[eid].id != eid) {
                    log.LogInfo("[Probe][F6] no aimed building (hover a building first, entityId=" + eid + ")");
                    return;
                }

                // This line is printed for any valid entity, so a non-miner still shows its proto
                // and quality before returning.
                log.LogInfo("[Probe][F6] entityId=" + eid +
                    " proto=" + factory.entityPool[eid].protoId +
                    " buildingInc=" + QualityData.GetBuildingInc(planet.id, eid));

                // A non-positive minerId means the entity has no miner component.
                int minerId = factory.entityPool[eid].minerId;
                if (minerId <= 0) {
                    log.LogInfo("[Probe][F6] not a miner (minerId=" + minerId + ")");
                    return;
                }
                // The range check comes before minerPool is indexed.
                if (factory.factorySystem.minerPool == null || minerId >= factory.factorySystem.minerPool.Length) {
                    log.LogInfo("[Probe][F6] minerId=" + minerId + " out of minerPool range");
                    return;
                }
                MinerComponent miner = factory.factorySystem.minerPool[minerId];
                log.LogInfo("[Probe][F6] minerId=" + minerId +
                    " type=" + miner.type +
                    " workstate=" + miner.workstate +
                    " productId=" + miner.productId +
                    " productCount=" + miner.productCount +
                    " time=" + miner.time +
                    " period=" + miner.period +
                    " insertTarget=" + miner.insertTarget +
                    " veinCount=" + miner.veinCount +
                    " currentVeinIndex=" + miner.currentVeinIndex +
                    " speedDamper=" + miner.speedDamper +
                    " minimumVeinAmount=" + miner.minimumVeinAmount +
                    " costFrac=" + miner.costFrac);
                // Restates the two fields that most often explain a stalled miner, with their
                // thresholds in the text.
                log.LogInfo("[Probe][F6] stall checks: productCount=" + miner.productCount +
                    " (vanilla keeps mining only while productCount < 50; 50 => output belt backed up)" +
                    " veinCount=" + miner.veinCount + " (0 => no veins left)");
                // On missing data each helper logs its own line and returns rather than throwing,
                // so the three traces run in turn: power, current vein, then output target.
                DumpMinerPower(factory, miner);
                DumpMinerVein(factory, miner);
                DumpInsertTarget(factory, miner.insertTarget);
            }
            catch (System.Exception e) {
                log.LogWarning("[Probe][F6] failed: " + e);
            }
        }

        // Aimed-miner insertTarget trace, including belt congestion.
        private static void DumpInsertTarget(PlanetFactory factory, int target)
        {
            ManualLogSource log = Plugin.Log;
            if (log == null) return;
            // This uses the same id-equals-index validation as the aimed entity. A target of 0 or
            // less means the miner has no output connection.
            if (target <= 0 || factory.entityPool == null ||
                target >= factory.entityPool.Length || factory.entityPool[target].id != target)
            {
                log.LogInfo("[Probe][F6] insertTarget=" + target + " (none/invalid; no route for mined items)");
                return;
            }
            EntityData t = factory.entityPool[target];
            log.LogInfo("[Probe][F6] target proto=" + t.protoId +
                " beltId=" + t.beltId +
                " assemblerId=" + t.assemblerId +
                " storageId=" + t.storageId +
                " inserterId=" + t.inserterId);
            CargoTraffic cargo = factory.cargoTraffic;
            // Only belt targets get a congestion trace; other target kinds stop after the line
            // above.
            if (t.beltId <= 0 || cargo == null || cargo.beltPool == null || t.beltId >= cargo.beltPool.Length)
                return;
            BeltComponent belt = cargo.beltPool[t.beltId];
            int segPath = belt.segPathId;
            // -1 marks that no cargo count was found, which keeps a missing path distinct from an
            // empty belt at 0.
            int cargoCount = -1;
            // segPathId must index a non-null path with a cargo container before cargoCount is
            // read.
            if (cargo.pathPool != null && segPath > 0 && segPath < cargo.pathPool.Length &&
                cargo.pathPool[segPath] != null && cargo.pathPool[segPath].cargoContainer != null)
            {
                cargoCount = cargo.pathPool[segPath].cargoContainer.cargoCount;
            }
            log.LogInfo("[Probe][F6] beltId=" + t.beltId +
                " segPathId=" + segPath +
                " segIndex=" + belt.segIndex +
                " cargoCount=" + cargoCount +
                " (belt congestion; if productCount keeps at 50 the miner is blocked by a full belt)");
        }

        // Aimed-miner power trace.
        private static void DumpMinerPower(PlanetFactory factory, MinerComponent miner)
        {
            ManualLogSource log = Plugin.Log;
            if (log == null) return;
            PowerSystem power = factory.powerSystem;
            // pcId must be a positive, in-range index into the consumer pool; otherwise only the
            // pcId is reported.
            if (miner.pcId <= 0 || power == null || power.consumerPool == null ||
                miner.pcId >= power.consumerPool.Length)
            {
                log.LogInfo("[Probe][F6] power: pcId=" + miner.pcId + " (no power consumer; if unpowered vanilla takes the power<0.1 early-out)");
                return;
            }
            // According to the logged text, a networkId of 0 here marks a consumer on no power
            // network.
            PowerConsumerComponent pc = power.consumerPool[miner.pcId];
            log.LogInfo("[Probe][F6] power: pcId=" + miner.pcId +
                " entityId=" + pc.entityId +
                " networkId=" + pc.networkId +
                " workEnergyPerTick=" + pc.workEnergyPerTick +
                " (networkId==0 => unpowered => miner idles via power<0.1 early-out)");
        }

        // Aimed-miner vein trace.
        private static void DumpMinerVein(PlanetFactory factory, MinerComponent miner)
        {
            ManualLogSource log = Plugin.Log;
            if (log == null) return;
            // Only vein miners have veins to trace; other miner types print n/a.
            if (miner.type != EMinerType.Vein)
            {
                log.LogInfo("[Probe][F6] vein: n/a (type=" + miner.type + ")");
                return;
            }
            if (miner.veins == null || miner.veinCount <= 0)
            {
                log.LogInfo("[Probe][F6] vein: no veins attached (veinCount=" + miner.veinCount + ")");
                return;
            }
            // currentVeinIndex picks which attached vein is being mined, and it is checked against
            // the veins array length rather than veinCount.
            int idx = miner.currentVeinIndex;
            if (idx < 0 || idx >= miner.veins.Length)
            {
                log.LogInfo("[Probe][F6] vein: currentVeinIndex=" + idx + " out of range");
                return;
            }
            int veinId = miner.veins[idx];
            VeinData[] pool = factory.veinPool;
            // The vein id must be in range, and its slot must still carry the same id; otherwise
            // the vein is reported as invalid or exhausted.
            if (pool == null || veinId <= 0 || veinId >= pool.Length || pool[veinId].id != veinId)
            {
                log.LogInfo("[Probe][F6] vein: current veinId=" + veinId + " (invalid/exhausted; miner re-indexes next tick)");
                return;
            }
            VeinData v = pool[veinId];
            log.LogInfo("[Probe][F6] vein: id=" + veinId +
                " productId=" + v.productId +
                " amount=" + v.amount +
                " groupIndex=" + v.groupIndex);
        }
    }
}

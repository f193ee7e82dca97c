/*
 * Turns the per-planet quality state into a JSON document, appends it after the game's own save
 * content, and restores it on load. There is also a read-only path for older per-save JSON files
 * kept under the BepInEx config folder. On save, SaveEmbedded calls BuildDocument, which walks
 * QualityData.planets, StorageGrids overflow records and the filter tables, then hands UTF-8 bytes
 * to QualityBlobCodec. On load, ReadEmbedded or LoadLegacy first clears QualityData, parses with
 * JsonLite, checks the root through SaveGuard against game name and galaxy seed, and passes it to
 * ApplyDocument. The static flags EmbeddedLoaded and LastEmbeddedWriteOk describe only the most
 * recent embedded save or read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx;

namespace DSPQualitySystem.Save
{
    /// <summary>
    /// v0.10.0: quality data lives INSIDE the .dsv save (embedded after the game's own
    /// content, validated by JSON schema + seed/gameName). This replaces the
    /// external per-save sidecar introduced in v0.9. The legacy sidecar directory
    /// (BepInEx/config/DSPQualitySystem/saves) is kept only as a read-only fallback
    /// for old saves and is deleted on request.
    /// </summary>
    public static class QualitySave
    {
        /// <summary>
        /// Derived from SaveGuard so the version BuildDocument writes is always the one
        /// ValidateVersion accepts on load.
        /// </summary>
        public const int SchemaVersion = SaveGuard.SchemaVersion;

        /// <summary>
        /// Folder under the BepInEx config path; LegacySaveDirectory appends "saves" to it.
        /// </summary>
        private const string ModDirectory = "DSPQualitySystem";
        private const string LegacyExtension = ".json";
        /// <summary>
        /// Matched case-insensitively as a prefix by IsAutoSaveName, so "_autosave", "_AutoSave2"
        /// and "_autosave_tmp" all count as autosaves.
        /// </summary>
        private const string AutoSavePrefix = "_autosave";
        /// <summary>
        /// Treated like any save name and turned into a path by GetLegacyPath, giving the extra
        /// sidecar that autosave loads try and autosave cleanups delete.
        /// </summary>
        private const string AutoSaveTmpName = "_autosave_tmp";
        /// <summary>
        /// Splitter rules sit four per entity in one flat array, so entity e port p is at index
        /// e*4+p; for example entity 3 port 2 is index 14.
        /// </summary>
        private const int SplitterPortsPerEntity = 4;

        /// <summary>
        /// Set the first time ApplyDocument meets a non-empty "splitters" list, so the notice is
        /// logged once per process across all planets and loads.
        /// </summary>
        private static bool _legacySplitterNodeLogged;

        // ---- path -------------------------------------------------------------

        /// <summary>
        /// Legacy v0.9 sidecar directory, still on disk:
        /// BepInEx/config/DSPQualitySystem/saves
        /// </summary>
        public static string LegacySaveDirectory
        {
            // Recomputed on every read from BepInEx's config path rather than cached.
            get { return Path.Combine(Paths.ConfigPath, ModDirectory, "saves"); }
        }

        /// <summary>
        /// True only after ReadEmbedded has validated and applied a trailer; a missing, rejected or
        /// throwing trailer leaves it false.
        /// </summary>
        public static bool EmbeddedLoaded { get; private set; }
        /// <summary>
        /// True only when QualityBlobCodec.Append returned without throwing during the current
        /// SaveEmbedded call.
        /// </summary>
        public static bool LastEmbeddedWriteOk { get; private set; }

        /// <summary>
        /// Clears the per-cycle flags; called at the start of every embedded save and read.
        /// </summary>
        public static void ResetCycleFlags()
        {
            EmbeddedLoaded = false;
            LastEmbeddedWriteOk = false;
        }

        // ---- embedded (current format) ---------------------------------------

        /// <summary>
        /// Append the quality trailer after the game's fully-written save content,
        /// right at the writer's current position.
        /// Returns the number of planets that had quality data, or 0 when there
        /// was nothing to write or the append failed.
        /// </summary>
        public static int SaveEmbedded(GameData data, BinaryWriter writer)
        {
            // Both flags are reset before the null check, so a call with null arguments still
            // leaves them false.
            ResetCycleFlags();
            if (data == null || writer == null) return 0;

            // Any exception while building or appending is reported once under the "save.write"
            // key and becomes a return of 0 instead of escaping into the caller.
            try
            {
                int planetCount, buildingCount, poolCount, storageCount, splitterCount, sorterCount;
                // The out counters only feed the log line below; the returned string is the whole
                // document.
                string json = BuildDocument(data, out planetCount, out buildingCount,
                    out poolCount, out storageCount, out splitterCount, out sorterCount);
                byte[] payload = Encoding.UTF8.GetBytes(json);
                QualityBlobCodec.Append(writer, payload);
                // Set after Append so that a throw inside it leaves the flag false.
                LastEmbeddedWriteOk = true;

                if (Plugin.Log != null)
                    Plugin.Log.LogInfo("[QSystem][save] embedded quality trailer written ('" + SafeGameName(data) + "'): planets=" + planetCount +
                                       " buildings=" + buildingCount +
                                       " pools=" + poolCount +
                                       " storages=" + storageCount +
                                       " splitters=" + splitterCount +
                                       " sorters=" + sorterCount +
                                       " bytes=" + payload.Length);
                // This is the planet count, not the entry count: a planet whose table holds no
                // non-zero data is still written and counted.
                return planetCount;
            }
            catch (Exception e)
            {
                QualityEnv.WarnOnce("save.write", e);
                return 0;
            }
        }

        /// <summary>
        /// Read the game's own tail immediately after the import finishes. Returns the
        /// number of entries loaded, 0 when the trailer was rejected, or -1 when there
        /// is no trailer.
        /// </summary>
        public static int ReadEmbedded(GameData data, BinaryReader reader)
        {
            ResetCycleFlags();
            // Default physical state is vanilla for the freshly loaded game; a valid
            // trailer will replace it below.
            QualityData.ClearAll();

            // Null inputs return -1, the same value as a save that has no trailer, and QualityData
            // has already been cleared above.
            if (data == null || reader == null) return -1;

            try
            {
                byte[] payload;
                string fail;
                // TryRead signals absence through its result and a reason string rather than an
                // exception; the reason only goes into the log.
                if (!QualityBlobCodec.TryRead(reader, out payload, out fail))
                {
                    if (Plugin.Log != null)
                        Plugin.Log.LogInfo("[QSystem][save] no embedded quality trailer ('" + SafeGameName(data) + "'): " + fail + ", vanilla save");
                    return -1;
                }

                string text = Encoding.UTF8.GetString(payload);
                // Any parse result that is not a JSON object fails the as-cast and is rejected
                // with 0, leaving QualityData in its cleared state.
                Dictionary<string, object> root = JsonLite.Parse(text) as Dictionary<string, object>;
                if (root == null)
                {
                    WarnEmbeddedIgnored(data, "root is not an object");
                    return 0;
                }

                // Checked against the loading game's own name and seed; SaveGuard skips the name
                // check when either name is empty and the seed check when either seed is 0.
                string guardResult = SaveGuard.ValidateDocument(root, SafeGameName(data), SeedOf(data));
                if (guardResult != null)
                {
                    WarnEmbeddedIgnored(data, guardResult);
                    return 0;
                }

                int planetCount, buildingCount, poolCount, storageCount, splitterCount, sorterCount;
                // ApplyDocument returns -1 only when "planets" is missing or not an object; an
                // empty planets object returns 0 and still marks the trailer as loaded.
                int loaded = ApplyDocument(root, data, out planetCount, out buildingCount,
                    out poolCount, out storageCount, out splitterCount, out sorterCount);
                if (loaded < 0)
                {
                    WarnEmbeddedIgnored(data, "missing planets object");
                    return 0;
                }

                // Set only after every planet has been applied without throwing.
                EmbeddedLoaded = true;
                if (Plugin.Log != null)
                    Plugin.Log.LogInfo("[QSystem][save] embedded quality trailer used ('" + SafeGameName(data) + "'): planets=" + planetCount +
                                       " entries=" + loaded +
                                       " buildings=" + buildingCount +
                                       " pools=" + poolCount +
                                       " storages=" + storageCount +
                                       " splitters=" + splitterCount +
                                       " sorters=" + sorterCount +
                                       " bytes=" + payload.Length);
                return loaded;
            }
            catch (Exception e)
            {
                // Parse or apply exceptions return 0 and are logged once per key; entries applied
                // before the throw remain in QualityData because nothing clears them here.
                QualityEnv.WarnOnce("save.read", e);
                return 0;
            }
        }

        // ---- legacy fallback (v0.9 external sidecar, read-only) ----------------

        /// <summary>
        /// Load an old v0.9 sidecar for the given save name (autosaves also try the
        /// _autosave_tmp sidecar). In-memory only, never written back out.
        /// </summary>
        public static int LoadLegacy(string saveName)
        {
            // Cleared first so that a missing, rejected or failing file leaves the same empty
            // state as a save without quality data.
            QualityData.ClearAll();

            string path = GetLegacyPath(saveName);
            // Candidates are tried in order and the first existing file wins, so the slot's own
            // sidecar takes priority over the tmp sidecar.
            List<string> candidates = new List<string>();
            candidates.Add(path);
            if (IsAutoSaveName(saveName))
            {
                string tmpPath = GetLegacyPath(AutoSaveTmpName);
                // Skips the tmp path when it equals the slot path, as for a save named
                // "_autosave_tmp", so one file is not listed twice.
                if (!string.Equals(tmpPath, path, StringComparison.OrdinalIgnoreCase))
                    candidates.Add(tmpPath);
            }

            string found = null;
            for (int i = 0; i < candidates.Count; i++)
            {
                if (File.Exists(candidates[i])) { found = candidates[i]; break; }
            }
            if (found == null)
            {
                if (Plugin.Log != null)
                    Plugin.Log.LogInfo("[QSystem][save] no quality data for '" + saveName + "' (" + string.Join(", ", candidates.ToArray()) + "), starting fresh");
                // A missing file returns 0, the same value as a rejected one, so callers cannot
                // tell the two apart from the result.
                return 0;
            }

            try
            {
                string text = File.ReadAllText(found, Encoding.UTF8);
                Dictionary<string, object> root = JsonLite.Parse(text) as Dictionary<string, object>;
                if (root == null)
                {
                    Warn(saveName, "root is not an object", found);
                    return 0;
                }

                // Legacy _autosave_tmp sidecars usually have game_name=_autosave_tmp;
                // seed is still verified. A bad seed/version in the live-slot legacy file is
                // equally fail-soft, just logged as ignored.
                string expectedName = string.Equals(found, path, StringComparison.OrdinalIgnoreCase)
                    ? GetExpectedGameName(saveName)
                    : GetExpectedGameName(AutoSaveTmpName);
                // The seed comes from GameMain.data because this path gets only a save name; when
                // no game data is available it is 0 and the seed check is skipped.
                string guardResult = SaveGuard.ValidateDocument(root, expectedName, CurrentSeed());
                if (guardResult != null)
                {
                    if (Plugin.Log != null)
                        Plugin.Log.LogWarning("[QSystem][save] " + guardResult + " (slot='" + saveName + "', " + found + ") -> ignored, starting fresh");
                    return 0;
                }

                int planetCount, buildingCount, poolCount, storageCount, splitterCount, sorterCount;
                // Applied against the current GameMain.data, which EnsurePlanetCapacity uses to
                // size each planet's tables to its entity pool.
                int loaded = ApplyDocument(root, CurrentData(), out planetCount, out buildingCount,
                    out poolCount, out storageCount, out splitterCount, out sorterCount);
                if (loaded < 0)
                {
                    Warn(saveName, "missing planets object", found);
                    return 0;
                }

                if (Plugin.Log != null)
                {
                    Plugin.Log.LogInfo("[QSystem][save] loaded legacy sidecar '" + found + "': entries=" + loaded);
                    Plugin.Log.LogInfo("[QSystem][save] legacy sidecar used for '" + saveName + "' (" + found +
                                       "): migrated in memory, this .dsv gets its own trailer on the next save");
                }
                return loaded;
            }
            catch (Exception e)
            {
                // Unlike the embedded path, failures here go through Warn with the exception
                // message every time instead of WarnOnce.
                Warn(saveName, e.Message, found);
                return 0;
            }
        }

        /// <summary>
        /// Remove both slot-bound and _autosave_tmp legacy v0.9 sidecars to avoid
        /// file bloat/ghost migrations. Empty legacy directory: try once to remove it too.
        /// </summary>
        public static void DeleteLegacy(string saveName)
        {
            // Each file deletion has its own catch, so one failing delete does not stop the other
            // or the directory removal; this outer catch handles anything else.
            try
            {
                DeleteLegacyFile(GetLegacyPath(saveName));
                if (IsAutoSaveName(saveName))
                {
                    string tmpPath = GetLegacyPath(AutoSaveTmpName);
                    // Same duplicate-path guard as in LoadLegacy, so a save named "_autosave_tmp"
                    // deletes its file once.
                    if (!string.Equals(tmpPath, GetLegacyPath(saveName), StringComparison.OrdinalIgnoreCase))
                        DeleteLegacyFile(tmpPath);
                }
                // Runs after both deletions, so the directory can be removed in the same call once
                // those files were its last entries.
                RemoveLegacyDirectoryIfEmpty();
            }
            catch (Exception e)
            {
                QualityEnv.WarnOnce("save.cleanup", e);
            }
        }

        /// <summary>
        /// The name is sanitized and the .json extension is added, so "a:b" maps to "a_b.json"; a
        /// null, empty or all-whitespace name maps to "unknown_save.json".
        /// </summary>
        public static string GetLegacyPath(string saveName)
        {
            string safe = SanitizeFileName(saveName);
            if (safe.Length == 0) safe = "unknown_save";
            return Path.Combine(LegacySaveDirectory, safe + LegacyExtension);
        }

        private static void RemoveLegacyDirectoryIfEmpty()
        {
            // Only remove the legacy directory once it is genuinely
            // empty, and only by file count, never by recursive delete that could wipe
            // unrelated user files sitting in the folder.
            try
            {
                string dir = LegacySaveDirectory;
                if (!Directory.Exists(dir)) return;
                if (Directory.GetFileSystemEntries(dir).Length != 0) return;
                // The non-recursive Directory.Delete throws if an entry appears between the count
                // check and the delete, and the empty catch swallows that.
                Directory.Delete(dir);
            }
            catch (Exception) { }
        }

        private static void DeleteLegacyFile(string path)
        {
            try
            {
                // Absent files return silently; only actual deletions are logged.
                if (!File.Exists(path)) return;
                File.Delete(path);
                if (Plugin.Log != null)
                    Plugin.Log.LogInfo("[QSystem][save] removed legacy sidecar " + path);
            }
            catch (Exception e)
            {
                QualityEnv.WarnOnce("save.cleanup", e);
            }
        }

        // ---- document build ---------------------------------------------------

        /// <summary>
        /// Turns physical QualityData into the embedded JSON document.
        /// </summary>
        private static string BuildDocument(GameData data, out int planetCount,
            out int buildingCount, out int poolCount, out int storageCount,
            out int splitterCount, out int sorterCount)
        {
            // The JSON is written by hand in a fixed order: version, gameName, seed, then planets
            // keyed by id, each holding buildings, pools, inputs, storages, splittersV2, sorters
            // and whatever AppendRecyclersJson adds. The field "e" is always the entity index, so
            // every list is sparse and leaves out default values.
            StringBuilder sb = new StringBuilder(8192);
            sb.Append("{\"version\":").Append(SchemaVersion);
            sb.Append(",\"gameName\":");
            JsonLite.WriteString(sb, SafeGameName(data));
            // Seed 0 is written when GameData has no gameDesc, which makes SaveGuard skip the seed
            // check on load.
            sb.Append(",\"seed\":").Append(SeedOf(data));
            sb.Append(",\"planets\":{");

            planetCount = 0;
            buildingCount = 0;
            poolCount = 0;
            storageCount = 0;
            splitterCount = 0;
            sorterCount = 0;
            bool firstPlanet = true;

            // Rules and recycler points may sit on a planet with no quality table yet; give it one so they are written.
            foreach (int id in QualityData.PlanetIdsWithRules()) QualityData.GetOrCreate(id);
            // Each GetOrCreate call adds a table that the loop below then writes, so these planets
            // appear in the document even when their other lists are empty.
            foreach (int id in QualityData.PlanetIdsWithRecyclers()) QualityData.GetOrCreate(id);

            foreach (KeyValuePair<int, PlanetQuality> kv in QualityData.planets)
            {
                PlanetQuality pq = kv.Value;
                // Null tables are skipped entirely and not counted.
                if (pq == null) continue;

                if (!firstPlanet) sb.Append(',');
                firstPlanet = false;
                planetCount++;

                // Invariant culture keeps the key in plain digits, matching the invariant
                // int.TryParse in ApplyDocument.
                sb.Append('"').Append(kv.Key.ToString(CultureInfo.InvariantCulture)).Append("\":{");

                // Buildings (planet-local incCount array -> sparse object list).
                sb.Append("\"buildings\":[");
                bool firstB = true;
                // Only non-zero values are written; for example buildingInc {0,0,5} becomes
                // [{"e":2,"i":5}].
                if (pq.buildingInc != null)
                {
                    for (int i = 0; i < pq.buildingInc.Length; i++)
                    {
                        int v = pq.buildingInc[i];
                        if (v == 0) continue;
                        if (!firstB) sb.Append(',');
                        firstB = false;
                        sb.Append("{\"e\":").Append(i).Append(",\"i\":").Append(v).Append('}');
                        buildingCount++;
                    }
                }
                sb.Append("],\"pools\":[");

                // Splitters poolInc/poolCount (same entityId indexing).
                bool firstP = true;
                if (pq.poolInc != null && pq.poolCount != null)
                {
                    // Capped at the shorter array, so indices past it are never read or written.
                    int len = Math.Min(pq.poolInc.Length, pq.poolCount.Length);
                    for (int i = 0; i < len; i++)
                    {
                        int inc = pq.poolInc[i];
                        int cnt = pq.poolCount[i];
                        // A pool entry is kept when either value is non-zero, for example pi 0
                        // with pc 3.
                        if (inc == 0 && cnt == 0) continue;
                        if (!firstP) sb.Append(',');
                        firstP = false;
                        sb.Append("{\"e\":").Append(i).Append(",\"pi\":").Append(inc).Append(",\"pc\":").Append(cnt).Append('}');
                        poolCount++;
                    }
                }
                sb.Append("],\"inputs\":[");
                bool firstI = true;
                if (pq.inputLevel != null)
                {
                    for (int i = 0; i < pq.inputLevel.Length; i++)
                    {
                        int level = pq.inputLevel[i];
                        if (level < 0) continue; // never assigned: do not write the full array
                        if (!firstI) sb.Append(',');
                        firstI = false;
                        sb.Append("{\"e\":").Append(i).Append(",\"l\":").Append(level).Append('}');
                    }
                }
                sb.Append("],\"storages\":[");

                // Storage overflow records for this planet.
                bool firstS = true;
                // Records come from the StorageGrids save snapshot, which is cleared after every
                // planet is written.
                List<StorageGrids.OverflowRecord> overflow = StorageGrids.OverflowForPlanet(kv.Key);
                if (overflow != null)
                {
                    for (int i = 0; i < overflow.Count; i++)
                    {
                        StorageGrids.OverflowRecord rec = overflow[i];
                        // Records without cells are dropped, so this writer never emits a storage
                        // entry with an empty cells list.
                        if (rec.cells == null || rec.cells.Count == 0) continue;
                        if (!firstS) sb.Append(',');
                        firstS = false;
                        sb.Append("{\"e\":").Append(rec.entityId).Append(",\"b\":").Append(rec.baseGrids).Append(",\"cells\":[");
                        for (int c = 0; c < rec.cells.Count; c++)
                        {
                            if (c > 0) sb.Append(',');
                            StorageGrids.OverflowCell cell = rec.cells[c];
                            sb.Append("{\"g\":").Append(cell.grid)
                              .Append(",\"i\":").Append(cell.itemId)
                              .Append(",\"f\":").Append(cell.filter)
                              .Append(",\"c\":").Append(cell.count)
                              .Append(",\"s\":").Append(cell.stackSize)
                              .Append(",\"q\":").Append(cell.inc)
                              .Append('}');
                        }
                        sb.Append("]}");
                        storageCount++;
                    }
                }
                // Null for a planet with no filter table; both rule sections below then stay
                // empty.
                QualityData.PlanetFilterTable filters = QualityData.FiltersForSave(kv.Key);
                sb.Append("],\"splittersV2\":[");

                // Per-port packed rules; only entities and ports with a non-empty rule are written.
                bool firstSv2 = true;
                // A zero rule count skips scanning all capacity entities.
                if (filters != null && filters.splitterRuleCount > 0)
                {
                    int capacity = filters.capacity;
                    for (int eId = 0; eId < capacity; eId++)
                    {
                        int baseIndex = eId * SplitterPortsPerEntity;
                        // Stops at the first entity whose four slots would run past splitterRules,
                        // so a shorter array is read only as far as it goes.
                        if (baseIndex + SplitterPortsPerEntity > filters.splitterRules.Length) break;
                        bool anyRule = false;
                        // This first pass only decides whether the entity gets an entry, so no
                        // entity is written with an empty "o" array.
                        for (int port = 0; port < SplitterPortsPerEntity; port++)
                        {
                            if (!QualityMath.SplitterRuleIsEmpty(filters.splitterRules[baseIndex + port])) { anyRule = true; break; }
                        }
                        if (!anyRule) continue;
                        if (!firstSv2) sb.Append(',');
                        firstSv2 = false;
                        sb.Append("{\"e\":").Append(eId).Append(",\"o\":[");
                        bool firstPort = true;
                        for (int port = 0; port < SplitterPortsPerEntity; port++)
                        {
                            int rule = filters.splitterRules[baseIndex + port];
                            if (QualityMath.SplitterRuleIsEmpty(rule)) continue;
                            if (!firstPort) sb.Append(',');
                            firstPort = false;
                            // Each rule is unpacked into item and minimum level; ApplyDocument
                            // packs them back with PackSplitterRule.
                            sb.Append("{\"p\":").Append(port)
                              .Append(",\"i\":").Append(QualityMath.SplitterRuleItem(rule))
                              .Append(",\"m\":").Append(QualityMath.SplitterRuleMin(rule))
                              .Append('}');
                            // Counts ports, not entities, so one splitter with three ruled ports
                            // adds 3.
                            splitterCount++;
                        }
                        sb.Append("]}");
                    }
                }

                sb.Append("],\"sorters\":[");

                // Normal sorter min levels, as a sparse entity -> min list.
                bool firstSo = true;
                if (filters != null && filters.sorterRuleCount > 0)
                {
                    for (int eId = 0; eId < filters.sorterMin.Length; eId++)
                    {
                        int v = filters.sorterMin[eId];
                        // Zero or negative means no minimum is set for that sorter.
                        if (v <= 0) continue;
                        if (!firstSo) sb.Append(',');
                        firstSo = false;
                        sb.Append("{\"e\":").Append(eId).Append(",\"m\":").Append(v).Append('}');
                        sorterCount++;
                    }
                }
                sb.Append(']');
                // Called after the sorters list and before the planet's closing brace, so its
                // output goes inside this planet's object.
                QualityData.AppendRecyclersJson(sb, kv.Key);
                sb.Append('}');
            }

            // The overflow snapshot has been written; drop it.
            StorageGrids.ClearSaveSnapshot();

            // Closes the planets object and then the root object.
            sb.Append("}}");
            return sb.ToString();
        }

        private static int ApplyDocument(Dictionary<string, object> root, GameData data,
            out int planetCount, out int buildingCount, out int poolCount,
            out int storageCount, out int splitterCount, out int sorterCount)
        {
            planetCount = 0;
            buildingCount = 0;
            poolCount = 0;
            storageCount = 0;
            splitterCount = 0;
            sorterCount = 0;

            Dictionary<string, object> planets = GetDict(root, "planets");
            if (planets == null) return -1;

            // Sums every applied entry across all sections, plus the count ApplyRecyclersJson
            // returns; that count is not added to any of the named out counters.
            int loaded = 0;
            foreach (KeyValuePair<string, object> pair in planets)
            {
                int planetId;
                // Keys that are not integers, or are negative, are skipped without being counted.
                if (!int.TryParse(pair.Key, NumberStyles.Integer, CultureInfo.InvariantCulture, out planetId) || planetId < 0) continue;

                // Sizes the planet's quality tables to its factory's entity pool before any setter
                // writes entity indices into them.
                EnsurePlanetCapacity(data, planetId);

                Dictionary<string, object> node = pair.Value as Dictionary<string, object>;
                if (node == null) continue;
                planetCount++;

                // Buildings.
                List<object> buildings = GetList(node, "buildings");
                if (buildings != null)
                {
                    foreach (object o in buildings)
                    {
                        Dictionary<string, object> b = o as Dictionary<string, object>;
                        if (b == null) continue;
                        int e = GetInt(b, "e");
                        int inc = GetInt(b, "i");
                        // Non-positive values are dropped; for example i=300 is stored as 255 by
                        // the clamp below.
                        if (e < 0 || inc <= 0) continue;
                        // Stored as a byte, so clamp to 255.
                        QualityData.SetBuildingInc(planetId, e, (byte)Math.Min(inc, 255));
                        buildingCount++;
                        loaded++;
                    }
                }

                // Pools (splitters).
                List<object> pools = GetList(node, "pools");
                if (pools != null)
                {
                    foreach (object o in pools)
                    {
                        Dictionary<string, object> p = o as Dictionary<string, object>;
                        if (p == null) continue;
                        int e = GetInt(p, "e");
                        if (e < 0) continue;
                        // No range check is applied to pi or pc, and a missing key reads as 0, so
                        // any values are passed to SetPool.
                        QualityData.SetPool(planetId, e, GetInt(p, "pi"), GetInt(p, "pc"));
                        poolCount++;
                        loaded++;
                    }
                }

                // Input grade levels, clamped to 10.
                List<object> inputs = GetList(node, "inputs");
                if (inputs != null)
                {
                    foreach (object o in inputs)
                    {
                        Dictionary<string, object> input = o as Dictionary<string, object>;
                        if (input == null) continue;
                        int e = GetInt(input, "e");
                        int level = GetInt(input, "l");
                        // Entity 0 and negative levels are skipped; for example l=15 is stored as
                        // 10.
                        if (e <= 0 || level < 0) continue;
                        QualityData.SetInputLevel(planetId, e, (short)Math.Min(level, 10));
                        loaded++;
                    }
                }

                // Storages.
                List<object> storages = GetList(node, "storages");
                if (storages != null)
                {
                    foreach (object o in storages)
                    {
                        Dictionary<string, object> s = o as Dictionary<string, object>;
                        if (s == null) continue;
                        int e = GetInt(s, "e");
                        int baseGrids = GetInt(s, "b");
                        // Entity 0 or a non-positive base grid count skips the whole record,
                        // including its cells.
                        if (e <= 0 || baseGrids <= 0) continue;

                        List<StorageGrids.OverflowCell> cells = null;
                        List<object> cellList = GetList(s, "cells");
                        if (cellList != null)
                        {
                            cells = new List<StorageGrids.OverflowCell>(cellList.Count);
                            foreach (object co in cellList)
                            {
                                Dictionary<string, object> cellNode = co as Dictionary<string, object>;
                                if (cellNode == null) continue;
                                StorageGrids.OverflowCell cell = new StorageGrids.OverflowCell();
                                cell.grid = GetInt(cellNode, "g");
                                cell.itemId = GetInt(cellNode, "i");
                                cell.filter = GetInt(cellNode, "f");
                                cell.count = GetInt(cellNode, "c");
                                cell.stackSize = GetInt(cellNode, "s");
                                cell.inc = GetInt(cellNode, "q");
                                // A bad cell is dropped, but the record is still applied. If every
                                // cell is dropped the list is empty, and if "cells" is missing the
                                // list is null.
                                if (cell.grid < 0 || cell.itemId <= 0 || cell.count <= 0) continue;
                                cells.Add(cell);
                            }
                        }
                        // Applied per record, with no check against the planet's entity pool.
                        StorageGrids.ApplyLoadedStorage(planetId, e, baseGrids, cells);
                        storageCount++;
                        loaded++;
                    }
                }

                // Per-port splitter rules; empty rules are skipped.
                List<object> splittersV2 = GetList(node, "splittersV2");
                if (splittersV2 != null)
                {
                    foreach (object so in splittersV2)
                    {
                        Dictionary<string, object> entry = so as Dictionary<string, object>;
                        if (entry == null) continue;
                        int e = GetInt(entry, "e");
                        // Entity 0 or a negative entity index skips every port of that entry.
                        if (e <= 0) continue;
                        List<object> portsList = GetList(entry, "o");
                        if (portsList != null)
                        {
                            foreach (object po in portsList)
                            {
                                Dictionary<string, object> pe = po as Dictionary<string, object>;
                                if (pe == null) continue;
                                int portIndex = GetInt(pe, "p");
                                int filterItem = GetInt(pe, "i");
                                int minLvl = GetInt(pe, "m");
                                // Ports whose item and minimum pack to the empty rule are skipped
                                // and not counted.
                                int packed = QualityMath.PackSplitterRule(filterItem, minLvl);
                                if (QualityMath.SplitterRuleIsEmpty(packed)) continue;
                                QualityData.SetSplitterRule(planetId, e, portIndex, packed);
                                splitterCount++;
                                loaded++;
                            }
                        }
                    }
                }

                // Normal sorter min levels.
                List<object> sorters = GetList(node, "sorters");
                if (sorters != null)
                {
                    foreach (object so in sorters)
                    {
                        Dictionary<string, object> entry = so as Dictionary<string, object>;
                        if (entry == null) continue;
                        int e = GetInt(entry, "e");
                        int minLevel = GetInt(entry, "m");
                        // The minimum has to be positive and must also pass
                        // QualityMath.ValidateSorterMin.
                        if (e <= 0 || minLevel <= 0 || !QualityMath.ValidateSorterMin(minLevel)) continue;
                        QualityData.SetSorterMin(planetId, e, minLevel);
                        sorterCount++;
                        loaded++;
                    }
                }

                // Per-entity recycler gate.
                loaded += QualityData.ApplyRecyclersJson(planetId, node);

                // Legacy 'splitters' node is ignored; log at most once per process.
                if (!_legacySplitterNodeLogged)
                {
                    // Only checked while the flag is unset, so after the first notice this lookup
                    // is skipped for every later planet.
                    List<object> legacyList = GetList(node, "splitters");
                    if (legacyList != null && legacyList.Count > 0)
                    {
                        _legacySplitterNodeLogged = true;
                        QualityEnv.LogInfo("[QSystem][save] legacy 'splitters' node ignored (pre-v0.16.1 quality-priority flag): set per-port rules in the splitter window");
                    }
                }
            }

            // Requested once after the loop, even when the planets object is empty.
            StorageGrids.RequestFullSweep();

            return loaded;
        }

        private static void EnsurePlanetCapacity(GameData data, int planetId)
        {
            try
            {
                // Any missing link leaves capacity unchanged and returns: no factories array, no
                // galaxy, unknown planet, a factory index outside the array (such as -1), or a
                // null factory.
                if (data == null || data.factories == null || data.galaxy == null) return;
                PlanetData pd = data.galaxy.PlanetById(planetId);
                if (pd == null) return;
                int fac = pd.factoryIndex;
                if (fac < 0 || fac >= data.factories.Length) return;
                PlanetFactory factory = data.factories[fac];
                if (factory != null && factory.entityPool != null)
                {
                    QualityData.EnsureCapacity(planetId, factory.entityPool.Length);
                }
            }
            catch (Exception e)
            {
                QualityEnv.WarnOnce("save.capacity", e);
            }
        }

        /// <summary>
        /// A null or empty slot name falls back to the running game's name.
        /// </summary>
        private static string GetExpectedGameName(string saveName)
        {
            if (!string.IsNullOrEmpty(saveName)) return saveName;
            return CurrentGameName();
        }

        private static bool IsAutoSaveName(string saveName)
        {
            return !string.IsNullOrEmpty(saveName) && saveName.StartsWith(AutoSavePrefix, StringComparison.OrdinalIgnoreCase);
        }

        private static GameData CurrentData()
        {
            // A failure reading GameMain.data becomes null, which SeedOf then turns into seed 0.
            try { return GameMain.data; }
            catch (Exception) { return null; }
        }

        private static int SeedOf(GameData data)
        {
            try
            {
                // Returning 0 here means "unknown", and SaveGuard treats it as a reason to skip
                // the seed check.
                if (data == null || data.gameDesc == null) return 0;
                return data.gameDesc.galaxySeed;
            }
            catch (Exception) { return 0; }
        }

        private static int CurrentSeed()
        {
            return SeedOf(CurrentData());
        }

        private static string CurrentGameName()
        {
            // An empty name on failure makes ValidateGameName skip the name comparison.
            try { return GameMain.data != null ? GameMain.data.gameName : ""; }
            catch (Exception) { return ""; }
        }

        private static string SafeGameName(GameData data)
        {
            // Used for both the log text and the expected name, so a nameless game neither fails
            // validation nor breaks logging.
            try { return data != null && data.gameName != null ? data.gameName : ""; }
            catch (Exception) { return ""; }
        }

        private static string SanitizeFileName(string name)
        {
            if (string.IsNullOrEmpty(name)) return "";
            StringBuilder sb = new StringBuilder(name.Length);
            // The explicit character list is checked first, so Windows-reserved characters are
            // replaced even on platforms where GetInvalidFileNameChars returns fewer entries. Each
            // rejected character becomes '_'.
            char[] invalid = Path.GetInvalidFileNameChars();
            for (int i = 0; i < name.Length; i++)
            {
                char c = name[i];
                bool bad = c == '/' || c == '\\' || c == ':' || c == '*' || c == '?'
                           || c == '"' || c == '<' || c == '>' || c == '|';
                for (int j = 0; !bad && j < invalid.Length; j++)
                {
                    if (c == invalid[j]) bad = true;
                }
                sb.Append(bad ? '_' : c);
            }
            // Trimmed after replacement, so "  a?  " becomes "a_".
            return sb.ToString().Trim();
        }

        private static void WarnEmbeddedIgnored(GameData data, string message)
        {
            if (Plugin.Log != null)
                Plugin.Log.LogWarning("[QSystem][save] embedded quality trailer ('" + SafeGameName(data) + "') -> ignored: " + message);
        }

        private static void Warn(string saveName, string message, string path)
        {
            if (Plugin.Log != null)
                Plugin.Log.LogWarning("[QSystem][save] '" + saveName + "' (" + path + "): " + message);
        }

        /// <summary>
        /// A present key with a value of another type returns null, the same result as a missing
        /// key.
        /// </summary>
        private static Dictionary<string, object> GetDict(Dictionary<string, object> source, string key)
        {
            object value;
            if (source != null && source.TryGetValue(key, out value))
                return value as Dictionary<string, object>;
            return null;
        }

        private static List<object> GetList(Dictionary<string, object> source, string key)
        {
            object value;
            if (source != null && source.TryGetValue(key, out value))
                return value as List<object>;
            return null;
        }

        private static int GetInt(Dictionary<string, object> source, string key)
        {
            object value;
            // Missing, null or unparsable values read as 0, which the apply loops' range checks
            // then handle like any other 0.
            if (source == null || !source.TryGetValue(key, out value) || value == null) return 0;
            // Longs are cast without clamping, unlike SaveGuard.ReadInt. Doubles use Math.Round's
            // round-half-to-even rule, so 2.5 gives 2 and 3.5 gives 4.
            if (value is long) return (int)(long)value;
            if (value is double) return (int)Math.Round((double)value);
            int n;
            if (value is string && int.TryParse((string)value, NumberStyles.Integer, CultureInfo.InvariantCulture, out n)) return n;
            return 0;
        }
    }
}

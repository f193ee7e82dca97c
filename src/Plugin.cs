/*
 * BepInEx entry point. Awake loads configuration, logs build and configuration details and applies
 * the quality tables. It then installs Harmony patches, first by scanning the assembly for patch
 * attributes and then through each feature's explicit Apply call, logging each one's Describe
 * text. Config/tables and patching run in separate try blocks, so a failure in the first still
 * lets the patches install. Each frame, Update polls until the game's item database is populated,
 * then reapplies the tables and runs the startup audit once. It also handles developer hotkeys and
 * ticks the halo and storage-grid components.
 */
using System;
using BepInEx;
using BepInEx.Logging;
using DSPQualitySystem.Diag;
using DSPQualitySystem.Patches;
using HarmonyLib;
using UnityEngine;

namespace DSPQualitySystem
{
    /// <summary>
    /// The GUID also serves as the Harmony instance id created in Awake.
    /// </summary>
    [BepInPlugin(GUID, "DSP Quality System", VERSION)]
    public class Plugin : BaseUnityPlugin
    {
        public const string GUID = "dsp.qualitysystem";
        public const string VERSION = "0.19.2";

        /// <summary>
        /// Static logger shared with other classes; BuildQualityStash checks it for null before
        /// warning. It is assigned first in Awake so that everything after it can log.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// Set once the startup report has either run or thrown, after which Update stops calling
        /// PollStartup.
        /// </summary>
        private bool _startupReported;
        /// <summary>
        /// Frame counter that PollStartup uses to limit its checks to every 30th call.
        /// </summary>
        private int _pollTicks;

        void Awake()
        {
            Log = Logger;
            // Config and tables are set up before any patching so later code can read
            // QualityConfig values. An exception here is logged and Awake still continues to the
            // patching block.
            try
            {
                QualityConfig.Init(Config);
                Log.LogInfo("[QSystem] === DSP Quality System v" + VERSION + " ===");
                LogBuildInfo();
                LogConfig();
                Log.LogInfo("[QSystem] rule: miner rolls = floor(points/2) (multi-point ore, cap = half); extra upgrade above=" +
                            QualityConfig.ExtraUpgradeAboveClamped + " guaranteed +2 at=" + QualityConfig.DoubleUpgradeAtClamped);
                // Tables are applied here tagged "Awake" and again from PollStartup tagged "LDB
                // ready" once the item database has loaded.
                QualityTables.Apply("Awake");
            }
            catch (Exception e) { Log.LogError("[QSystem] Awake (config/tables) failed: " + e); }

            try
            {
                var harmony = new Harmony(GUID);
                // Installs every attribute-declared patch in this assembly. The loop below only
                // counts and names the methods Harmony reports as patched, for the log.
                harmony.PatchAll(typeof(Plugin).Assembly);
                int n = 0; var names = new System.Text.StringBuilder();
                foreach (var m in harmony.GetPatchedMethods())
                {
                    n++; if (names.Length > 0) names.Append(", ");
                    // A patched method with no declaring type is listed as "?".
                    names.Append(m.DeclaringType == null ? "?" : m.DeclaringType.Name).Append('.').Append(m.Name);
                }
                Log.LogInfo("[QSystem] Harmony PatchAll OK, harmony=" +
                            typeof(Harmony).Assembly.GetName().Version + " patchedMethods=" + n);
                Log.LogInfo("[QSystem] patched: " + names);

                // Each feature below is applied manually on the same Harmony instance and then
                // logs its Describe string. Because they share one try block, an exception in any
                // Apply skips all the ones after it.
                Speed.Apply(harmony);
                Log.LogInfo("[QSystem][speed] " + Speed.Describe());
                StationCharge.Apply(harmony);
                Log.LogInfo("[QSystem][charge] " + StationCharge.Describe());
                Dismantle.Apply(harmony);
                Log.LogInfo("[QSystem][dismantle] " + Dismantle.Describe());
                Isolation.Apply(harmony);
                Log.LogInfo("[QSystem][isolation] " + Isolation.Describe());
                ConsumePriority.Apply(harmony);
                Log.LogInfo("[QSystem][consume] " + ConsumePriority.Describe());
                DeferredPay.Apply(harmony);
                Log.LogInfo("[QSystem][deferred] " + DeferredPay.Describe());
                ConstructionGuard.Apply(harmony);
                Log.LogInfo("[QSystem][construction] " + ConstructionGuard.Describe());
                LabSpeed.Apply(harmony);
                Log.LogInfo("[QSystem][lab] " + LabSpeed.Describe());
                TurretFireRate.Apply(harmony);
                Log.LogInfo("[QSystem][turret] " + TurretFireRate.Describe());
                PowerGen.Apply(harmony);
                Log.LogInfo("[QSystem][powergen] " + PowerGen.Describe());
                PowerRange.Apply(harmony);
                Log.LogInfo("[QSystem][powerrange] " + PowerRange.Describe());
                Launcher.Apply(harmony);
                Log.LogInfo("[QSystem][launcher] " + Launcher.Describe());
                Sprayer.Apply(harmony);
                Log.LogInfo("[QSystem][sprayer] " + Sprayer.Describe());
                StorageGridsPatch.Apply(harmony);
                Log.LogInfo("[QSystem][storage] " + StorageGridsPatch.Describe());
                SplitterFilter.Apply(harmony);
                Log.LogInfo("[QSystem][splitterfilter] " + SplitterFilter.Describe());
                QualityFilterPicker.Apply(harmony);
                Log.LogInfo("[QSystem][filterpicker] " + QualityFilterPicker.Describe());
                SorterFilter.Apply(harmony);
                Log.LogInfo("[QSystem][sorterfilter] " + SorterFilter.Describe());
                SorterFilterUi.Apply(harmony);
                Log.LogInfo("[QSystem][sorterfilter] " + SorterFilterUi.Describe());
                FilterCopy.Apply(harmony);
                Log.LogInfo("[QSystem][filtercopy] " + FilterCopy.Describe());
                ItemQualityBadges.Apply(harmony);
                Log.LogInfo("[QSystem][badges] " + ItemQualityBadges.Describe());
                SprayCount.Apply(harmony);
                Log.LogInfo("[QSystem][spraycount] " + SprayCount.Describe());
                Recycler.Apply(harmony);
                Log.LogInfo("[QSystem][recycler] " + Recycler.Describe());
                OrbitalRingCompat.Apply(harmony);
                Log.LogInfo("[QSystem][orbitalring] " + OrbitalRingCompat.Describe());
                InstantBuildCapture.Apply(harmony);
                Log.LogInfo("[QSystem][build] " + InstantBuildCapture.Describe());
                // The halo is installed by handing it the plugin's own GameObject rather than
                // through Harmony.
                TenPointHalo.Install(gameObject);
                Log.LogInfo("[QSystem][halo] " + TenPointHalo.Describe());
            }
            catch (Exception e) { Log.LogError("[QSystem] Harmony PatchAll failed: " + e); }
        }

        /// <summary>
        /// Runs every frame in a fixed order: startup poll, hotkeys, halo tick, storage-grid tick.
        /// An exception in one step skips the later steps for that frame and is passed to
        /// QualityEnv.WarnOnce under the key "plugin.update".
        /// </summary>
        void Update()
        {
            try
            {
                if (!_startupReported) PollStartup();
                HandleHotkeys();
                TenPointHalo.Tick();
                StorageGrids.Tick();
            }
            catch (Exception e) { QualityEnv.WarnOnce("plugin.update", e); }
        }

        void PollStartup()
        {
            _pollTicks++;
            // At 60 frames per second this check passes about twice a second.
            if (_pollTicks % 30 != 0) return;                 // ~2x/sec
            try
            {
                // Returning without setting _startupReported makes the check repeat on later
                // frames. It repeats until LDB.items exists and holds at least 100 entries; an
                // array of 50 entries, for example, counts as not yet loaded.
                if (LDB.items == null) return;
                var dataArray = LDB.items.dataArray;
                if (dataArray == null || dataArray.Length < 100) return;

                // The flag is set before the report runs, so the report happens at most once even
                // if it throws; the catch below also sets the flag.
                _startupReported = true;
                Log.LogInfo("[QSystem] LDB ready (items=" + dataArray.Length + "), running startup report.");
                QualityTables.Apply("LDB ready");
                StartupAudit.Run();
                Log.LogInfo("[QSystem] === startup report complete ===");
            }
            catch (Exception e) { _startupReported = true; Log.LogError("[QSystem] startup report failed: " + e); }
        }

        void HandleHotkeys()
        {
            // Hotkeys work only when QualityConfig.DevMode is on. Each key is checked on its own,
            // so several probes can fire in the same frame.
            if (!QualityConfig.DevMode) return;
            if (Input.GetKeyDown(KeyCode.F5)) Probes.DumpAssemblers();
            if (Input.GetKeyDown(KeyCode.F7)) Probes.DumpPicks();
            if (Input.GetKeyDown(KeyCode.F8)) Probes.DumpTables();
            if (Input.GetKeyDown(KeyCode.F9)) Probes.DumpBuildingInc();
            if (Input.GetKeyDown(KeyCode.F10)) Probes.InjectHandItemQuality();
            if (Input.GetKeyDown(KeyCode.F11)) Probes.InjectAimedBuildingQuality();
            if (Input.GetKeyDown(KeyCode.F12)) Probes.DumpMinerStats();
            if (Input.GetKeyDown(KeyCode.F6)) Probes.DumpAimedMiner();
        }

        /// <summary>
        /// Logs the DLL path, its last-write time, the assembly version and the game and Unity
        /// versions. Any failure is logged as a warning with only the exception message.
        /// </summary>
        void LogBuildInfo()
        {
            try
            {
                var path = System.Reflection.Assembly.GetExecutingAssembly().Location;
                string mtime = "-";
                // mtime stays "-" when the assembly location is empty or the file is missing.
                if (!string.IsNullOrEmpty(path) && System.IO.File.Exists(path))
                    mtime = System.IO.File.GetLastWriteTime(path).ToString("yyyy-MM-dd HH:mm:ss");
                Log.LogInfo("[QSystem] build: dll=" + path);
                Log.LogInfo("[QSystem] build: mtime=" + mtime + " assembly=" + typeof(Plugin).Assembly.GetName().Version);
                Log.LogInfo("[QSystem] env: game=" + Application.version + " unity=" + Application.unityVersion);
            }
            catch (Exception e) { Log.LogWarning("[QSystem] build info failed: " + e.Message); }
        }

        /// <summary>
        /// Writes two log lines: the first holds entries read through .Value, the second holds the
        /// values QualityConfig exposes as built-in constants. It is called from Awake after
        /// QualityConfig.Init.
        /// </summary>
        void LogConfig()
        {
            Log.LogInfo("[QSystem] cfg isolateBuildingStacks=" + QualityConfig.IsolateBuildingStacks.Value +
                        " isolateStorageContainers=" + QualityConfig.IsolateStorageContainers.Value +
                        " | speedBonus=" + QualityConfig.SpeedBonus.Value +
                        " chargeBonus=" + QualityConfig.ChargeBonus.Value +
                        " labSpeedBonus=" + QualityConfig.LabSpeedBonus.Value +
                        " turretFireRateBonus=" + QualityConfig.TurretFireRateBonus.Value +
                        " powerGenBonus=" + QualityConfig.PowerGenBonus.Value +
                        " launcherSpeedBonus=" + QualityConfig.LauncherSpeedBonus.Value +
                        " sprayerIncBonus=" + QualityConfig.SprayerIncBonus.Value +
                        " | itemQualityBadges=" + QualityConfig.ItemQualityBadges.Value +
                        " itemQualityBadgeStyle=" + QualityConfig.ItemQualityBadgeStyleNormalized +
                        " itemQualityBadgeMinPoints=" + QualityConfig.ItemQualityBadgeMinPointsClamped +
                        " tenPointMarkerStyle=" + QualityConfig.MarkerStyleName +
                        " tenPointHaloSize=" + QualityConfig.TenPointHaloSizeClamped.ToString("F2") +
                        " tenPointHaloPulse=" + QualityConfig.HaloPulseEnabled +
                        " tenPointHaloSpin=" + QualityConfig.HaloSpinClamped.ToString("F1"));
            // speedBonusMode and tenPointHaloColor are written as literal text here rather than
            // read from QualityConfig.
            Log.LogInfo("[QSystem] cfg builtin=(internal constants, no longer user-editable) enabled=" + QualityConfig.EnabledValue +
                        " incPerPoint=" + QualityConfig.IncPerPointValue +
                        " powerPerPoint=" + QualityConfig.PowerPerPointValue +
                        " buildingChancePerPoint=" + QualityConfig.BuildingChancePerPointValue.ToString("F2") +
                        " minerChancePerPoint=" + QualityConfig.MinerChancePerPointValue.ToString("F2") +
                        " maxUpgradeChance=" + QualityConfig.MaxUpgradeChanceValue +
                        " maxQuality=" + QualityConfig.MaxQualityValue +
                        " giveDismantleInc=" + QualityConfig.GiveDismantleIncValue +
                        " speedPerPoint=" + QualityConfig.SpeedPerPointValue.ToString("F2") +
                        " maxSpeedBonus=" + QualityConfig.MaxSpeedBonusValue.ToString("F2") +
                        " chargePerPoint=" + QualityConfig.ChargePerPointValue.ToString("F2") +
                        " maxChargeBonus=" + QualityConfig.MaxChargeBonusValue.ToString("F2") +
                        " speedBonusMode=curve" +
                        " extraUpgradeAbove=" + QualityConfig.ExtraUpgradeAboveValue +
                        " doubleUpgradeAt=" + QualityConfig.DoubleUpgradeAtValue +
                        " preferHighQualityConsume=" + QualityConfig.PreferHighQualityConsumeValue +
                        " tenPointHaloColor=FFD24A" +
                        " tenPointHaloLift=" + QualityConfig.TenPointHaloLiftValue.ToString("F2") +
                        " tenPointHaloMax=" + QualityConfig.TenPointHaloMaxValue +
                        " storageQualityGrids=" + QualityConfig.StorageQualityGridsValue +
                        " storageQualityGridsPerPoint=" + QualityConfig.StorageQualityGridsPerPointValue.ToString("F2") +
                        " storageQualityGridsMax=" + QualityConfig.StorageQualityGridsMaxValue +
                        " splitterQualityFilter=" + QualityConfig.SplitterQualityFilterValue +
                        " sorterQualityFilter=" + QualityConfig.SorterQualityFilterValue +
                        " debugProbes=" + QualityConfig.DevMode +
                        " (env DSPQS_DEV=1 enables debug hotkeys/probes)");
        }
    }
}

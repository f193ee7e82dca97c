using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;

namespace DSPQualitySystem
{
    public static class QualityConfig
    {
        public const string Section = "quality";

        /// <summary>v0.12.0: canonical DEFAULTS live in-source (compile-enforced).</summary>
        public const bool EnabledValue = true;
        public const int IncPerPointValue = 100;
        public const int PowerPerPointValue = 250;
        public const float BuildingChancePerPointValue = 1.5f;
        public const float MinerChancePerPointValue = 100f;
        public const int MaxUpgradeChanceValue = 60;
        public const int MaxQualityValue = 10;
        public const bool GiveDismantleIncValue = true;
        public const int DebugInjectPointsValue = 4;
        public const string SpeedBonusModeValue = "curve";
        public const float SpeedPerPointValue = 2f;
        public const float MaxSpeedBonusValue = 50f;
        public const float ChargePerPointValue = 2f;
        public const float MaxChargeBonusValue = 50f;
        public const int ExtraUpgradeAboveValue = 6;
        public const int DoubleUpgradeAtValue = 10;
        public const bool PreferHighQualityConsumeValue = true;
        public const string TenPointHaloColorValue = "FFD24A";
        public const float TenPointHaloLiftValue = 1.2f;
        public const int TenPointHaloMaxValue = 64;
        public const bool TenPointHaloValue = true;
        public const bool StorageQualityGridsValue = false;
        public const float StorageQualityGridsPerPointValue = 0.5f;
        public const int StorageQualityGridsMaxValue = 20;
        public const bool SplitterQualityFilterValue = true;
        public const bool SorterQualityFilterValue = true;
        public const bool PowerRangeBonusValue = true;

        // v0.9.0 Adjust: additional player settings, bound from the cfg file.
        public static ConfigEntry<bool> IsolateBuildingStacks;
        public static ConfigEntry<bool> IsolateStorageContainers;
        public static ConfigEntry<bool> SpeedBonus;                 // which effects to apply
        public static ConfigEntry<bool> ChargeBonus;
        public static ConfigEntry<bool> LabSpeedBonus;
        public static ConfigEntry<bool> TurretFireRateBonus;
        public static ConfigEntry<bool> PowerGenBonus;
        public static ConfigEntry<bool> LauncherSpeedBonus;
        public static ConfigEntry<bool> SprayerIncBonus;
        public static ConfigEntry<bool> ItemQualityBadges;          // overlay on quality 1+ items (v0.10.0: default ON)
        public static ConfigEntry<string> ItemQualityBadgeStyle;    // v0.10.0 stylization: number (default)
        public static ConfigEntry<int> ItemQualityBadgeMinPoints;   // hide badges below this point count
        public static ConfigEntry<string> TenPointMarkerStyle;      // v0.11.0: auto (default), halo, none
        public static ConfigEntry<float> TenPointHaloSize;          // v0.10.0 + v0.11.0 widened to 0.3..3.0
        public static ConfigEntry<bool> TenPointHaloPulse;
        public static ConfigEntry<float> TenPointHaloSpin;

        public static void Init(ConfigFile cfg)
        {
            IsolateBuildingStacks = cfg.Bind(Section, "isolateBuildingStacks", true,
                QualityConfigText.DescriptionOf("isolateBuildingStacks"));
            IsolateStorageContainers = cfg.Bind(Section, "isolateStorageContainers", true,
                QualityConfigText.DescriptionOf("isolateStorageContainers"));
            SpeedBonus = cfg.Bind(Section, "speedBonus", true,
                QualityConfigText.DescriptionOf("speedBonus"));
            ChargeBonus = cfg.Bind(Section, "chargeBonus", true,
                QualityConfigText.DescriptionOf("chargeBonus"));
            LabSpeedBonus = cfg.Bind(Section, "labSpeedBonus", true,
                QualityConfigText.DescriptionOf("labSpeedBonus"));
            TurretFireRateBonus = cfg.Bind(Section, "turretFireRateBonus", true,
                QualityConfigText.DescriptionOf("turretFireRateBonus"));
            PowerGenBonus = cfg.Bind(Section, "powerGenBonus", true,
                QualityConfigText.DescriptionOf("powerGenBonus"));
            LauncherSpeedBonus = cfg.Bind(Section, "launcherSpeedBonus", true,
                QualityConfigText.DescriptionOf("launcherSpeedBonus"));
            SprayerIncBonus = cfg.Bind(Section, "sprayerIncBonus", true,
                QualityConfigText.DescriptionOf("sprayerIncBonus"));
            ItemQualityBadges = cfg.Bind(Section, "itemQualityBadges", true,
                QualityConfigText.DescriptionOf("itemQualityBadges"));
            ItemQualityBadgeStyle = cfg.Bind(Section, "itemQualityBadgeStyle", QualityMath.BadgeStyleNumber,
                QualityConfigText.DescriptionOf("itemQualityBadgeStyle"));
            ItemQualityBadgeMinPoints = cfg.Bind(Section, "itemQualityBadgeMinPoints", QualityMath.BadgeDefaultMinPoints,
                QualityConfigText.DescriptionOf("itemQualityBadgeMinPoints"));
            TenPointMarkerStyle = cfg.Bind(Section, "tenPointMarkerStyle", "auto",
                QualityConfigText.DescriptionOf("tenPointMarkerStyle"));
            TenPointHaloSize = cfg.Bind(Section, "tenPointHaloSize", 0.3f,
                QualityConfigText.DescriptionOf("tenPointHaloSize"));
            TenPointHaloPulse = cfg.Bind(Section, "tenPointHaloPulse", true,
                QualityConfigText.DescriptionOf("tenPointHaloPulse"));
            TenPointHaloSpin = cfg.Bind(Section, "tenPointHaloSpin", 1f,
                QualityConfigText.DescriptionOf("tenPointHaloSpin"));

            // v0.19.2 Clarity: an existing cfg keeps its key names and is migrated in
            // place to the Chinese layout; a failed migration leaves the file as it was.
            MigrateCfgLayout(cfg);
        }

        /// <summary>Rewrite an existing config in the v0.19.2 Chinese layout. Each bound
        /// entry first takes the value parsed from the file, then the whole file is rebuilt
        /// from the entries' current values. Skipped when the cfg already carries the
        /// complete player key set. Every error is swallowed; a failure leaves the cfg
        /// as-is.</summary>
        private static void MigrateCfgLayout(ConfigFile cfg)
        {
            try
            {
                if (cfg == null)
                    return;
                string path = cfg.ConfigFilePath;
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                    return; // nothing on disk to migrate

                var parsed = QualityConfigText.ParseKeyValues(File.ReadAllText(path, Encoding.UTF8));
                if (QualityConfigText.IsPlayerKeySet(parsed.Keys))
                    return; // v0.19.2 Chinese layout already in place

                int legacyKeys = QualityConfigText.CountLegacyKeys(parsed.Keys);

                // Push each entry's disk-parsed value into the bound entry.
                bool oldSave = cfg.SaveOnConfigSet;
                cfg.SaveOnConfigSet = false; // pure local rewrite, no flurry per set
                try
                {
                    for (int i = 0; i < QualityConfigText.PlayerEntries.Length; i++)
                    {
                        var spec = QualityConfigText.PlayerEntries[i];
                        var entry = FindEntry(spec.Key);
                        string raw;
                        if (entry != null && parsed.TryGetValue(spec.Key, out raw))
                            ApplyParsedValue(entry, raw);
                    }
                }
                finally
                {
                    cfg.SaveOnConfigSet = oldSave;
                }

                var entries = new List<KeyValuePair<string, string>>();
                for (int i = 0; i < QualityConfigText.PlayerEntries.Length; i++)
                {
                    var spec = QualityConfigText.PlayerEntries[i];
                    var entry = FindEntry(spec.Key);
                    entries.Add(new KeyValuePair<string, string>(
                        spec.Key, entry == null ? spec.DefaultText : FormatEntryValue(entry)));
                }

                File.WriteAllText(path,
                    QualityConfigText.BuildCfgText(Plugin.VERSION, entries),
                    new UTF8Encoding(false));
                ClearOrphanedEntries(cfg); // keys no longer bound are not re-emitted
                Plugin.Log.LogInfo("[QSystem][config] rewrote cfg with cleaned Chinese layout ("
                    + QualityConfigText.PlayerEntries.Length + " keys, dropped "
                    + legacyKeys + " legacy keys)");
            }
            catch (Exception ex)
            {
                QualityEnv.WarnOnce("config.chinese", ex);
            }
        }

        private static ConfigEntryBase FindEntry(string key)
        {
            switch (key)
            {
                case "isolateBuildingStacks": return IsolateBuildingStacks;
                case "isolateStorageContainers": return IsolateStorageContainers;
                case "speedBonus": return SpeedBonus;
                case "chargeBonus": return ChargeBonus;
                case "labSpeedBonus": return LabSpeedBonus;
                case "turretFireRateBonus": return TurretFireRateBonus;
                case "powerGenBonus": return PowerGenBonus;
                case "launcherSpeedBonus": return LauncherSpeedBonus;
                case "sprayerIncBonus": return SprayerIncBonus;
                case "itemQualityBadges": return ItemQualityBadges;
                case "itemQualityBadgeStyle": return ItemQualityBadgeStyle;
                case "itemQualityBadgeMinPoints": return ItemQualityBadgeMinPoints;
                case "tenPointMarkerStyle": return TenPointMarkerStyle;
                case "tenPointHaloSize": return TenPointHaloSize;
                case "tenPointHaloPulse": return TenPointHaloPulse;
                case "tenPointHaloSpin": return TenPointHaloSpin;
                default: return null;
            }
        }

        /// <summary>Coerce a raw cfg value into the entry's own live type (invariant
        /// culture for numbers) and push it through the boxed setter.</summary>
        private static void ApplyParsedValue(ConfigEntryBase entry, string raw)
        {
            object cur = entry.BoxedValue;
            if (cur is bool)
            {
                bool b;
                if (bool.TryParse(raw, out b) && b != (bool)cur)
                    entry.BoxedValue = b;
            }
            else if (cur is int)
            {
                int i;
                if (int.TryParse(raw, NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out i) && i != (int)cur)
                    entry.BoxedValue = i;
            }
            else if (cur is float)
            {
                float f;
                if (float.TryParse(raw, NumberStyles.Float,
                        CultureInfo.InvariantCulture, out f) && !float.IsNaN(f)
                    && !float.IsInfinity(f) && f != (float)cur)
                    entry.BoxedValue = f;
            }
            else if (cur is string)
            {
                string s = raw == null ? string.Empty : raw.Trim();
                if (s.Length > 0 && !string.Equals(s, cur as string, StringComparison.Ordinal))
                    entry.BoxedValue = s;
            }
        }

        private static string FormatEntryValue(ConfigEntryBase entry)
        {
            object cur = entry.BoxedValue;
            if (cur is bool)
                return (bool)cur ? "true" : "false";
            if (cur is int)
                return ((int)cur).ToString(CultureInfo.InvariantCulture);
            if (cur is float)
            {
                float f = (float)cur;
                if (float.IsNaN(f) || float.IsInfinity(f))
                    f = 0f;
                return f.ToString("R", CultureInfo.InvariantCulture);
            }
            return cur as string ?? string.Empty;
        }

        /// <summary>BepInEx keeps keys whose Bind call is no longer made in its private
        /// orphan store, and a later save re-emits the whole store at the tail of the file.
        /// The store is cleared through reflection, property first, then field.</summary>
        private static void ClearOrphanedEntries(ConfigFile cfg)
        {
            try
            {
                System.Collections.IDictionary orphans = null;
                var prop = typeof(ConfigFile).GetProperty("OrphanedEntries",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (prop != null)
                    orphans = prop.GetValue(cfg, null) as System.Collections.IDictionary;
                if (orphans == null)
                {
                    var field = typeof(ConfigFile).GetField("orphanedEntries",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (field != null)
                        orphans = field.GetValue(cfg) as System.Collections.IDictionary;
                }
                if (orphans != null)
                    orphans.Clear();
            }
            catch (Exception)
            {
                // introspection unavailable — orphan keys just linger at the file tail
            }
        }

        /// <summary>True when the developer enables <see cref="DebugProbes"/>.</summary>
        public static bool DevMode => DebugProbes.Value;

        /// <summary>Clamp an upgrade chance to the configured maximum.</summary>
        public static int ClampChance(float chance)
        {
            int cap = MaxUpgradeChance.Value;
            if (cap < 0)
                cap = 0;
            if (cap > 100)
                cap = 100;
            int c = (int)chance;
            if (c < 0) return 0;
            if (c > cap) return cap;
            return c;
        }

        /// <summary>v0.9.0 clamped speed-bonus-per-point (0..100, default 2).</summary>
        public static float SpeedPerPointClamped
        {
            get
            {
                float v = SpeedPerPoint == null ? SpeedPerPointValue : SpeedPerPoint.Value;
                if (v < 0f) return 0f;
                if (v > 100f) return 100f;
                return v;
            }
        }

        /// <summary>v0.9.0 clamped speed-bonus cap (0..500, default 50 percent).</summary>
        public static float MaxSpeedBonusClamped
        {
            get
            {
                float v = MaxSpeedBonus == null ? MaxSpeedBonusValue : MaxSpeedBonus.Value;
                if (v < 0f) return 0f;
                if (v > 500f) return 500f;
                return v;
            }
        }

        /// <summary>v0.12.0 (c): False only for "linear"; any other or missing value means the "curve" mode.</summary>
        public static bool SpeedBonusIsCurve => SpeedBonusMode == null || !string.Equals(SpeedBonusMode.Value, "linear", StringComparison.OrdinalIgnoreCase);

        /// <summary>v0.9.0 clamped charge-bonus-per-point (0..100, default 2).</summary>
        public static float ChargePerPointClamped
        {
            get
            {
                float v = ChargePerPoint == null ? ChargePerPointValue : ChargePerPoint.Value;
                if (v < 0f) return 0f;
                if (v > 100f) return 100f;
                return v;
            }
        }

        /// <summary>v0.9.0 clamped charge-bonus cap (0..500, default 50 percent).</summary>
        public static float MaxChargeBonusClamped
        {
            get
            {
                float v = MaxChargeBonus == null ? MaxChargeBonusValue : MaxChargeBonus.Value;
                if (v < 0f) return 0f;
                if (v > 500f) return 500f;
                return v;
            }
        }

        /// <summary>v0.14.0 quality-effect redesign: the stage at (and above) which extra
        /// upgrade attempts run. Clamped 0..10. Default 6.</summary>
        public static int ExtraUpgradeAboveClamped
        {
            get
            {
                int v = ExtraUpgradeAbove == null ? ExtraUpgradeAboveValue : ExtraUpgradeAbove.Value;
                if (v < 0) return 0;
                if (v > 10) return 10;
                return v;
            }
        }

        /// <summary>v0.14.0 quality-effect redesign: stage at (and above) which a DOUBLE
        /// upgrade attempt runs. Clamped 0..10. Default 10.</summary>
        public static int DoubleUpgradeAtClamped
        {
            get
            {
                int v = DoubleUpgradeAt == null ? DoubleUpgradeAtValue : DoubleUpgradeAt.Value;
                if (v < 0) return 0;
                if (v > 10) return 10;
                return v;
            }
        }

        /// <summary>DebugInjectPoints clamped to [0..MaxLevel] so the test-only point injection
        /// cannot forge a tier above the shipping cap. Default 4.</summary>
        public static int DebugInjectPointsClamped
        {
            get
            {
                int v = DebugInjectPoints == null ? DebugInjectPointsValue : DebugInjectPoints.Value;
                if (v < 0) return 0;
                int max = MaxLevel;
                if (v > max) return max;
                return v;
            }
        }

        /// <summary>v0.10.0 / v0.17.1: floating marker lift (0..6, default 1.2 world units).</summary>
        public static float TenPointHaloLiftClamped
        {
            get
            {
                float v = TenPointHaloLift == null ? TenPointHaloLiftValue : TenPointHaloLift.Value;
                if (v < 0f) return 0f;
                if (v > 6f) return 6f;
                return v;
            }
        }

        /// <summary>v0.10.0 + v0.11.0: halo marker size (0.3..3.0, default 0.3).</summary>
        public static float TenPointHaloSizeClamped
        {
            get
            {
                float v = TenPointHaloSize == null ? 0.3f : TenPointHaloSize.Value;
                if (v < 0.3f) return 0.3f;
                if (v > 3f) return 3f;
                return v;
            }
        }

        /// <summary>v0.10.0 + v0.11.0: instance cap for the halo marker (0..256, default 64).</summary>
        public static int TenPointHaloMaxClamped
        {
            get
            {
                int v = TenPointHaloMax == null ? TenPointHaloMaxValue : TenPointHaloMax.Value;
                if (v < 0) return 0;
                if (v > 256) return 256;
                return v;
            }
        }

        /// <summary>v0.11.0: the marker-style switch, unknown or missing defaults to auto.</summary>
        public static string MarkerStyleName
        {
            get
            {
                string raw = TenPointMarkerStyle == null ? null : TenPointMarkerStyle.Value;
                if (string.IsNullOrEmpty(raw))
                    return "auto";
                raw = raw.Trim().ToLowerInvariant();
                return raw == "halo" || raw == "none"
                    ? raw : "auto";
            }
        }

        /// <summary>v0.11.0: true when the resolved style allows a halo and the master switch is on.</summary>
        public static bool HaloArmed
        {
            get
            {
                bool halo;
                QualityMath.ResolveMarkerStyle(MarkerStyleName, out halo);
                return halo && TenPointHalo != null && TenPointHalo.Value;
            }
        }

        /// <summary>v0.10.0: the configured halo color, or the shipping gold when empty.</summary>
        public static string HaloColorHex
        {
            get
            {
                string raw = TenPointHaloColor == null ? null : TenPointHaloColor.Value;
                if (!string.IsNullOrEmpty(raw))
                    return raw;
                return TenPointHaloColorValue;
            }
        }

        /// <summary>v0.10.0: default true when the entry is not bound.</summary>
        public static bool HaloPulseEnabled => TenPointHaloPulse == null || TenPointHaloPulse.Value;

        /// <summary>v0.12.0: halo spin rate (0..5, default 1).</summary>
        public static float HaloSpinClamped
        {
            get
            {
                float v = TenPointHaloSpin == null ? 1f : TenPointHaloSpin.Value;
                if (float.IsNaN(v) || v < 0f) return 0f;
                if (v > 5f) return 5f;
                return v;
            }
        }

        /// <summary>v0.14.0: true only when global Enabled AND the storage sub-toggle are both on.</summary>
        public static bool StorageGridsEnabled => Enabled != null && Enabled.Value
                                                  && StorageQualityGrids != null && StorageQualityGrids.Value;

        public static float StorageGridsPerPointClamped
        {
            get
            {
                float v = StorageQualityGridsPerPoint == null ? StorageQualityGridsPerPointValue : StorageQualityGridsPerPoint.Value;
                if (float.IsNaN(v) || float.IsInfinity(v) || v < 0f) return 0f;
                if (v > 2f) return 2f;
                return v;
            }
        }

        /// <summary>Storage grid ceiling (0..200, default 20).</summary>
        public static int StorageGridsMaxClamped
        {
            get
            {
                int v = StorageQualityGridsMax == null ? StorageQualityGridsMaxValue : StorageQualityGridsMax.Value;
                if (v < 0) return 0;
                if (v > 200) return 200;
                return v;
            }
        }

        /// <summary>v0.16.0: splitter quality-filter routing, gated by global Enabled + its sub-toggle.</summary>
        public static bool SplitterQualityFilterEnabled => Enabled != null && Enabled.Value
                                                           && SplitterQualityFilter != null && SplitterQualityFilter.Value;

        /// <summary>v0.16.0: sorter quality-picking, gated by global Enabled + its sub-toggle.</summary>
        public static bool SorterQualityFilterEnabled => Enabled != null && Enabled.Value
                                                         && SorterQualityFilter != null && SorterQualityFilter.Value;

        /// <summary>v0.13.0: item quality badges, gated by global Enabled + its sub-toggle.</summary>
        public static bool ItemQualityBadgesEnabled => Enabled != null && Enabled.Value
                                                       && ItemQualityBadges != null && ItemQualityBadges.Value;

        public static int ItemQualityBadgeMinPointsClamped
        {
            get
            {
                int v = ItemQualityBadgeMinPoints == null ? QualityMath.BadgeDefaultMinPoints : ItemQualityBadgeMinPoints.Value;
                if (v < 1) return 1;
                if (v > QualityMath.BadgeMaxPoints) return QualityMath.BadgeMaxPoints;
                return v;
            }
        }

        /// <summary>v0.10.0: the badge style, normalized.</summary>
        public static string ItemQualityBadgeStyleNormalized
            => QualityMath.BadgeStyleNormalized(ItemQualityBadgeStyle == null ? null : ItemQualityBadgeStyle.Value);

        /// <summary>Resolved max stage (0..10): clamp of maxQuality (default 10) into the 0..10 stage range.</summary>
        public static int MaxLevel
        {
            get
            {
                int v = MaxQuality.Value;
                if (v < 0) return 0;
                if (v > 10) return 10;
                return v;
            }
        }

        /// <summary>Gate for the whole quality system. Default true.</summary>
        public static readonly QualityFixedBool Enabled = new QualityFixedBool(EnabledValue);

        /// <summary>Default 100.</summary>
        public static readonly QualityFixedInt IncPerPoint = new QualityFixedInt(IncPerPointValue);

        /// <summary>Default 250.</summary>
        public static readonly QualityFixedInt PowerPerPoint = new QualityFixedInt(PowerPerPointValue);

        /// <summary>Building rank-up chance per point, in percent. Default 1.5.</summary>
        public static readonly QualityFixedFloat BuildingChancePerPoint = new QualityFixedFloat(BuildingChancePerPointValue);

        /// <summary>Miner rank-up chance per point, in percent. Default 100.</summary>
        public static readonly QualityFixedFloat MinerChancePerPoint = new QualityFixedFloat(MinerChancePerPointValue);

        /// <summary>Cap applied to any rank-chance before the dice roll, in percent. Default 60.</summary>
        public static readonly QualityFixedInt MaxUpgradeChance = new QualityFixedInt(MaxUpgradeChanceValue);

        /// <summary>Hard ceiling on stage. Default 10.</summary>
        public static readonly QualityFixedInt MaxQuality = new QualityFixedInt(MaxQualityValue);

        /// <summary>Give points back when a building is dismantled. Default true.</summary>
        public static readonly QualityFixedBool GiveDismantleInc = new QualityFixedBool(GiveDismantleIncValue);

        /// <summary>Test-only point injection; default 4.</summary>
        public static readonly QualityFixedInt DebugInjectPoints = new QualityFixedInt(DebugInjectPointsValue);

        /// <summary>v0.14.0 quality-effect redesign: which bonus law the quality speed effects
        /// use. "linear" is the v0.9.0 fixed-wall bonus; "curve" is the ramp. Unknown or
        /// missing values mean CURVE.</summary>
        public static readonly QualityFixedString SpeedBonusMode = new QualityFixedString(SpeedBonusModeValue);

        /// <summary>v0.9.0: percent added to crafting speed per total quality point. Default 2.</summary>
        public static readonly QualityFixedFloat SpeedPerPoint = new QualityFixedFloat(SpeedPerPointValue);

        /// <summary>v0.9.0: cap on the crafting speed bonus, in percent. Default 50.</summary>
        public static readonly QualityFixedFloat MaxSpeedBonus = new QualityFixedFloat(MaxSpeedBonusValue);

        /// <summary>v0.9.0: percent of charging speed per total quality point. Default 2.</summary>
        public static readonly QualityFixedFloat ChargePerPoint = new QualityFixedFloat(ChargePerPointValue);

        /// <summary>v0.9.0: cap on the charging speed bonus, in percent. Default 50.</summary>
        public static readonly QualityFixedFloat MaxChargeBonus = new QualityFixedFloat(MaxChargeBonusValue);

        /// <summary>v0.14.0 quality-effect redesign: point stage at which an EXTRA upgrade
        /// roll begins. Default 6, clamped 0..10.</summary>
        public static readonly QualityFixedInt ExtraUpgradeAbove = new QualityFixedInt(ExtraUpgradeAboveValue);

        /// <summary>v0.14.0 quality-effect redesign: point stage at which a double upgrade
        /// roll begins. Default 10, clamped 0..10.</summary>
        public static readonly QualityFixedInt DoubleUpgradeAt = new QualityFixedInt(DoubleUpgradeAtValue);

        /// <summary>v0.18.2 rework: prefer the highest-quality stack when a consumer takes inventory.</summary>
        public static readonly QualityFixedBool PreferHighQualityConsume = new QualityFixedBool(PreferHighQualityConsumeValue);

        /// <summary>v0.10.0 halo marker master switch.</summary>
        public static readonly QualityFixedBool TenPointHalo = new QualityFixedBool(TenPointHaloValue);

        /// <summary>v0.10.0: "RRGGBB" hex of the halo ring; empty falls back to gold.</summary>
        public static readonly QualityFixedString TenPointHaloColor = new QualityFixedString(TenPointHaloColorValue);

        /// <summary>v0.10.0: marker height offset, world units.</summary>
        public static readonly QualityFixedFloat TenPointHaloLift = new QualityFixedFloat(TenPointHaloLiftValue);

        /// <summary>v0.10.0: marker instance cap; default 64; 0 shows none.</summary>
        public static readonly QualityFixedInt TenPointHaloMax = new QualityFixedInt(TenPointHaloMaxValue);

        /// <summary>v0.14.0 storage quality grids master sub-toggle under Enabled.</summary>
        public static readonly QualityFixedBool StorageQualityGrids = new QualityFixedBool(StorageQualityGridsValue);

        /// <summary>v0.14.0 storage quality grids: extra grids per total quality point, within the clamp.</summary>
        public static readonly QualityFixedFloat StorageQualityGridsPerPoint = new QualityFixedFloat(StorageQualityGridsPerPointValue);

        /// <summary>v0.14.0 storage quality grids ceiling.</summary>
        public static readonly QualityFixedInt StorageQualityGridsMax = new QualityFixedInt(StorageQualityGridsMaxValue);

        /// <summary>v0.16.0 splitter quality-filter routing master sub-toggle under Enabled.</summary>
        public static readonly QualityFixedBool SplitterQualityFilter = new QualityFixedBool(SplitterQualityFilterValue);

        /// <summary>v0.16.0 sorter quality-picking master sub-toggle under Enabled.</summary>
        public static readonly QualityFixedBool SorterQualityFilter = new QualityFixedBool(SorterQualityFilterValue);

        /// <summary>v0.17.0: power range bonus switch. Default true.</summary>
        public static readonly QualityFixedBool PowerRangeBonus = new QualityFixedBool(PowerRangeBonusValue);

        /// <summary>Dev-only switch.</summary>
        public static readonly QualityDevSwitch DebugProbes = new QualityDevSwitch();
    }
}

using System;
using System.Globalization;
using System.Text;
using BepInEx.Logging;
using HarmonyLib;
using DSPQualitySystem.Diag;

namespace DSPQualitySystem.Patches
{
    // Gate the vanilla quality tables.
    //
    // Cargo.incTable / incTableMilli and Cargo.powerTable / powerTableRatio are
    // plain static int[]/double[] (Cargo.cs), so a prefix on GameMain.Begin (and
    // a best-effort postfix on UIGame._OnCreate) can rewrite them in place. The
    // ARRAY CONTENTS are what must be preserved: nearly every hot path in the
    // game reads these arrays by index.
    //
    //   enabled = false  -> copy the vanilla baseline back in (restores vanilla
    //                       exactly; this is also how the system "disables").
    //   enabled = true   -> rewrite the 11 entries as f(perPoint, level).
    //
    // The vanilla baseline is snapshotted once, lazily, before the first rewrite.
    public static class QualityTables
    {
        // The arrays have 11 entries, level 0..10 (vanilla incline-quality tier limit).
        public const int LevelCount = 11;

        private static bool _vanillaCaptured;
        private static int[] _vanillaInc;
        private static double[] _vanillaIncMilli;
        private static int[] _vanillaPower;
        private static double[] _vanillaPowerRatio;

        // Apply the table gate right now, logging the full array values.
        // Returns true when the tables were rewritten, false when they were
        // restored to the vanilla baseline or skipped.
        public static bool Apply(string reason)
        {
            return Apply(reason, true);
        }

        // Apply the table gate right now: rewrite the tables when the
        // quality system is enabled, otherwise restore the vanilla baseline.
        // logArrays=false skips the per-array dump.
        public static bool Apply(string reason, bool logArrays)
        {
            ManualLogSource log = Plugin.Log;
            if (log == null)
            {
                return false;
            }

            CaptureVanilla(log);

            if (!QualityConfig.Enabled.Value)
            {
                RestoreVanilla(log, reason, logArrays);
                return false;
            }

            if (!CheckArrays(log, reason))
            {
                return false;
            }

            int perPoint = QualityConfig.IncPerPoint.Value;
            int powerPerPoint = QualityConfig.PowerPerPoint.Value;
            if (perPoint < 0)
            {
                perPoint = 0;
            }
            if (powerPerPoint < 0)
            {
                powerPerPoint = 0;
            }

            int entries = QualityConfig.MaxLevel + 1;
            if (entries > Cargo.incTable.Length)
            {
                entries = Cargo.incTable.Length;
            }
            if (entries > Cargo.powerTable.Length)
            {
                entries = Cargo.powerTable.Length;
            }

            for (int level = 0; level < entries; level++)
            {
                Cargo.incTable[level] = perPoint * level;
                Cargo.incTableMilli[level] = perPoint * 0.001 * level;
                Cargo.powerTable[level] = powerPerPoint * level;
                Cargo.powerTableRatio[level] = 1.0 + powerPerPoint * level / 1000.0;
            }

            log.LogInfo("[QSystem][tables] applied (" + reason + "): perPoint=" + perPoint +
                        " powerPerPoint=" + powerPerPoint + " levels=0.." + (entries - 1));
            if (logArrays)
            {
                LogArrays(log);
            }
            return true;
        }

        private static void CaptureVanilla(ManualLogSource log)
        {
            if (_vanillaCaptured)
            {
                return;
            }
            if (!CheckArrays(log, "capture-vanilla"))
            {
                return;
            }

            _vanillaInc = (int[])Cargo.incTable.Clone();
            _vanillaIncMilli = (double[])Cargo.incTableMilli.Clone();
            _vanillaPower = (int[])Cargo.powerTable.Clone();
            _vanillaPowerRatio = (double[])Cargo.powerTableRatio.Clone();
            _vanillaCaptured = true;

            log.LogInfo("[QSystem][tables] vanilla tables cached (inc=" + Format(_vanillaInc) + ")");
        }

        private static void RestoreVanilla(ManualLogSource log, string reason, bool logArrays)
        {
            if (!_vanillaCaptured)
            {
                // The user may have edited the array outside our control before
                // the cache existed; rewriting "back" is then impossible.
                log.LogWarning("[QSystem][tables] skipped (" + reason + "): enabled=false but no vanilla cache");
                return;
            }
            if (!CheckArrays(log, reason))
            {
                return;
            }

            // Write back in place instead of reassigning the static fields:
            // other mods/patches may already hold references to these arrays.
            CopyBack(Cargo.incTable, _vanillaInc);
            CopyBack(Cargo.incTableMilli, _vanillaIncMilli);
            CopyBack(Cargo.powerTable, _vanillaPower);
            CopyBack(Cargo.powerTableRatio, _vanillaPowerRatio);

            log.LogInfo("[QSystem][tables] disabled (" + reason + "): vanilla tables restored");
            if (logArrays)
            {
                LogArrays(log);
            }
        }

        private static void CopyBack(int[] target, int[] source)
        {
            int n = target.Length < source.Length ? target.Length : source.Length;
            for (int i = 0; i < n; i++)
            {
                target[i] = source[i];
            }
        }

        private static void CopyBack(double[] target, double[] source)
        {
            int n = target.Length < source.Length ? target.Length : source.Length;
            for (int i = 0; i < n; i++)
            {
                target[i] = source[i];
            }
        }

        private static bool CheckArrays(ManualLogSource log, string reason)
        {
            if (Cargo.incTable == null || Cargo.incTableMilli == null ||
                Cargo.powerTable == null || Cargo.powerTableRatio == null)
            {
                log.LogError("[QSystem][tables] FAILED (" + reason + "): a Cargo table is null");
                return false;
            }
            if (Cargo.incTable.Length < LevelCount || Cargo.incTableMilli.Length < LevelCount ||
                Cargo.powerTable.Length < LevelCount || Cargo.powerTableRatio.Length < LevelCount)
            {
                log.LogError("[QSystem][tables] FAILED (" + reason + "): table length too small, lengths=" +
                             Cargo.incTable.Length + "/" + Cargo.incTableMilli.Length + "/" +
                             Cargo.powerTable.Length + "/" + Cargo.powerTableRatio.Length);
                return false;
            }
            return true;
        }

        public static void LogArrays(ManualLogSource log)
        {
            if (log == null || Cargo.incTable == null)
            {
                return;
            }
            log.LogInfo("[QSystem][tables] incTable=" + Format(Cargo.incTable));
            log.LogInfo("[QSystem][tables] incTableMilli=" + Format(Cargo.incTableMilli));
            log.LogInfo("[QSystem][tables] powerTable=" + Format(Cargo.powerTable));
            log.LogInfo("[QSystem][tables] powerTableRatio=" + Format(Cargo.powerTableRatio));
        }

        private static string Format(int[] values)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append('[');
            for (int i = 0; i < values.Length; i++)
            {
                if (i > 0)
                {
                    sb.Append(',');
                }
                sb.Append(values[i].ToString(CultureInfo.InvariantCulture));
            }
            sb.Append(']');
            return sb.ToString();
        }

        private static string Format(double[] values)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append('[');
            for (int i = 0; i < values.Length; i++)
            {
                if (i > 0)
                {
                    sb.Append(',');
                }
                sb.Append(values[i].ToString("0.###", CultureInfo.InvariantCulture));
            }
            sb.Append(']');
            return sb.ToString();
        }
    }

    // UIGame._OnCreate is the best-effort earlier apply point.
    // The authoritative, always-effective apply is the GameMain.Begin prefix
    // (called by LocalGame.OnLoaded1 before _OnCreate runs), so nothing here may
    // be load-bearing.
    [HarmonyPatch(typeof(UIGame), "_OnCreate")]
    internal static class UIGame_OnCreate_Patch
    {
        private static void Postfix()
        {
            try
            {
                QualityTables.Apply("UIGame._OnCreate", false);
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null)
                {
                    Plugin.Log.LogWarning("[QSystem][tables] UIGame._OnCreate re-apply failed: " + ex.Message);
                }
            }
        }
    }
}

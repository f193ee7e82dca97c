/*
 * Shared helpers for the patch classes: config switches that read as false when unset or throwing,
 * info logging that swallows its own failures, warnings that are logged only the first time their
 * key is seen, debug lines capped per caller-owned counter, a sampled hit counter, and planet id
 * resolution.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace DSPQualitySystem.Patches
{
    // =====================================================================
    // Shared helpers: config gates, capped [QSystem] logging, one-time
    // warnings per key, periodic effective counters and planet id
    // resolution.
    // =====================================================================
    internal static class PatchCommon
    {
        /// <summary>
        /// Debug stops once the caller's counter reaches this value, so each counter passed by ref
        /// yields at most 20 debug lines.
        /// </summary>
        internal const int DebugLogLimit = 20;
        /// <summary>
        /// Effective logs only on every 200th hit: hits 200, 400 and so on produce a line, and hits
        /// 1 to 199 do not.
        /// </summary>
        internal const int EffectiveLogEvery = 200;

        /// <summary>
        /// Nothing in this class removes keys, so each key can warn at most once.
        /// </summary>
        private static readonly HashSet<string> Warned = new HashSet<string>();

        internal static void Info(string line)
        {
            try
            {
                if (Plugin.Log != null)
                {
                    Plugin.Log.LogInfo(line);
                }
            }
            catch (Exception)
            {
            }
        }

        internal static void WarnOnce(string key, string detail)
        {
            try
            {
                // HashSet.Add returns false for a key that is already present, which suppresses
                // the repeat. The key is recorded even when Plugin.Log is null, so a warning lost
                // that way is not retried.
                if (!Warned.Add(key))
                {
                    return;
                }
                if (Plugin.Log != null)
                {
                    Plugin.Log.LogWarning("[QSystem][p5] " + key + " not armed, vanilla: " + detail);
                }
            }
            catch (Exception)
            {
            }
        }

        internal static bool Enabled
        {
            get
            {
                try
                {
                    // A missing config entry or a throw while reading it counts as disabled.
                    return QualityConfig.Enabled != null && QualityConfig.Enabled.Value;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        internal static bool DebugOn
        {
            get
            {
                try
                {
                    return QualityConfig.DebugProbes != null && QualityConfig.DebugProbes.Value;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        internal static void Debug(ref int logged, string line)
        {
            try
            {
                // The counter belongs to the caller, so each feature has its own budget of debug
                // lines. It is only bumped when a line is actually logged.
                if (!DebugOn || logged >= DebugLogLimit)
                {
                    return;
                }
                logged++;
                Info(line);
            }
            catch (Exception)
            {
            }
        }

        internal static void Effective(ref long hits, string feature, string suffix = null)
        {
            try
            {
                // The pre-increment counts every call, including calls that are not logged. For
                // example, on the 200th call hits becomes 200, 200 % 200 == 0, and the line
                // "effective=200" is logged.
                if ((++hits % EffectiveLogEvery) != 0)
                {
                    return;
                }
                Info("[QSystem][" + feature + "] effective=" + hits + (suffix ?? string.Empty));
            }
            catch (Exception)
            {
            }
        }

        // The ambient planet id wins when set; otherwise the current
        // planet id is used.
        internal static int ResolvePlanetId(out bool viaEnv)
        {
            int env = QualityEnv.AmbientPlanetId;
            // A negative ambient id means it is unset, so the current planet id is used instead.
            if (env >= 0)
            {
                viaEnv = true;
                return env;
            }
            viaEnv = false;
            return QualityEnv.CurrentPlanetId;
        }
    }
}

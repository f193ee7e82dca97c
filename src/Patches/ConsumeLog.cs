/*
 * Wraps the plugin logger so patch code can log without ever throwing. Each helper does nothing
 * when Plugin.Log is null and swallows any exception from logging. WarnOnce keeps a set of keys
 * that lasts for the whole process, so a failing site reports only its first error. Effective
 * advances a counter owned by the caller and writes a line only at multiples of a shared interval.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;

namespace DSPQualitySystem.Patches
{
    // =====================================================================
    // Logging helpers for the consume patches: info and warning lines,
    // one-time warnings per key and periodic effective counters.
    // =====================================================================
    internal static class ConsumeLog
    {
        /// <summary>
        /// Keys already reported by WarnOnce. It grows by one entry per distinct key and is never
        /// cleared, so each key warns at most once per process.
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

        internal static void Warn(string line)
        {
            try
            {
                if (Plugin.Log != null)
                {
                    Plugin.Log.LogWarning(line);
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
                // HashSet.Add returns false for a key already present, which suppresses repeats.
                // The key is recorded even when the logger is null, so that warning is dropped for
                // good rather than delayed.
                if (!Warned.Add(key))
                {
                    return;
                }
                if (Plugin.Log != null)
                {
                    Plugin.Log.LogWarning("[QSystem][consume] " + key + " failed: " + detail);
                }
            }
            catch (Exception)
            {
            }
        }

        internal static void Effective(ref long hits, string feature, string suffix)
        {
            try
            {
                // The counter is raised before the test, so with an interval of N the calls
                // numbered N, 2N and so on log, each with its new count.
                if ((++hits % PatchCommon.EffectiveLogEvery) != 0L)
                {
                    return;
                }
                Info("[QSystem][" + feature + "] effective=" + hits + (suffix ?? string.Empty));
            }
            catch (Exception)
            {
            }
        }
    }
}

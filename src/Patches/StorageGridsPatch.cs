/*
 * Registers three Harmony hooks on GameData.Export(BinaryWriter) once config allows it. The prefix
 * calls StorageGrids.BeginExportShave with the GameData being saved, and the postfix and finalizer
 * both call StorageGrids.EndExportShave. Apply checks the Harmony instance and the storage grid
 * settings, resolves the target and the three handlers by reflection, patches, calls
 * StorageGrids.Install, and only then sets _armed. _reason records where arming stopped and feeds
 * Describe. _warned limits hook failures to one warning until ResetState.
 */
using System;
using System.Reflection;
using HarmonyLib;

namespace DSPQualitySystem.Patches
{
    // ---------------------------------------------------------------------
    // Storage quality grids around saving: GameData.Export(BinaryWriter)
    // gets a prefix that shaves the quality grids before the save is
    // written, and a postfix plus finalizer that restore them afterwards.
    // Not armed when storageQualityGrids is off or its per-point / max
    // settings are 0; containers then stay vanilla.
    // ---------------------------------------------------------------------
    internal static class StorageGridsPatch
    {
        private const string Tag = "[QSystem][storage] ";

        private static bool _armed;
        private static bool _warned;
        /// <summary>
        /// Apply overwrites this on every path it takes, including "armed" on success.
        /// </summary>
        private static string _reason = "not applied";

        internal static bool Armed
        {
            get { return _armed; }
        }

        internal static string Reason
        {
            get { return _reason == null ? "not applied" : _reason; }
        }

        internal static void Apply(Harmony harmony)
        {
            try
            {
                if (harmony == null)
                {
                    _reason = "no harmony instance";
                    return;
                }
                if (!QualityConfig.StorageGridsEnabled)
                {
                    _reason = "storageQualityGrids=false";
                    LogInfo(Tag + "NOT ARMED (" + _reason + "; vanilla containers)");
                    return;
                }
                // A per-point value of 0 or a max of 0 blocks arming. For example, max 0 with
                // per-point 1.5 still leaves containers vanilla.
                if (QualityConfig.StorageGridsPerPointClamped <= 0f
                    || QualityConfig.StorageGridsMaxClamped <= 0)
                {
                    _reason = "storageQualityGridsPerPoint or storageQualityGridsMax is 0";
                    LogInfo(Tag + "NOT ARMED (" + _reason + "; vanilla containers)");
                    return;
                }

                // Only the overload that takes one BinaryWriter is patched. A null result means
                // nothing is patched.
                MethodInfo export = typeof(GameData).GetMethod(
                    "Export",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                    null,
                    new Type[] { typeof(System.IO.BinaryWriter) },
                    null);
                if (export == null)
                {
                    _reason = "GameData.Export(BinaryWriter) not found";
                    Warn(_reason);
                    return;
                }
                MethodInfo preMethod = typeof(StorageGridsPatch).GetMethod(
                    "ExportPrefix",
                    BindingFlags.Static | BindingFlags.NonPublic);
                MethodInfo postMethod = typeof(StorageGridsPatch).GetMethod(
                    "ExportPostfix",
                    BindingFlags.Static | BindingFlags.NonPublic);
                MethodInfo finMethod = typeof(StorageGridsPatch).GetMethod(
                    "ExportFinalizer",
                    BindingFlags.Static | BindingFlags.NonPublic);
                if (preMethod == null || postMethod == null || finMethod == null)
                {
                    _reason = "patch method lookup failed";
                    Warn(_reason);
                    return;
                }
                // Harmony runs the prefix before Export and the postfix after a normal return. The
                // finalizer runs last, whether or not Export threw.
                harmony.Patch(
                    export,
                    prefix: new HarmonyMethod(preMethod),
                    postfix: new HarmonyMethod(postMethod),
                    finalizer: new HarmonyMethod(finMethod));
                // Install runs after Patch. If Install throws, the catch leaves _armed false while
                // the hooks stay registered: the prefix then skips the shave, but the postfix and
                // finalizer still call EndExportShave.
                StorageGrids.Install();
                _armed = true;
                _reason = "armed";
                LogInfo(Tag + "patch registered: GameData.Export(BinaryWriter) [shave+restore]");
            }
            catch (Exception e)
            {
                _armed = false;
                _reason = "EXCEPTION " + e.GetType().Name;
                QualityEnv.WarnOnce("storage.apply", e);
            }
        }

        internal static string Describe()
        {
            if (!_armed)
            {
                return "NOT ARMED (" + Reason + ")";
            }
            return "armed; " + StorageGrids.Describe();
        }

        // Re-allows the one-time shave/restore warning.
        internal static void ResetState()
        {
            _warned = false;
        }

        private static void ExportPrefix(GameData __instance)
        {
            try
            {
                // Checked on every save, so the shave happens only once Apply has fully completed.
                if (!_armed)
                {
                    return;
                }
                StorageGrids.BeginExportShave(__instance);
            }
            catch (Exception e)
            {
                // _warned is shared with the postfix, so only the first failure in either hook is
                // passed on until ResetState.
                if (!_warned)
                {
                    _warned = true;
                    QualityEnv.WarnOnce("storage.shave", e);
                }
            }
        }

        /// <summary>
        /// On a normal save, EndExportShave is reached twice: once here and again from the
        /// finalizer.
        /// </summary>
        private static void ExportPostfix()
        {
            try
            {
                StorageGrids.EndExportShave();
            }
            catch (Exception e)
            {
                if (!_warned)
                {
                    _warned = true;
                    QualityEnv.WarnOnce("storage.restore", e);
                }
            }
        }

        /// <summary>
        /// Returning __exception unchanged lets Harmony rethrow Export's own failure, or return
        /// normally when it is null. An error from EndExportShave here is swallowed, so it cannot
        /// replace that exception.
        /// </summary>
        private static Exception ExportFinalizer(Exception __exception)
        {
            try
            {
                StorageGrids.EndExportShave();
            }
            catch (Exception)
            {
            }
            return __exception;
        }

        private static void LogInfo(string message)
        {
            QualityEnv.LogInfo(message);
        }

        private static void Warn(string detail)
        {
            // Every not-armed lookup failure is reported under the single key storage.notarmed.
            QualityEnv.WarnOnce("storage.notarmed", Tag + "NOT ARMED (vanilla containers): " + detail);
        }
    }
}

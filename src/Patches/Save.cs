using System;
using System.IO;
using DSPQualitySystem.Diag;
using DSPQualitySystem.Save;
using HarmonyLib;

namespace DSPQualitySystem.Patches
{
    // Mod-data is embedded inside the .dsv itself, right after the vanilla
    // fields, via two postfixes around GameData.Export / Import. Import runs
    // inside game Load before the vanilla factory binding, so StorageGrids must
    // be fully restored by then.
    [HarmonyPatch(typeof(GameData), "Export", new Type[] { typeof(BinaryWriter) })]
    internal static class GameData_Export_EmbedQuality
    {
        private static void Postfix(GameData __instance, BinaryWriter __0)
        {
            try
            {
                QualitySave.SaveEmbedded(__instance, __0);
            }
            catch (Exception ex)
            {
                QualityEnv.WarnOnce("save.write", ex);
            }
        }
    }

    [HarmonyPatch(typeof(GameData), "Import", new Type[] { typeof(BinaryReader) })]
    internal static class GameData_Import_ReadQuality
    {
        private static void Postfix(GameData __instance, BinaryReader __0)
        {
            try
            {
                // A game may load without passing through an (overridden) exit
                // path first; reset the runtime mirrors either way.
                StorageGrids.ResetRuntime();
                QualityData.ClearAllRecyclers();
                SplitterFilter.ResetState();
                SorterFilter.ResetState();
                PowerRange.ResetState();
                DeferredPay.ResetState();
                QualitySave.ReadEmbedded(__instance, __0);
            }
            catch (Exception ex)
            {
                QualityEnv.WarnOnce("save.read", ex);
            }
        }
    }

    [HarmonyPatch(typeof(GameSave), "SaveCurrentGame", new Type[] { typeof(string) })]
    internal static class GameSave_SaveCurrentGame_SaveQuality
    {
        private static void Postfix(string saveName, bool __result)
        {
            if (!__result)
            {
                return;
            }
            try
            {
                if (QualitySave.LastEmbeddedWriteOk)
                {
                    // Quality data now travels inside the .dsv; remove the
                    // legacy sidecar so the two never silently diverge. Skipped
                    // when the embedded write failed/skipped (save is vanilla-only
                    // then, so the sidecar is still the only source).
                    QualitySave.DeleteLegacy(saveName);
                }
            }
            catch (Exception ex)
            {
                QualityEnv.WarnOnce("save.write", ex);
            }
        }
    }

    [HarmonyPatch(typeof(GameSave), "LoadCurrentGame", new Type[] { typeof(string) })]
    internal static class GameSave_LoadCurrentGame_LoadQuality
    {
        private static void Postfix(string saveName, bool __result)
        {
            if (!__result)
            {
                return;
            }
            try
            {
                if (QualitySave.EmbeddedLoaded)
                {
                    // Embedded data restored by the Import postfix; the legacy
                    // sidecar cannot be newer than the embedded block, so just
                    // remove it.
                    QualitySave.DeleteLegacy(saveName);
                }
                else
                {
                    // No embedded block (e.g. a save created with v0.9.0 before any
                    // save): fall back to the legacy adjacent .dspqs sidecar once.
                    QualitySave.LoadLegacy(saveName);
                }
            }
            catch (Exception ex)
            {
                QualityEnv.WarnOnce("save.read", ex);
            }
        }
    }
}

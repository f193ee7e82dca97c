/*
 * A Harmony postfix runs after a successful GameData.NewGame and resets the mod's quality data and
 * runtime filter state for the new game.
 */
using HarmonyLib;
using System;

namespace DSPQualitySystem.Patches
{
    [HarmonyPatch(typeof(GameData), "NewGame", new Type[] { typeof(GameDesc) })]
    internal static class GameData_NewGame_ClearQuality
    {
        private static void Postfix(bool __result)
        {
            // __result is NewGame's return value; when it is false, nothing is reset.
            if (!__result) return;
            try
            {
                // The resets run in order, so an exception in one skips all the later ones.
                QualityData.ClearAll();
                QualityData.ClearAllRecyclers();
                StorageGrids.ResetRuntime();
                SplitterFilter.ResetState();
                SorterFilter.ResetState();
                PowerRange.ResetState();
                DeferredPay.ResetState();
                if (Plugin.Log != null) Plugin.Log.LogInfo("[QSystem][save] new game: quality data cleared");
            }
            catch (Exception e)
            {
                // The exception ends here and does not escape the patched NewGame call.
                QualityEnv.WarnOnce("save.newgame", e);
            }
        }
    }
}

using HarmonyLib;
using System;

namespace DSPQualitySystem.Patches
{
    [HarmonyPatch(typeof(GameData), "NewGame", new Type[] { typeof(GameDesc) })]
    internal static class GameData_NewGame_ClearQuality
    {
        private static void Postfix(bool __result)
        {
            if (!__result) return;
            try
            {
                QualityData.ClearAll();
                QualityData.ClearAllRecyclers();
                StorageGrids.ResetRuntime();
                P5_SplitterFilter.ResetState();
                P5_SorterFilter.ResetState();
                P5_PowerRange.ResetState();
                P1_DeferredPay.ResetState();
                if (Plugin.Log != null) Plugin.Log.LogInfo("[QSystem][save] new game: quality data cleared");
            }
            catch (Exception e)
            {
                QualityEnv.WarnOnce("save.newgame", e);
            }
        }
    }
}

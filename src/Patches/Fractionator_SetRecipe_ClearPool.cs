using HarmonyLib;

namespace DSPQualitySystem.Patches
{
    // A fractionator's pool belongs to its recipe: drop the pool before a recipe
    // is assigned so quality left over from the old product is not carried over.
    [HarmonyPatch(typeof(FractionatorComponent), nameof(FractionatorComponent.SetRecipe),
        typeof(int), typeof(SignData[]))]
    internal static class Fractionator_SetRecipe_ClearPool
    {
        private static bool _loggedFirstCall;

        private static void Prefix(ref FractionatorComponent __instance)
        {
            try
            {
                // Outside a factory tick the recipe is set on the local planet (not the last ticked one).
                int planetId = QualityEnv.AmbientPlanetId > 0 ? QualityEnv.AmbientPlanetId
                    : (GameMain.localPlanet != null ? GameMain.localPlanet.id : -1);
                if (planetId < 0)
                {
                    return;
                }
                QualityData.ClearPool(planetId, __instance.entityId);
                if (!_loggedFirstCall)
                {
                    _loggedFirstCall = true;
                    if (Plugin.Log != null)
                    {
                        Plugin.Log.LogInfo("[QSystem][fractionator] SetRecipe prefix active, pool cleared on recipe change (first call planet=" + planetId + " entity=" + __instance.entityId + ")");
                    }
                }
            }
            catch (System.Exception ex)
            {
                QualityEnv.WarnOnce("fractionator.clearpool", ex);
            }
        }
    }
}

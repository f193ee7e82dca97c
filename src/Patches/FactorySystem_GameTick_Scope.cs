using HarmonyLib;

namespace DSPQualitySystem.Patches
{
    [HarmonyPatch(typeof(FactorySystem), nameof(FactorySystem.GameTick), typeof(long), typeof(bool))]
    internal static class FactorySystem_GameTick_Scope
    {
        private static void Prefix(FactorySystem __instance)
        {
            try
            {
                QualityEnv.Enter(__instance);
            }
            catch (System.Exception ex)
            {
                QualityEnv.WarnOnce("env.enter", ex);
            }
        }

        private static void Postfix()
        {
            QualityEnv.Exit();
        }
    }
}

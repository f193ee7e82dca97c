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

    // The power tick asks the generators for EnergyCap_* outside the factory tick: same planet scope,
    // so PowerGen reads the generator's own planet and not the last factory ticked.
    [HarmonyPatch(typeof(PowerSystem), nameof(PowerSystem.GameTick), typeof(long), typeof(bool), typeof(bool), typeof(int))]
    internal static class PowerSystem_GameTick_Scope
    {
        private static void Prefix(PowerSystem __instance)
        {
            try
            {
                QualityEnv.Enter(__instance.factory.factorySystem);
            }
            catch (System.Exception ex)
            {
                QualityEnv.WarnOnce("env.enter.power", ex);
            }
        }

        private static void Postfix()
        {
            QualityEnv.Exit();
        }
    }
}

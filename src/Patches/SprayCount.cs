using HarmonyLib;

namespace DSPQualitySystem.Patches
{
    // ------------------------------------------------------------------
    // Spray count: nothing in the code says what this patched (no caller
    // passes it data; no helper, config key or save field exists for it),
    // so it patches nothing and reports why.
    // ------------------------------------------------------------------
    internal static class SprayCount
    {
        private const string Reason = "role not defined: no caller passes it data"
            + " and no helper, config key or save field exists for it";

        private static bool _logged;

        internal static void Apply(Harmony harmony)
        {
            if (_logged)
            {
                return;
            }
            _logged = true;
            PatchCommon.Info("[QSystem][spraycount] " + Describe());
        }

        internal static string Describe()
        {
            return "NOT ARMED (" + Reason + ")";
        }
    }
}

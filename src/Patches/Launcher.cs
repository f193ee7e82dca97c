/*
 * Installs two independent prefixes, one for ejectors and one for silos, each with its own armed
 * flag and hit counter. Apply checks the config and the Harmony instance, then tries each hook
 * separately. A failure in one hook only logs a warning and does not stop the other. Disable runs
 * only when neither hook installs or Apply itself throws; it clears both flags and records the
 * reason that Describe reports. At runtime each prefix resolves the planet, asks QualityData for
 * the launcher factor and scales power in place.
 */
using System;
using System.Reflection;
using HarmonyLib;

namespace DSPQualitySystem.Patches
{
    // Launcher launch-rate bonus (ejector/silo). A prefix on each launcher's InternalUpdate scales the
    // incoming power argument by the per-entity LauncherSpeedFactor. A factor of 1.0 or less (non-quality /
    // unknown entities) leaves the vanilla launch rate unchanged.
    //
    // Hooks:
    //   EjectorComponent.InternalUpdate(float power, long dt, DysonSwarm swarm, AstroData[] astroPoses,
    //     AnimData[] animPool, int[] consumeRegister)
    //   SiloComponent.InternalUpdate(float power, DysonSphere sphere, AnimData[] animPool, int[] consumeRegister)
    internal static class Launcher
    {
        /// <summary>
        /// Each flag is set only after its own harmony.Patch call returns, and each prefix checks
        /// only its own flag.
        /// </summary>
        private static bool _armedEjector;
        private static bool _armedSilo;
        /// <summary>
        /// Last reason passed to Disable. It stays null until Disable runs, and Describe then shows
        /// "not applied yet".
        /// </summary>
        private static string _reason;

        private static long _hitsEjector;
        private static long _hitsSilo;
        /// <summary>
        /// Passed by ref to PatchCommon.Debug from both prefixes, so ejector and silo messages
        /// share one value.
        /// </summary>
        private static int _logged;

        /// <summary>
        /// True when at least one of the two hooks is installed.
        /// </summary>
        internal static bool Armed { get { return _armedEjector || _armedSilo; } }

        internal static void Apply(Harmony harmony)
        {
            try
            {
                if (QualityConfig.LauncherSpeedBonus == null || !QualityConfig.LauncherSpeedBonus.Value)
                {
                    Disable("launcherSpeedBonus disabled by config");
                    return;
                }

                // Checked after the config, so a disabled bonus reports the config reason even
                // when no Harmony instance is given.
                if (harmony == null)
                {
                    Disable("harmony instance missing");
                    return;
                }

                // Each TryApply method catches its own exceptions, so a missing ejector method
                // still lets the silo hook install, and the reverse.
                TryApplyEjector(harmony);
                TryApplySilo(harmony);

                if (!_armedEjector && !_armedSilo)
                {
                    Disable("no launcher component could be patched");
                    return;
                }

                PatchCommon.Info("[QSystem][launcher] armed: ejector/silo launch rate bonus (launcherSpeedBonus=True"
                    + ", ejector=" + (_armedEjector ? "on" : "off") + " silo=" + (_armedSilo ? "on" : "off") + ")");
            }
            catch (Exception e)
            {
                // Clears both flags, so any hook already registered with Harmony returns early on
                // every later call.
                Disable(e.ToString());
            }
        }

        private static void TryApplyEjector(Harmony harmony)
        {
            try
            {
                // The exact parameter list selects one overload. If the game's signature differs,
                // GetMethod returns null and only a warning is logged.
                MethodInfo target = typeof(EjectorComponent).GetMethod("InternalUpdate",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                    null,
                    new Type[]
                    {
                        typeof(float),
                        typeof(long),
                        typeof(DysonSwarm),
                        typeof(AstroData[]),
                        typeof(AnimData[]),
                        typeof(int[]),
                    },
                    null);
                MethodInfo prefix = typeof(Launcher).GetMethod("EjectorPrefix", BindingFlags.Static | BindingFlags.NonPublic);
                if (target == null || prefix == null)
                {
                    // Reports which of the two lookups failed. It uses the same warning key as the
                    // catch below.
                    PatchCommon.WarnOnce("launcher.ejector.install", "reflection miss (target=" + (target != null) + ", prefix=" + (prefix != null) + ")");
                    return;
                }

                harmony.Patch(target, new HarmonyMethod(prefix));
                _armedEjector = true;
                PatchCommon.Info("[QSystem][launcher] patch registered: EjectorComponent.InternalUpdate prefix=EjectorPrefix (power *= launch-rate factor)");
            }
            catch (Exception e)
            {
                PatchCommon.WarnOnce("launcher.ejector.install", e.ToString());
            }
        }

        private static void TryApplySilo(Harmony harmony)
        {
            try
            {
                // Same lookup pattern as the ejector, against the silo's four-parameter overload.
                MethodInfo target = typeof(SiloComponent).GetMethod("InternalUpdate",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                    null,
                    new Type[]
                    {
                        typeof(float),
                        typeof(DysonSphere),
                        typeof(AnimData[]),
                        typeof(int[]),
                    },
                    null);
                MethodInfo prefix = typeof(Launcher).GetMethod("SiloPrefix", BindingFlags.Static | BindingFlags.NonPublic);
                if (target == null || prefix == null)
                {
                    PatchCommon.WarnOnce("launcher.silo.install", "reflection miss (target=" + (target != null) + ", prefix=" + (prefix != null) + ")");
                    return;
                }

                harmony.Patch(target, new HarmonyMethod(prefix));
                _armedSilo = true;
                PatchCommon.Info("[QSystem][launcher] patch registered: SiloComponent.InternalUpdate prefix=SiloPrefix (power *= launch-rate factor)");
            }
            catch (Exception e)
            {
                PatchCommon.WarnOnce("launcher.silo.install", e.ToString());
            }
        }

        private static void Disable(string reason)
        {
            _reason = reason;
            _armedEjector = false;
            _armedSilo = false;
            PatchCommon.WarnOnce("launcher.install", reason);
            PatchCommon.Info("[QSystem][launcher] NOT ARMED (vanilla launch rate): " + reason);
        }

        /// <summary>
        /// power is by ref, so the original InternalUpdate runs with the scaled value. Example:
        /// power 0.8 with factor 1.25 becomes 1.0.
        /// </summary>
        private static void EjectorPrefix(ref EjectorComponent __instance, ref float power)
        {
            if (!_armedEjector || power < 0.1f) // nothing to scale at (near) zero power
            {
                return;
            }

            try
            {
                bool viaEnv;
                // The ejector's own planetId is preferred; only a value of 0 or below falls back
                // to PatchCommon.ResolvePlanetId.
                int planetId = ResolvePlanet(__instance.planetId, out viaEnv);
                float factor = QualityData.LauncherSpeedFactor(planetId, __instance.entityId);
                if (factor <= 1f)
                {
                    // Non-quality / unknown entity: vanilla charge curve untouched.
                    return;
                }

                power *= factor;

                PatchCommon.Debug(ref _logged,
                    "[QSystem][launcher] ejector bonus active (planet=" + planetId
                    + " entity=" + __instance.entityId + " factor=" + factor.ToString("F2")
                    + " viaEnv=" + (viaEnv ? "true" : "false") + ")");
                // Ejector and silo keep separate hit counters, which Describe prints side by side.
                PatchCommon.Effective(ref _hitsEjector, "launcher-ejector");
            }
            catch (Exception e)
            {
                // Exceptions are caught so the launcher update still runs. power keeps whatever
                // value it had when the throw happened.
                PatchCommon.WarnOnce("launcher.ejector.prefix", e.ToString());
            }
        }

        /// <summary>
        /// Mirrors EjectorPrefix for the silo's power argument, using the same factor function for
        /// both launcher kinds.
        /// </summary>
        private static void SiloPrefix(ref SiloComponent __instance, ref float power)
        {
            if (!_armedSilo || power < 0.1f) // same guard as ejector
            {
                return;
            }

            try
            {
                bool viaEnv;
                int planetId = ResolvePlanet(__instance.planetId, out viaEnv);
                float factor = QualityData.LauncherSpeedFactor(planetId, __instance.entityId);
                if (factor <= 1f)
                {
                    // Non-quality / unknown entity: vanilla launch rate untouched.
                    return;
                }

                power *= factor;

                PatchCommon.Debug(ref _logged,
                    "[QSystem][launcher] silo bonus active (planet=" + planetId
                    + " entity=" + __instance.entityId + " factor=" + factor.ToString("F2")
                    + " viaEnv=" + (viaEnv ? "true" : "false") + ")");
                PatchCommon.Effective(ref _hitsSilo, "launcher-silo");
            }
            catch (Exception e)
            {
                PatchCommon.WarnOnce("launcher.silo.prefix", e.ToString());
            }
        }

        // A positive component planetId is used as is; otherwise the planet is resolved through PatchCommon,
        // and viaEnv reports whether the environment supplied it.
        private static int ResolvePlanet(int componentPlanetId, out bool viaEnv)
        {
            // Example: a component planetId of 103 returns 103 with viaEnv false, while a planetId
            // of 0 defers to PatchCommon.
            if (componentPlanetId > 0)
            {
                viaEnv = false;
                return componentPlanetId;
            }

            return PatchCommon.ResolvePlanetId(out viaEnv);
        }

        // Best-effort state line for the status dump.
        internal static string Describe()
        {
            try
            {
                // Config is tested first, so a disabled setting always shows that cause whatever
                // _reason holds.
                if (QualityConfig.LauncherSpeedBonus == null || !QualityConfig.LauncherSpeedBonus.Value)
                {
                    return "launcher speed NOT ARMED (vanilla launch rate, reason: launcherSpeedBonus disabled)";
                }

                if (!Armed)
                {
                    return "launcher speed NOT ARMED (vanilla launch rate, reason: " + (_reason ?? "not applied yet") + ")";
                }

                // Hit counts are cumulative, since nothing in this class resets them.
                return "launcher speed armed (ejector=" + (_armedEjector ? "on" : "off") + " silo=" + (_armedSilo ? "on" : "off")
                    + "; power *= quality curve; hits ejector=" + _hitsEjector + " silo=" + _hitsSilo + ")";
            }
            catch (Exception)
            {
                return "launcher speed state unavailable";
            }
        }
    }
}

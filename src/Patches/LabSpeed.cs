/*
 * Speeds up research labs by multiplying the power argument that
 * LabComponent.InternalUpdateResearch receives. Apply looks up that exact overload by reflection
 * and registers Prefix on it. It sets _armed only after registration succeeds, and every failure
 * path goes through Disable, which stores and logs the reason. Prefix reads a per-entity factor
 * from QualityData and counts how the planet id was obtained. Describe turns the flag, the stored
 * reason and those counters into a status line.
 */
using System;
using System.Reflection;
using HarmonyLib;

namespace DSPQualitySystem.Patches
{
    // 研究室：品質に応じて研究速度を上げる。
    // LabComponent.InternalUpdateResearch に prefix を当て、本体処理へ渡す power に品質係数を掛ける。
    internal static class LabSpeed
    {
        /// <summary>
        /// Becomes true only after harmony.Patch returns, and Prefix does nothing while it is
        /// false, so any failed install leaves vanilla research speed.
        /// </summary>
        private static bool _armed;
        private static string _reason;
        /// <summary>
        /// _hits is passed by ref to PatchCommon.Effective. _viaEnv and _fallback split boosted
        /// calls by whether ResolvePlanetId reported the environment as the source of the planet
        /// id.
        /// </summary>
        private static long _hits;
        private static long _viaEnv;
        private static long _fallback;
        private static int _logged;

        internal static bool Armed
        {
            get { return _armed; }
        }

        internal static void Apply(Harmony harmony)
        {
            try
            {
                // A missing config entry is treated the same as the bonus being switched off.
                if (QualityConfig.LabSpeedBonus == null || !QualityConfig.LabSpeedBonus.Value)
                {
                    Disable("labSpeedBonus disabled by config");
                    return;
                }

                // Parameter list of the exact overload to hook. The last four use MakeByRefType
                // because they are by-ref parameters, and GetMethod returns null if any position
                // differs.
                Type[] types = new Type[]
                {
                    typeof(float),
                    typeof(float),
                    typeof(int[]),
                    typeof(TechState).MakeByRefType(),
                    typeof(int).MakeByRefType(),
                    typeof(long).MakeByRefType(),
                    typeof(long).MakeByRefType(),
                };
                MethodInfo target = typeof(LabComponent).GetMethod(
                    "InternalUpdateResearch",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                    null,
                    types,
                    null);
                if (target == null)
                {
                    Disable("LabComponent.InternalUpdateResearch(float,float,int[],...) not found");
                    return;
                }

                MethodInfo prefix = typeof(LabSpeed).GetMethod("Prefix", BindingFlags.Static | BindingFlags.NonPublic);
                if (prefix == null)
                {
                    Disable("prefix method missing");
                    return;
                }

                // Prefix returns void, so Harmony still runs the original method afterwards; only
                // its power argument is changed.
                harmony.Patch(target, new HarmonyMethod(prefix), null, null, null);
                _armed = true;
                PatchCommon.Info("[QSystem][lab] patch registered: LabComponent.InternalUpdateResearch prefix=Prefix (power *= quality curve factor)");
                PatchCommon.Info("[QSystem][lab] armed: research lab research speed bonus (labSpeedBonus=" + QualityConfig.LabSpeedBonus.Value.ToString() + ")");
            }
            catch (Exception e)
            {
                // Any reflection or patching exception leaves the patch unarmed, with the
                // exception text as the reason.
                Disable(e.ToString());
            }
        }

        private static void Disable(string reason)
        {
            _reason = reason;
            _armed = false;
            PatchCommon.WarnOnce("lab.install", reason);
            PatchCommon.Info("[QSystem][lab] NOT ARMED (vanilla research speed): " + reason);
        }

        /// <summary>
        /// power is taken by ref, so the scaled value is what the original method receives.
        /// Example: power 2.0 with factor 1.5 becomes 3.0.
        /// </summary>
        private static void Prefix(ref LabComponent __instance, ref float power)
        {
            // Powers below 0.1 are left as they are, so a lab that is nearly unpowered gets no
            // boost.
            if (!_armed || power < 0.1f)
            {
                return;
            }

            try
            {
                // This is checked on every call, so turning the config entry off at runtime stops
                // the boost even though the patch stays installed.
                if (!PatchCommon.Enabled || QualityConfig.LabSpeedBonus == null || !QualityConfig.LabSpeedBonus.Value)
                {
                    return;
                }

                bool viaEnv;
                int planetId = PatchCommon.ResolvePlanetId(out viaEnv);
                float factor = QualityData.LabSpeedFactor(planetId, __instance.entityId);
                // A factor of 1 or less counts as no bonus, so this path never lowers research
                // speed below vanilla.
                if (factor <= 1f)
                {
                    return;
                }

                power = power * factor;

                if (viaEnv)
                {
                    _viaEnv++;
                }
                else
                {
                    _fallback++;
                }
                PatchCommon.Debug(ref _logged, "[QSystem][lab] research speed bonus active (planet=" + planetId.ToString()
                    + " entity=" + __instance.entityId.ToString()
                    + " factor=" + factor.ToString("F2")
                    + " viaEnv=" + (viaEnv ? "true" : "false") + ")");
                PatchCommon.Effective(ref _hits, "lab", " (viaEnv=" + _viaEnv.ToString() + " fallback=" + _fallback.ToString() + ")");
            }
            catch (Exception e)
            {
                // Exceptions are swallowed so the game's update keeps running. power keeps
                // whatever value it had when the throw happened.
                PatchCommon.WarnOnce("lab.prefix", e.ToString());
            }
        }

        internal static string Describe()
        {
            try
            {
                // Config is checked before _armed, so a disabled setting reports that cause even
                // if an earlier Apply stored a different reason.
                if (QualityConfig.LabSpeedBonus == null || !QualityConfig.LabSpeedBonus.Value)
                {
                    return "lab speed NOT ARMED (vanilla research speed, reason: labSpeedBonus disabled)";
                }
                if (!_armed)
                {
                    return "lab speed NOT ARMED (vanilla research speed, reason: " + (_reason ?? "not applied yet") + ")";
                }
                return "lab speed armed (research speed *= quality curve; hits=" + _hits.ToString()
                    + " viaEnv=" + _viaEnv.ToString() + " fallback=" + _fallback.ToString() + ")";
            }
            catch (Exception)
            {
                return "lab speed state unavailable";
            }
        }
    }
}

/*
 * Raises generator output by a per-building quality factor. Apply looks up five EnergyCap_*
 * overloads of PowerGeneratorComponent by exact signature and attaches the same Postfix to each
 * one it finds. The feature is armed when at least one of them was patched. The Postfix scales
 * each positive returned capacity, mirrors the result into the component's capacityCurrentTick,
 * and counts boosted calls by how the planet id was resolved. Describe turns the armed flag,
 * disable reason and counters into a status line.
 */
using System;
using System.Reflection;
using HarmonyLib;

namespace DSPQualitySystem.Patches
{
    // Power generator OUTPUT bonus. A postfix on PowerGeneratorComponent.EnergyCap_* grows the returned
    // capacity of the building:
    //   capacity *= QualityData.PowerGenFactor(planetId, entityId)
    //   __instance.capacityCurrentTick = boosted capacity
    // A factor of 1.0 or less (non-quality and unknown ids) leaves the vanilla output untouched.
    internal static class PowerGen
    {
        /// <summary>
        /// Pairs a method name with its exact parameter types so GetMethod selects a single
        /// overload.
        /// </summary>
        private sealed class CapTarget
        {
            public string Name;
            public Type[] Parameters;
        }

        /// <summary>
        /// Parameter types must match the game signatures exactly. On a mismatch GetMethod returns
        /// null, and that target is skipped with a one-time warning.
        /// </summary>
        private static readonly CapTarget[] Targets =
        {
            new CapTarget { Name = "EnergyCap_Fuel", Parameters = Type.EmptyTypes },
            new CapTarget { Name = "EnergyCap_Wind", Parameters = new Type[] { typeof(float) } },
            new CapTarget { Name = "EnergyCap_PV", Parameters = new Type[] { typeof(float), typeof(float), typeof(float), typeof(float) } },
            new CapTarget { Name = "EnergyCap_Gamma", Parameters = new Type[] { typeof(float) } },
            new CapTarget { Name = "EnergyCap_GTH", Parameters = Type.EmptyTypes },
        };

        /// <summary>
        /// Read by the Postfix on every call, so clearing it stops the boost without unpatching.
        /// </summary>
        private static bool _armed;
        private static string _reason;
        /// <summary>
        /// Number of targets Harmony accepted; reported as _patched/5 in logs and in Describe.
        /// </summary>
        private static int _patched;

        private static long _hits;
        /// <summary>
        /// Boosted calls whose planet id came from the ambient id (_viaEnv) or from the current
        /// planet (_fallback).
        /// </summary>
        private static long _viaEnv;
        private static long _fallback;
        private static int _logged;

        internal static bool Armed { get { return _armed; } }

        internal static void Apply(Harmony harmony)
        {
            try
            {
                // With the config switch off, nothing is patched at all.
                if (QualityConfig.PowerGenBonus == null || !QualityConfig.PowerGenBonus.Value)
                {
                    Disable("powerGenBonus disabled by config");
                    return;
                }

                MethodInfo postfix = typeof(PowerGen).GetMethod("Postfix", BindingFlags.Static | BindingFlags.NonPublic);
                if (postfix == null)
                {
                    Disable("postfix method missing");
                    return;
                }

                // Each target is attempted separately, so a missing method or a failed install
                // only drops that one target, with a warning under its own key.
                for (int i = 0; i < Targets.Length; i++)
                {
                    CapTarget t = Targets[i];
                    MethodInfo m = typeof(PowerGeneratorComponent).GetMethod(t.Name,
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                        null, t.Parameters, null);
                    if (m == null)
                    {
                        PatchCommon.WarnOnce("powergen." + t.Name, "PowerGeneratorComponent." + t.Name + " not found");
                        continue;
                    }

                    try
                    {
                        harmony.Patch(m, null, new HarmonyMethod(postfix));
                        _patched++;
                    }
                    catch (Exception e)
                    {
                        PatchCommon.WarnOnce("powergen." + t.Name + ".install", e.ToString());
                    }
                }

                // Arms only when at least one of the five methods was patched.
                if (_patched <= 0)
                {
                    Disable("no PowerGeneratorComponent.EnergyCap_* method could be patched");
                    return;
                }

                _armed = true;
                PatchCommon.Info("[QSystem][powergen] patch registered: PowerGeneratorComponent.EnergyCap_* postfix=Postfix"
                    + " (capacity *= output factor) for " + _patched + "/" + Targets.Length + " methods");
                PatchCommon.Info("[QSystem][powergen] armed: generator output bonus (powerGenBonus=True)");
            }
            catch (Exception e)
            {
                Disable(e.ToString());
            }
        }

        private static void Disable(string reason)
        {
            _reason = reason;
            _armed = false;
            PatchCommon.WarnOnce("powergen.install", reason);
            PatchCommon.Info("[QSystem][powergen] NOT ARMED (vanilla output): " + reason);
        }

        /// <summary>
        /// The ref on __instance lets the capacityCurrentTick write reach the component the game
        /// method ran on. The ref on __result replaces the value the caller receives.
        /// </summary>
        private static void Postfix(ref PowerGeneratorComponent __instance, ref long __result)
        {
            if (!_armed)
            {
                return;
            }

            // Zero or negative capacity is returned unchanged before any config or data lookup is
            // made.
            if (__result <= 0L)
            {
                return; // nothing to amplify (also nothing to cache)
            }

            try
            {
                // Checked on every call, so switching either setting off takes effect on the next
                // tick.
                if (!PatchCommon.Enabled || QualityConfig.PowerGenBonus == null || !QualityConfig.PowerGenBonus.Value)
                {
                    return; // global switch re-checked per call so runtime disable is immediate
                }

                bool viaEnv;
                int planetId = PatchCommon.ResolvePlanetId(out viaEnv);
                float factor = QualityData.PowerGenFactor(planetId, __instance.entityId);
                // A factor at or below 1 would not raise output, so vanilla capacity is kept
                // rather than reduced.
                if (factor <= 1f)
                {
                    return; // not a quality building / unknown id: vanilla output
                }

                // The product is computed in double and truncated. For example, 200000 with factor
                // 1.25 becomes 250000, while 3 with factor 1.1 becomes 3.
                long boosted = (long)(__result * (double)factor);
                // Only a strict increase is written, so a boost that truncation erased changes
                // nothing and is not counted.
                if (boosted <= __result)
                {
                    return;
                }

                __result = boosted;
                // Keep the per-tick capacity in step with the boosted value.
                __instance.capacityCurrentTick = boosted;

                // Only boosted calls reach these counters.
                if (viaEnv)
                {
                    _viaEnv++;
                }
                else
                {
                    _fallback++;
                }

                PatchCommon.Debug(ref _logged,
                    "[QSystem][powergen] output bonus active (planet=" + planetId + " entity=" + __instance.entityId
                    + " factor=" + factor.ToString("F2") + " capacity=" + boosted + ")");
                // Logs the running totals on every 200th boosted call.
                PatchCommon.Effective(ref _hits, "powergen", " (methods=" + _patched + " viaEnv=" + _viaEnv + " fallback=" + _fallback + ")");
            }
            catch (Exception e)
            {
                // Never throw into the power tick; log once and stay vanilla for this call.
                PatchCommon.WarnOnce("powergen.postfix", e.ToString());
            }
        }

        // Best-effort state line for the status dump.
        internal static string Describe()
        {
            try
            {
                // The config is checked before _armed, so a switched-off config reports as
                // disabled even if patches were installed earlier.
                if (QualityConfig.PowerGenBonus == null || !QualityConfig.PowerGenBonus.Value)
                {
                    return "powergen output NOT ARMED (vanilla, reason: powerGenBonus disabled)";
                }

                if (!_armed)
                {
                    return "powergen output NOT ARMED (vanilla, reason: " + (_reason ?? "not applied yet") + ")";
                }

                return "powergen output armed (capacity *= quality curve; methods=" + _patched + "/" + Targets.Length
                    + ", hits=" + _hits + ")";
            }
            catch (Exception)
            {
                return "powergen output state unavailable";
            }
        }
    }
}

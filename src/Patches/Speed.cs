/*
 * Scales the power value passed to AssemblerComponent.InternalUpdate and
 * MinerComponent.InternalUpdate by a factor derived from the building's stored quality level.
 * Apply installs one low-priority Harmony prefix per target through reflection and records each
 * success in ArmedAssembler or ArmedMiner. Each prefix re-checks the config switch, skips low
 * power, looks up the level in QualityData by planet and entity id, and multiplies power in place
 * when the factor is above 1. Static counters record how often a bonus applied and whether an
 * ambient planet id was set, and Describe reports them with the armed state and config.
 */
using HarmonyLib;
using System;
using System.Reflection;
using BepInEx.Logging;

namespace DSPQualitySystem.Patches
{

    // Speed bonus (assembler + miner): power factor based on the building quality level.
    internal static class Speed
    {
        // =============== assembler + miner ===============
        //
        // assembler : float InternalUpdate(float power, int[] productRegister, int[] consumeRegister)
        // miner     : MinerComponent.InternalUpdate(factory, veinPool, miningCostRate, miningDamageRate, power, productRegister)
        //
        // Factor is computed by QualityMath.SpeedFactorFor and capped by MaxSpeedBonus.

        // power lower bound gate: ensures that the power shortage, if any, is not changed.
        private const float PowerGate = 0.1f;

        /// <summary>
        /// Set only after Harmony.Patch returns for that target; Describe reads them to show which
        /// side is active.
        /// </summary>
        internal static bool ArmedAssembler = false;
        internal static bool ArmedMiner = false;

        /// <summary>
        /// The *Effective counters count calls where power was actually multiplied; each is split
        /// into *ViaEnv when QualityEnv.AmbientPlanetId is positive and *Fallback otherwise.
        /// </summary>
        private static long _assemblerEffective = 0;
        private static long _assemblerViaEnv = 0;
        private static long _assemblerFallback = 0;
        private static long _minerEffective = 0;
        private static long _minerViaEnv = 0;
        private static long _minerFallback = 0;

        /// <summary>
        /// At most 20 debug lines per target, counted by the two fields below and written only
        /// while DebugProbes is on.
        /// </summary>
        private const int DebugLogLimit = 20;
        private static int _assemblerDebugLogged = 0;
        private static int _minerDebugLogged = 0;

        /// <summary>
        /// A summary line is logged whenever an effective counter reaches a multiple of 200, e.g.
        /// at 200, 400 and 600.
        /// </summary>
        private const int EffectiveLogEvery = 200;

        /// <summary>
        /// Null until a failure is recorded; WarnOnce fills it only while empty, and Apply may
        /// overwrite it afterwards.
        /// </summary>
        private static string _reason = null;

        /// <summary>
        /// A disabled or missing config entry returns before any patch, leaving both Armed flags
        /// false. Assembler and miner are installed independently, so one can fail while the other
        /// stays armed; _reason is replaced with a summary only when both fail.
        /// </summary>
        internal static void Apply(Harmony harmony)
        {
            try
            {
                if (harmony == null)
                {
                    _reason = "harmony instance missing";
                    return;
                }
                if (QualityConfig.SpeedBonus == null || !QualityConfig.SpeedBonus.Value)
                {
                    LogDisabled();
                    _reason = "speedBonus disabled by config";
                    return;
                }
                TryApplyAssembler(harmony);
                TryApplyMiner(harmony);
                if (!ArmedAssembler && !ArmedMiner)
                {
                    _reason = "patch registration failed (see warnings)";
                }
            }
            catch (System.Exception e)
            {
                _reason = "Apply failed: " + e.GetType().Name;
                WarnOnce("speed.apply", e.ToString());
            }
        }

        private static void TryApplyAssembler(Harmony harmony)
        {
            try
            {
                // Matches only the overload taking (float, int[], int[]); if it is not found,
                // target is null and the assembler keeps vanilla power.
                MethodInfo target = typeof(AssemblerComponent).GetMethod("InternalUpdate",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null,
                    new[] { typeof(float), typeof(int[]), typeof(int[]) }, null);
                MethodInfo prefix = typeof(Speed).GetMethod("AssemblerPrefix",
                    BindingFlags.Static | BindingFlags.NonPublic);
                if (target == null || prefix == null)
                {
                    WarnOnce("speed.assembler.install", "reflection miss (target=" + (target != null) + ", prefix=" + (prefix != null) + ")");
                    return;
                }
                HarmonyMethod hp = new HarmonyMethod(prefix);
                // Low priority makes this prefix run after normal-priority prefixes on the same
                // method, so it scales the power they leave behind.
                hp.priority = Priority.Low;
                harmony.Patch(target, prefix: hp);
                ArmedAssembler = true;
            }
            catch (System.Exception e)
            {
                WarnOnce("speed.assembler.install", e.ToString());
            }
        }

        private static void TryApplyMiner(Harmony harmony)
        {
            try
            {
                // Matches the six-parameter overload; the prefix binds only factory and power from
                // it, by parameter name.
                MethodInfo target = typeof(MinerComponent).GetMethod("InternalUpdate",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null,
                    new[] { typeof(PlanetFactory), typeof(VeinData[]), typeof(float), typeof(float), typeof(float), typeof(int[]) }, null);
                MethodInfo prefix = typeof(Speed).GetMethod("MinerPrefix",
                    BindingFlags.Static | BindingFlags.NonPublic);
                if (target == null || prefix == null)
                {
                    WarnOnce("speed.miner.install", "reflection miss (target=" + (target != null) + ", prefix=" + (prefix != null) + ")");
                    return;
                }
                HarmonyMethod hp = new HarmonyMethod(prefix);
                hp.priority = Priority.Low;
                harmony.Patch(target, prefix: hp);
                ArmedMiner = true;
            }
            catch (System.Exception e)
            {
                WarnOnce("speed.miner.install", e.ToString());
            }
        }

        // ========================= Assembler Prefix =========================
        //
        // Signature: float InternalUpdate(float power, int[] productRegister, int[] consumeRegister)
        // power is taken by ref, so the original method reads the boosted value.
        [HarmonyPriority(Priority.Low)]
        
        private static void AssemblerPrefix(ref AssemblerComponent __instance, ref float power)
        {
            // The config is read on every call, so turning SpeedBonus off at runtime stops the
            // bonus even though the patch stays installed.
            if (QualityConfig.SpeedBonus == null || !QualityConfig.SpeedBonus.Value) return;
            if (power < PowerGate) return; // integrity: do not modify when the power is short.
            try
            {
                // The assembler prefix has no factory argument, so the planet comes from
                // QualityEnv.CurrentPlanetId; without a positive id nothing is changed. Negative
                // entity ids are skipped as well.
                int planetId = QualityEnv.CurrentPlanetId;
                if (planetId <= 0) return;
                int eid = __instance.entityId;
                if (eid < 0) return;
                // A level whose factor is 1 or less leaves power untouched, so buildings without
                // quality keep vanilla power.
                int level = QualityData.GetBuildingInc(planetId, eid);
                float factor = QualityMath.SpeedFactorFor(level,
                    QualityConfig.SpeedBonusIsCurve, QualityConfig.SpeedPerPointClamped,
                    QualityConfig.MaxSpeedBonusClamped);
                if (factor <= 1f) return;
                float before = power;
                // Example: power 0.8 with factor 1.25 becomes 1.0 before the original body reads
                // it.
                power = power * factor;
                _assemblerEffective++;
                // Records only whether an ambient planet id was set when the bonus applied; the
                // multiplication is the same in both cases.
                if (QualityEnv.AmbientPlanetId > 0) _assemblerViaEnv++; else _assemblerFallback++;
                LogDebug("assembler", ref _assemblerDebugLogged, eid, level, factor, before, power);
                if (_assemblerEffective % EffectiveLogEvery == 0) LogEffective("assembler", _assemblerEffective, _assemblerViaEnv, _assemblerFallback);
            }
            catch (Exception ex)
            {
                QualityEnv.WarnOnce("speed.assembler", ex);
                // exception: the power remains unchanged
            }
        }

        // ============================ Miner Prefix ============================
        //
        // Signature: public float InternalUpdate(PlanetFactory factory, VeinData[] veinPool, float miningCostRate,
        //                                       float miningDamageRate, float power, int[] productRegister)
        // The planet comes from factory.planetId, or QualityEnv.CurrentPlanetId when factory is null.
        [HarmonyPriority(Priority.Low)]
        
        private static void MinerPrefix(ref MinerComponent __instance, PlanetFactory factory, ref float power)
        {
            if (QualityConfig.SpeedBonus == null || !QualityConfig.SpeedBonus.Value) return;
            // Same low-power gate as the assembler: below 0.1 the vanilla value passes through
            // unchanged.
            if (power < PowerGate) return;
            try
            {
                // The miner takes its planet from the factory argument and uses CurrentPlanetId
                // only when that argument is null.
                int planetId = factory != null ? factory.planetId : QualityEnv.CurrentPlanetId;
                if (planetId <= 0) return;
                int eid = __instance.entityId;
                if (eid < 0) return;
                int level = QualityData.GetBuildingInc(planetId, eid);
                float factor = QualityMath.SpeedFactorFor(level,
                    QualityConfig.SpeedBonusIsCurve, QualityConfig.SpeedPerPointClamped,
                    QualityConfig.MaxSpeedBonusClamped);
                // Same rule as the assembler: no boost unless the factor exceeds 1, and power
                // keeps its vanilla value on any exception.
                if (factor <= 1f) return;
                float before = power;
                power = power * factor;
                _minerEffective++;
                if (QualityEnv.AmbientPlanetId > 0) _minerViaEnv++; else _minerFallback++;
                LogDebug("miner", ref _minerDebugLogged, eid, level, factor, before, power);
                if (_minerEffective % EffectiveLogEvery == 0) LogEffective("miner", _minerEffective, _minerViaEnv, _minerFallback);
            }
            catch (Exception ex)
            {
                QualityEnv.WarnOnce("speed.miner", ex);
                // exception: the power remains unchanged
            }
        }

        // ============================= Describe / debug =============================

        internal static string Describe()
        {
            // The config is checked before the Armed flags, so a disabled switch is reported as
            // not armed even if patches were installed earlier. While _reason is null, the text
            // falls back to "not applied yet".
            try
            {
                if (QualityConfig.SpeedBonus == null || !QualityConfig.SpeedBonus.Value)
                {
                    return "speed bonus NOT ARMED (vanilla speed, reason: speedBonus disabled by config)";
                }
                if (!ArmedAssembler && !ArmedMiner)
                {
                    return "speed bonus NOT ARMED (vanilla speed, reason: " + (_reason ?? "not applied yet") + ")";
                }
                return "speed bonus armed (assembler=" + (ArmedAssembler ? "on" : "off")
                    + " miner=" + (ArmedMiner ? "on" : "off")
                    + " mode=" + (QualityConfig.SpeedBonusIsCurve ? "curve" : "linear")
                    + " speedPerPoint=" + QualityConfig.SpeedPerPointClamped.ToString("F1")
                    + " cap=" + QualityConfig.MaxSpeedBonusClamped.ToString("F1") + "%"
                    + "; assembler effective=" + _assemblerEffective.ToString()
                    + " viaEnv=" + _assemblerViaEnv.ToString() + " fallback=" + _assemblerFallback.ToString()
                    + ", miner effective=" + _minerEffective.ToString()
                    + " viaEnv=" + _minerViaEnv.ToString() + " fallback=" + _minerFallback.ToString() + ")";
            }
            catch (Exception)
            {
                return "speed bonus state unavailable";
            }
        }

        /// <summary>
        /// The counter is passed by ref so assembler and miner each have their own cap of 20; it
        /// grows only when a line is due.
        /// </summary>
        private static void LogDebug(string target, ref int logged, int entityId, int level, float factor, float before, float after)
        {
            try
            {
                if (QualityConfig.DebugProbes == null || !QualityConfig.DebugProbes.Value) return;
                if (logged >= DebugLogLimit) return;
                logged = logged + 1;
                ManualLogSource log = Plugin.Log;
                if (log != null) log.LogInfo("[QSystem][speed] " + target + " eid=" + entityId + " level=" + level + " factor=" + factor.ToString("F2") + "x power=" + before.ToString("F2") + "->" + after.ToString("F2"));
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Called from the prefixes at every 200th effective call; any logging failure is swallowed
        /// so the update path keeps running.
        /// </summary>
        private static void LogEffective(string target, long effective, long viaEnv, long fallback)
        {
            try
            {
                ManualLogSource log = Plugin.Log;
                if (log != null) log.LogInfo("[QSystem][speed] " + target + " effective=" + effective + " (viaEnv=" + viaEnv + " fallback=" + fallback + ")");
            }
            catch (Exception)
            {
            }
        }

        private static void LogDisabled()
        {
            try
            {
                ManualLogSource log = Plugin.Log;
                if (log != null) log.LogInfo("[QSystem][speed] speed bonus disabled by config (vanilla speed)");
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Logs a warning on each call; the key becomes _reason only if no reason has been stored
        /// yet.
        /// </summary>
        private static void WarnOnce(string key, string detail)
        {
            try
            {
                ManualLogSource log = Plugin.Log;
                if (log != null) log.LogWarning("[QSystem][speed] " + key + " not armed, vanilla speed: " + detail);
                if (_reason == null) _reason = key;
            }
            catch (Exception)
            {
            }
        }
    }
}

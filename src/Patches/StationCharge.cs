/*
 * Raises a station's charging draw above the rate the player set, according to the building's
 * quality level, by hooking StationComponent.SetPCState through Harmony. Apply runs once: it
 * checks the Harmony instance and the config, then TryInstall finds the target and the postfix by
 * reflection, checks both signatures, registers the patch and sets _armed. After each SetPCState
 * call, the postfix reads the station's energy fields and its power consumer slot, asks
 * QualityMath for a cap, and writes that cap only if it is larger. _armed, _reason, _warned and
 * the counters are shared static state that Describe reports.
 */
using HarmonyLib;
using System;
using System.Reflection;
using BepInEx.Logging;

namespace DSPQualitySystem.Patches
{
    internal static class StationCharge
    {

        // Postfix on StationComponent.SetPCState: raises the station's pcPool slot requiredEnergy
        // to the quality charge cap, at most the room left in the station. Only raises the cap,
        // never lowers it.

        // Set to true one time when Apply has been registered, read by describe for use.
        private static bool _armed = false;
        /// <summary>
        /// Set by the first WarnOnce call and never cleared here.
        /// </summary>
        private static bool _warned = false;

        private const string TargetTypeName = "StationComponent";
        private const string TargetMethodName = "SetPCState";
        private const string PostfixMethodName = "StationChargeCapPostfix";
        private const string PoolParamName = "pcPool";
        /// <summary>
        /// LogEffective prints a line on the 200th, 400th, 600th raise and so on.
        /// </summary>
        private const int EffectiveLogEvery = 200;
        /// <summary>
        /// Counts postfix calls that actually raised requiredEnergy. Describe reads it, and nothing
        /// here resets it.
        /// </summary>
        private static long _effective = 0;

        // The recording reason that caused the unarmed state. Read by the describe for use.
        private static string _reason = null;

        internal static bool Armed { get { return _armed; } }

        internal static void Apply(Harmony harmony)
        {
            try
            {
                // A second call after a successful one returns here, so the patch is registered at
                // most once through this path.
                if (_armed) return;
                if (harmony == null)
                {
                    _reason = "harmony instance missing";
                    return;
                }
                // A null config entry is treated the same as a disabled one.
                if (QualityConfig.ChargeBonus == null || !QualityConfig.ChargeBonus.Value)
                {
                    LogDisabled();
                    _reason = "chargeBonus disabled by config";
                    return;
                }
                TryInstall(harmony);
                // WarnOnce normally records its key as the reason. This generic text covers the
                // case where an earlier warning had already used up the one-shot latch and left
                // _reason null.
                if (!_armed && _reason == null)
                {
                    _reason = "charge cap postfix not installed (see warnings)";
                }
            }
            catch (System.Exception e)
            {
                // The reason is set before WarnOnce. WarnOnce only fills an empty _reason, so this
                // text is kept.
                _reason = "Apply failed: " + e.GetType().Name;
                WarnOnce("charge.apply", e.ToString());
            }
        }

        private static void TryInstall(Harmony harmony)
        {
            try
            {
                // Looks up the overload that takes exactly one PowerConsumerComponent[], public or
                // not. If it is missing, the result is null rather than an exception.
                MethodInfo target = typeof(StationComponent).GetMethod(TargetMethodName,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null,
                    new[] { typeof(PowerConsumerComponent[]) }, null);
                MethodInfo postfix = typeof(StationCharge).GetMethod(PostfixMethodName,
                    BindingFlags.Static | BindingFlags.NonPublic);
                if (target == null || postfix == null)
                {
                    WarnOnce("charge.install", "reflection miss (target=" + (target != null) + ", postfix=" + (postfix != null) + ")");
                    return;
                }
                if (target.ReturnType != typeof(void))
                {
                    WarnOnce("charge.install", "target return type is " + target.ReturnType.Name + ", expected Void");
                    return;
                }
                ParameterInfo[] targetParams = target.GetParameters();
                // Harmony hands a postfix the original's arguments by parameter name. The target's
                // parameter must therefore be named pcPool for the postfix's pcPool parameter to
                // bind.
                if (targetParams.Length != 1 || targetParams[0].ParameterType != typeof(PowerConsumerComponent[]) || targetParams[0].Name != PoolParamName)
                {
                    WarnOnce("charge.install", "target signature mismatch (expected void StationComponent.SetPCState(PowerConsumerComponent[] pcPool))");
                    return;
                }
                ParameterInfo[] postfixParams = postfix.GetParameters();
                // The postfix must take the instance by reference as __instance, followed by
                // pcPool, in that order. If this check and the declaration below drift apart,
                // installation stops with a warning instead of failing inside Harmony.
                if (postfixParams.Length != 2
                    || postfixParams[0].Name != "__instance" || postfixParams[0].ParameterType != typeof(StationComponent).MakeByRefType()
                    || postfixParams[1].Name != PoolParamName || postfixParams[1].ParameterType != typeof(PowerConsumerComponent[]))
                {
                    WarnOnce("charge.install", "postfix signature mismatch (expected (ref StationComponent __instance, PowerConsumerComponent[] pcPool))");
                    return;
                }
                // _armed is set only after Patch returns. If Patch throws, the catch below warns
                // and the station keeps vanilla charging.
                harmony.Patch(target, prefix: null, postfix: new HarmonyMethod(postfix));
                _armed = true;
                LogInfo("[QSystem][charge] patch registered: StationComponent.SetPCState postfix=StationChargeCapPostfix "
                    + "(pcPool.requiredEnergy; power path retired in v0.11.0)");
                LogInfo("[QSystem][charge] armed: station charge cap bonus (mode=" + (QualityConfig.SpeedBonusIsCurve ? "curve" : "linear")
                    + " chargePerPoint=" + QualityConfig.ChargePerPointClamped.ToString("F1") + " maxChargeBonus=" + QualityConfig.MaxChargeBonusClamped.ToString("F1") + "%)");
            }
            catch (System.Exception e)
            {
                WarnOnce("charge.install", e.ToString());
            }
        }

        // ========================= Postfix =========================
        //
        // The cap is computed by QualityMath.ChargeCapFrom from the station's current energyPerTick,
        // energy, energyMax and quality level, never past the room left (energyMax - energy), and
        // written to pcPool[pcId].requiredEnergy only (energyPerTick is the player's set rate and
        // the next call's base).
        private static void StationChargeCapPostfix(ref StationComponent __instance, PowerConsumerComponent[] pcPool)
        {
            // Config is re-read on every call, so switching chargeBonus or the master switch off
            // at runtime stops the raise without removing the patch.
            if (QualityConfig.ChargeBonus == null || !QualityConfig.ChargeBonus.Value) return;
            if (!_armed) return;
            if (QualityConfig.Enabled == null || !QualityConfig.Enabled.Value) return;
            try
            {
                if (pcPool == null) return;
                int pcId = __instance.pcId;
                // An out-of-range pcId, such as -1 or pcPool.Length, leaves the pool untouched.
                if (pcId < 0 || pcId >= pcPool.Length) return;

                long energy = __instance.energy;
                long eMax = __instance.energyMax;
                long ePerTick = __instance.energyPerTick;
                // With eMax 100, the station counts as full from energy 99 upward, so a station
                // one unit short gets no raise.
                if (eMax <= 0 || energy >= eMax - 1) return;   // no capacity or already full
                if (ePerTick <= 0) return;
                long requiredEnergy = pcPool[pcId].requiredEnergy;
                if (requiredEnergy <= 0) return;
                int planetId = __instance.planetId;
                if (planetId < 0) return;
                int eid = __instance.entityId;
                if (eid < 0) return;

                // The quality level is looked up by planet id and entity id. The negative-id
                // checks above keep invalid keys out of this lookup.
                int level = QualityData.GetBuildingInc(planetId, eid);
                long cap = QualityMath.ChargeCapFrom(ePerTick, energy, eMax, level,
                    QualityConfig.SpeedBonusIsCurve, QualityConfig.ChargePerPointClamped, QualityConfig.MaxChargeBonusClamped);
                // only raise the cap, never lower it
                if (cap <= 0 || cap <= ePerTick) return;

                pcPool[pcId].requiredEnergy = cap;
                // The factor is used only for logging. For example, energyPerTick 1000 with cap
                // 1500 gives 1.5, printed as 1.50x.
                float factor = (float)cap / (float)ePerTick;
                _effective++;
                LogDebug(eid, level, factor, ePerTick, cap, requiredEnergy);
                if (_effective % EffectiveLogEvery == 0) LogEffective(_effective);
            }
            catch (Exception ex)
            {
                // A failure never propagates into SetPCState. It is reported through QualityEnv
                // under the key charge.cap.
                QualityEnv.WarnOnce("charge.cap", ex);
            }
        }
        // ============================= Describe / debug =============================

        internal static string Describe()
        {
            // The config checks come before _armed. A patch that is registered but switched off by
            // config therefore reports NOT ARMED, matching the postfix's early returns.
            try
            {
                if (QualityConfig.ChargeBonus == null || !QualityConfig.ChargeBonus.Value)
                {
                    return "station charge cap bonus NOT ARMED (vanilla charge, reason: chargeBonus disabled by config)";
                }
                if (QualityConfig.Enabled == null || !QualityConfig.Enabled.Value)
                {
                    return "station charge cap bonus NOT ARMED (vanilla charge, reason: master enabled=false)";
                }
                if (!_armed)
                {
                    return "station charge cap bonus NOT ARMED (vanilla charge, reason: " + (_reason ?? "not applied yet") + ")";
                }
                return "station charge cap bonus armed (mode=" + (QualityConfig.SpeedBonusIsCurve ? "curve" : "linear")
                    + " chargePerPoint=" + QualityConfig.ChargePerPointClamped.ToString("F1")
                    + " cap=" + QualityConfig.MaxChargeBonusClamped.ToString("F1") + "%"
                    + "; cap effective=" + _effective.ToString()
                    + " env=none [postfix on StationComponent.SetPCState: pcPool.requiredEnergy; power path retired in v0.11.0])";
            }
            catch (Exception)
            {
                return "station charge cap state unavailable";
            }
        }

        /// <summary>
        /// Caps the per-raise debug lines at 20 per session, so DebugProbes cannot flood the log.
        /// </summary>
        private const int DebugLogLimit = 20;
        private static int _debugLogged = 0;

        private static void LogDebug(int entityId, int level, float factor, long before, long after, long requiredBefore)
        {
            try
            {
                if (QualityConfig.DebugProbes == null || !QualityConfig.DebugProbes.Value) return;
                // The counter advances only while DebugProbes is on, so all 20 lines go to calls
                // made with probes enabled.
                if (_debugLogged >= DebugLogLimit) return;
                _debugLogged = _debugLogged + 1;
                ManualLogSource log = Plugin.Log;
                if (log != null) log.LogInfo("[QSystem][charge] cap eid=" + entityId + " level=" + level + " factor=" + factor.ToString("F2")
                    + "x energyPerTick=" + before + " requiredEnergy=" + requiredBefore + "->" + after);
            }
            catch (Exception)
            {
                // Debug Log failure does not have an effect.
            }
        }

        private static void LogEffective(long effective)
        {
            try
            {
                ManualLogSource log = Plugin.Log;
                if (log != null) log.LogInfo("[QSystem][charge] cap effective=" + effective + " (postfix on StationComponent.SetPCState)");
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
                if (log != null) log.LogInfo("[QSystem][charge] station charge cap bonus disabled by config (vanilla charge)");
            }
            catch (Exception)
            {
            }
        }

        private static void LogInfo(string message)
        {
            try
            {
                ManualLogSource log = Plugin.Log;
                if (log != null) log.LogInfo(message);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Despite the key parameter, one flag covers every key. Only the first call ever logs, and
        /// that key becomes _reason only if no reason was recorded yet.
        /// </summary>
        private static void WarnOnce(string key, string detail)
        {
            try
            {
                if (_warned) return;
                _warned = true;
                ManualLogSource log = Plugin.Log;
                if (log != null) log.LogWarning("[QSystem][charge] cap " + key + " not armed, vanilla charge: " + detail);
                if (_reason == null) _reason = key;
            }
            catch (Exception)
            {
            }
        }
    }
}

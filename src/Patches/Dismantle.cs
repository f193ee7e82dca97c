/*
 * Makes dismantling a building return its item with quality points instead of the constant 0.
 * Apply resolves the target PlayerAction_Build.DoDismantleObject(int), the factory field,
 * Player.TryAddItemToPackage and QualityData.DismantleInc, then registers a transpiler. Harmony
 * runs that transpiler inside the Patch call, and Transpile rewrites the single matching call
 * site. Any failure records the first reason through SetReason, logs one warning and leaves the
 * original IL, and Apply arms only if no reason was recorded; Describe reports the outcome.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;

namespace DSPQualitySystem.Patches
{
    internal static class Dismantle
    {
        private const string TargetTypeName = "PlayerAction_Build";
        private const string TargetMethodName = "DoDismantleObject";
        private const string TryAddMethodName = "TryAddItemToPackage";

        // Replaces the constant inc argument of the TryAddItemToPackage call in
        // PlayerAction_Build.DoDismantleObject(int) with
        // ldarg.0; ldfld factory; ldarg.1; call DismantleInc;
        private static bool _armed;
        /// <summary>
        /// _warned makes Warn log at most once, and _reason keeps only the first failure because
        /// SetReason ignores later ones.
        /// </summary>
        private static bool _warned;
        private static string _reason;

        /// <summary>
        /// Resolved in Apply and read by Transpile, which runs inside harmony.Patch; Transpile
        /// refuses to change anything while any of them is null.
        /// </summary>
        private static MethodInfo _tryAddMethod;
        private static FieldInfo _factoryField;
        private static MethodInfo _incHelper;

        internal static bool Armed { get { return _armed; } }

        internal static void Apply(Harmony harmony)
        {
            try
            {
                // These config and argument checks record a reason without warning; only
                // reflection, transpile and exception failures log a warning.
                if (harmony == null)
                {
                    SetReason("harmony instance is null");
                    return;
                }
                if (QualityConfig.Enabled == null || !QualityConfig.Enabled.Value)
                {
                    SetReason("master enabled=false");
                    return;
                }
                if (QualityConfig.GiveDismantleInc == null || !QualityConfig.GiveDismantleInc.Value)
                {
                    SetReason("giveDismantleInc disabled by config");
                    return;
                }
                MethodInfo target = typeof(PlayerAction_Build).GetMethod(TargetMethodName,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null,
                    new Type[] { typeof(int) }, null);
                MethodInfo transpiler = typeof(Dismantle).GetMethod("Transpiler",
                    BindingFlags.Static | BindingFlags.NonPublic);
                _factoryField = typeof(PlayerAction_Build).GetField("factory",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                _tryAddMethod = typeof(Player).GetMethod(TryAddMethodName,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null,
                    new Type[] { typeof(int), typeof(int), typeof(int), typeof(bool), typeof(int), typeof(bool) }, null);
                _incHelper = typeof(QualityData).GetMethod("DismantleInc",
                    BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null,
                    new Type[] { typeof(PlanetFactory), typeof(int) }, null);
                // Reports only the first missing piece, in the order target, transpiler, factory
                // field, TryAddItemToPackage, DismantleInc.
                string missing = null;
                if (target == null)
                {
                    missing = "target PlayerAction_Build.DoDismantleObject(int)";
                }
                else if (transpiler == null)
                {
                    missing = "transpiler";
                }
                else if (_factoryField == null)
                {
                    missing = "PlayerAction_Build.factory field";
                }
                else if (_tryAddMethod == null)
                {
                    missing = "Player.TryAddItemToPackage(int,int,int,bool,int,bool)";
                }
                else if (_incHelper == null)
                {
                    missing = "QualityData.DismantleInc(PlanetFactory,int)";
                }
                if (missing != null)
                {
                    SetReason("reflection missing: " + missing);
                    Warn();
                    return;
                }
                // Harmony calls the transpiler during this call, so any reason it sets is already
                // visible on the next line.
                harmony.Patch(target, null, null, new HarmonyMethod(transpiler));
                if (_reason != null) return;   // the transpiler left the IL unchanged and said why
                _armed = true;
                _reason = null;
                if (Plugin.Log != null) Plugin.Log.LogInfo("[QSystem][dismantle] patch registered: PlayerAction_Build.DoDismantleObject anchor ok (inc argument now comes from building quality)");
            }
            catch (Exception e)
            {
                SetReason("apply exception: " + e.GetType().Name);
                Warn();
            }
        }

        // The transpiler rewrites only the compiled inc argument.

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            // The instructions are copied into a list first so that on an exception the unmodified
            // list is returned and the method keeps its original IL.
            List<CodeInstruction> list = new List<CodeInstruction>(instructions);
            try
            {
                return Transpile(list);
            }
            catch (Exception e)
            {
                SetReason("transpiler exception: " + e.GetType().Name);
                Warn();
                return list;
            }
        }

        private static List<CodeInstruction> Transpile(List<CodeInstruction> codes)
        {
            if (codes == null || codes.Count == 0)
            {
                SetReason("empty IL stream");
                Warn();
                return codes;
            }
            if (_factoryField == null || _tryAddMethod == null || _incHelper == null)
            {
                SetReason("static reflection not initialised");
                Warn();
                return codes;
            }
            // Looks for the one call of TryAddItemToPackage; a second match aborts because it
            // would be unclear which inc argument to replace.
            int anchor = -1;
            for (int i = 0; i < codes.Count; i++)
            {
                CodeInstruction inst = codes[i];
                if (inst.opcode != OpCodes.Call && inst.opcode != OpCodes.Callvirt) continue;
                if (!Equals(inst.operand, _tryAddMethod)) continue;
                if (anchor >= 0)
                {
                    SetReason("ambiguous TryAddItemToPackage call site");
                    Warn();
                    return codes;
                }
                anchor = i;
            }
            // Covers both no match, where anchor stays -1, and a call too close to the start to
            // have four argument instructions before it.
            if (anchor < 4)
            {
                SetReason("no TryAddItemToPackage call site found");
                Warn();
                return codes;
            }
            // The four instructions before the call push the last four arguments in order: inc as
            // constant 0, constant 1 for the first bool, the method's int argument, and constant 0
            // for the last bool. So codes[anchor - 4] is the inc argument; any other shape means
            // different IL, and nothing is changed.
            if (!(codes[anchor - 4].opcode == OpCodes.Ldc_I4_0
                  && codes[anchor - 3].opcode == OpCodes.Ldc_I4_1
                  && codes[anchor - 2].opcode == OpCodes.Ldarg_1
                  && codes[anchor - 1].opcode == OpCodes.Ldc_I4_0))
            {
                SetReason("inc argument shape mismatch before TryAddItemToPackage");
                Warn();
                return codes;
            }
            CodeInstruction incArg = codes[anchor - 4];
            // RemoveAt would drop the exception block markers carried by this instruction, so such
            // a case is refused.
            if (incArg.blocks != null && incArg.blocks.Count > 0)
            {
                SetReason("inc argument instruction starts an exception block");
                Warn();
                return codes;
            }
            // Loads this, reads its factory field, loads the dismantled object id and calls
            // DismantleInc(PlanetFactory, int), whose result stands where the constant stood as
            // the inc argument.
            List<CodeInstruction> replacement = new List<CodeInstruction>(4)
            {
                new CodeInstruction(OpCodes.Ldarg_0, null),
                new CodeInstruction(OpCodes.Ldfld, _factoryField),
                new CodeInstruction(OpCodes.Ldarg_1, null),
                new CodeInstruction(OpCodes.Call, _incHelper),
            };
            // Labels of the removed constant move to the first new instruction so any branch that
            // targeted the constant lands at the start of the replacement.
            replacement[0].labels.AddRange(incArg.labels);
            codes.RemoveAt(anchor - 4);
            codes.InsertRange(anchor - 4, replacement);
            if (Plugin.Log != null) Plugin.Log.LogInfo("[QSystem][dismantle] anchor ok: DoDismantleObject inc argument replaced (was ldc.i4.0, now QualityData.DismantleInc)");
            return codes;
        }

        internal static string Describe()
        {
            try
            {
                // The config check comes first so a disabled setting is reported as such even if
                // an earlier attempt left another reason.
                if (QualityConfig.GiveDismantleInc == null || !QualityConfig.GiveDismantleInc.Value)
                {
                    return "dismantle inc NOT ARMED (vanilla inc=0, reason: giveDismantleInc disabled by config)";
                }
                if (!_armed)
                {
                    string reason = string.IsNullOrEmpty(_reason) ? "not applied yet" : _reason;
                    return "dismantle inc NOT ARMED (vanilla inc=0, reason: " + reason + ")";
                }
                return "dismantle inc armed (giveDismantleInc=true; PlayerAction_Build.DoDismantleObject inc argument reads the building quality points)";
            }
            catch (Exception)
            {
                return "dismantle inc NOT ARMED (vanilla inc=0, reason: describe failed)";
            }
        }

        /// <summary>
        /// Keeps the first non-empty reason; later calls cannot overwrite it.
        /// </summary>
        private static void SetReason(string reason)
        {
            if (string.IsNullOrEmpty(_reason)) _reason = reason;
        }

        private static void Warn()
        {
            if (_warned) return;
            _warned = true;
            if (Plugin.Log != null && _reason != null) Plugin.Log.LogWarning("[QSystem][dismantle] NOT ARMED (vanilla inc=0): " + _reason);
        }
    }
}

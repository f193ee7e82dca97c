/*
 * Rewrites the miner's update IL so the item it inserts into its output carries quality. It finds
 * the first call to the six-parameter PlanetFactory.InsertInto and swaps the constant inc argument
 * of 0 for the argument before it, multiplied by a per-miner value from
 * QualityData.MinerOutputInc. If the lookups fail, the pattern differs or the call is absent, the
 * IL is returned as it was and a warning is logged.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace DSPQualitySystem.Patches
{
    [HarmonyPatch(typeof(MinerComponent), nameof(MinerComponent.InternalUpdate), typeof(PlanetFactory), typeof(VeinData[]), typeof(float), typeof(float), typeof(float), typeof(int[]))]
    internal static class Miner_InternalUpdate_OutputInc
    {
        /// <summary>
        /// The overload is pinned by its full parameter list, which ends in a by-ref byte, so other
        /// InsertInto overloads do not match.
        /// </summary>
        private static readonly MethodInfo InsertIntoInt = typeof(PlanetFactory).GetMethod(
            "InsertInto",
            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
            null,
            new Type[] { typeof(int), typeof(int), typeof(int), typeof(byte), typeof(byte), typeof(byte).MakeByRefType() },
            null);
        private static readonly MethodInfo Helper = typeof(QualityData).GetMethod(
            "MinerOutputInc",
            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static,
            null,
            new Type[] { typeof(PlanetFactory), typeof(int) },
            null);
        private static readonly FieldInfo EntityIdField = typeof(MinerComponent).GetField(
            "entityId",
            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

        /// <summary>
        /// Any exception while rewriting logs a warning and returns the copied instruction list.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> codes = new List<CodeInstruction>(instructions);

            try
            {
                return Transpile(codes);
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null)
                {
                    Plugin.Log.LogWarning("[QSystem][miner] transpiler disabled, keeping vanilla IL: " + ex);
                }
                return codes;
            }
        }

        private static IEnumerable<CodeInstruction> Transpile(List<CodeInstruction> codes)
        {
            if (InsertIntoInt == null || Helper == null || EntityIdField == null)
            {
                Warn("reflection lookup failed (InsertInto/Helper/entityId), miner quality disabled");
                return codes;
            }

            int installed = 0;

            // Starts at 2 because the two instructions before each call are inspected.
            for (int i = 2; i < codes.Count; i++)
            {
                CodeInstruction ci = codes[i];
                if (ci.opcode != OpCodes.Call && ci.opcode != OpCodes.Callvirt)
                {
                    continue;
                }

                MethodInfo method = ci.operand as MethodInfo;
                if (method == null || method != InsertIntoInt)
                {
                    continue;
                }

                // The inc argument must be the literal 0 and the last argument a local address for
                // the by-ref byte; anything else means the call has an unexpected shape and the
                // rewrite is abandoned.
                bool itemIncZero = codes[i - 2].opcode == OpCodes.Ldc_I4_0;
                bool itemIncAddress = codes[i - 1].opcode == OpCodes.Ldloca_S || codes[i - 1].opcode == OpCodes.Ldloca;
                if (!itemIncZero || !itemIncAddress)
                {
                    Warn("unexpected IL around miner output InsertInto (itemInc arg), miner quality disabled");
                    return codes;
                }

                // Dup copies the argument pushed just before inc, the fourth parameter, and the
                // helper's result multiplies it into the new inc. For example, 4 and a helper
                // result of 3 give inc 12; conv.u1 keeps only the low 8 bits of the product.
                List<CodeInstruction> replacement = new List<CodeInstruction>(new CodeInstruction[] {
                    new CodeInstruction(OpCodes.Dup),
                    new CodeInstruction(OpCodes.Ldarg_1),
                    new CodeInstruction(OpCodes.Ldarg_0),
                    new CodeInstruction(OpCodes.Ldfld, EntityIdField),
                    new CodeInstruction(OpCodes.Call, Helper),
                    new CodeInstruction(OpCodes.Mul),
                    new CodeInstruction(OpCodes.Conv_U1)
                });

                // Only the ldc.i4.0 is removed; the address argument and the call stay in place
                // after the new sequence.
                codes.RemoveAt(i - 2);
                codes.InsertRange(i - 2, replacement);
                installed++;
                // Only the first matching call is rewritten.
                break;
            }

            if (installed == 0)
            {
                Warn("output InsertInto call not found, miner quality disabled");
            }
            else if (Plugin.Log != null)
            {
                Plugin.Log.LogInfo("[QSystem][miner] output inc hook installed (" + installed + " site).");
            }

            return codes;
        }

        private static void Warn(string message)
        {
            if (Plugin.Log != null)
            {
                Plugin.Log.LogWarning("[QSystem][miner] " + message);
            }
        }
    }
}

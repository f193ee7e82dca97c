/*
 * Rewrites the fractionator's update IL at two spots so its products carry quality. Right after
 * the product counter increments, it calls a QualityData helper with the factory, the entity id
 * and the fluid input's inc and count, and discards the result. It also replaces the belt insert
 * of the product with a QualityData helper that gets the same traffic, belt and item arguments
 * plus the factory and entity id. Each anchor must match an exact instruction pattern and occur
 * exactly once. Any mismatch leaves the IL untouched and records the reason, which Describe
 * reports.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace DSPQualitySystem.Patches
{
    [HarmonyPatch(typeof(FractionatorComponent), nameof(FractionatorComponent.InternalUpdate), typeof(PlanetFactory), typeof(float), typeof(SignData[]), typeof(int[]), typeof(int[]))]
    internal static class Fractionator_InternalUpdate_ProductInc
    {
        /// <summary>
        /// Field and method handles are resolved once when the class loads; if any of them is null,
        /// the transpiler leaves the IL unchanged.
        /// </summary>
        private static readonly FieldInfo EntityIdField = Field("entityId");
        private static readonly FieldInfo FluidInputIncField = Field("fluidInputInc");
        private static readonly FieldInfo FluidInputCountField = Field("fluidInputCount");
        private static readonly FieldInfo ProductOutputTotalField = Field("productOutputTotal");
        private static readonly FieldInfo ProductIdField = Field("productId");
        private static readonly FieldInfo Belt0Field = Field("belt0");
        private static readonly MethodInfo ProduceHelper = typeof(QualityData).GetMethod(
            "FractionatorProduceInc", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic,
            null, new Type[] { typeof(PlanetFactory), typeof(int), typeof(int), typeof(int) }, null);
        private static readonly MethodInfo ShipHelper = typeof(QualityData).GetMethod(
            "TryInsertFractionatorProduct", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic,
            null, new Type[] { typeof(CargoTraffic), typeof(int), typeof(int), typeof(PlanetFactory), typeof(int) }, null);
        private static readonly MethodInfo TryInsertMethod = typeof(CargoTraffic).GetMethod(
            "TryInsertItemAtHead", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
            null, new Type[] { typeof(int), typeof(int), typeof(byte), typeof(byte) }, null);
        internal static bool Installed;
        internal static string FailureReason = "not run";
        /// <summary>
        /// SiteA and SiteB become 1 only after both sites are rewritten and drop to 0 after a
        /// failure; Describe reports them.
        /// </summary>
        internal static int SiteA;
        internal static int SiteB;
        /// <summary>
        /// Limits the failure warning to the first Fail call; later calls still update the reason.
        /// </summary>
        private static bool _warned;

        private static FieldInfo Field(string name)
        {
            return typeof(FractionatorComponent).GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        }

        /// <summary>
        /// Harmony passes the original method's instructions here. Copying them into a list lets
        /// Transpile edit by index, and any exception falls back to returning that list.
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
                Fail("transpiler exception: " + ex);
                return codes;
            }
        }

        private static List<CodeInstruction> Transpile(List<CodeInstruction> codes)
        {
            if (ProduceHelper == null || ShipHelper == null || TryInsertMethod == null ||
                EntityIdField == null || FluidInputIncField == null || FluidInputCountField == null ||
                ProductOutputTotalField == null || ProductIdField == null || Belt0Field == null)
            {
                Fail("reflection lookup failed");
                return codes;
            }

            // Exactly one store to productOutputTotal is expected; a second match aborts because
            // the anchor would be ambiguous.
            int totalWrite = -1;
            for (int i = 0; i < codes.Count; i++)
            {
                CodeInstruction ci = codes[i];
                if (ci.opcode == OpCodes.Stfld && Equals(ci.operand, ProductOutputTotalField))
                {
                    if (totalWrite >= 0)
                    {
                        Fail("multiple productOutputTotal writes");
                        return codes;
                    }
                    totalWrite = i;
                }
            }
            // Below 5, the backward checks that follow would index before the start of the list.
            if (totalWrite < 5)
            {
                Fail("productOutputTotal write not found");
                return codes;
            }
            // Matches this.productOutputTotal = this.productOutputTotal + 1, emitted as ldarg.0,
            // ldarg.0, ldfld, ldc.i4.1, add, stfld.
            if (codes[totalWrite - 1].opcode != OpCodes.Add ||
                codes[totalWrite - 2].opcode != OpCodes.Ldc_I4_1 ||
                codes[totalWrite - 3].opcode != OpCodes.Ldfld || !Equals(codes[totalWrite - 3].operand, ProductOutputTotalField) ||
                codes[totalWrite - 4].opcode != OpCodes.Ldarg_0 ||
                codes[totalWrite - 5].opcode != OpCodes.Ldarg_0)
            {
                Fail("unexpected IL around productOutputTotal write");
                return codes;
            }

            int call = -1;
            for (int i = 0; i < codes.Count; i++)
            {
                CodeInstruction ci = codes[i];
                if ((ci.opcode == OpCodes.Callvirt || ci.opcode == OpCodes.Call) && Equals(ci.operand, TryInsertMethod))
                {
                    if (call >= 0)
                    {
                        Fail("multiple TryInsertItemAtHead calls");
                        return codes;
                    }
                    call = i;
                }
            }
            // Index of the first of the two constant arguments; it is used only after the call < 0
            // check below.
            int anchorC = call - 2;
            if (call < 0)
            {
                Fail("TryInsertItemAtHead call not found");
                return codes;
            }
            // Expects local 3, ldarg.0, ldfld belt0, ldarg.0, ldfld productId, ldc.i4.1, ldc.i4.0,
            // call. That is an insert of one item with inc 0 onto belt0 through the CargoTraffic
            // held in local 3. The bound of 7 keeps call minus 7 inside the list.
            if (anchorC < 7 ||
                codes[anchorC].opcode != OpCodes.Ldc_I4_1 ||
                codes[anchorC + 1].opcode != OpCodes.Ldc_I4_0 ||
                codes[call - 3].opcode != OpCodes.Ldfld || !Equals(codes[call - 3].operand, ProductIdField) ||
                codes[call - 4].opcode != OpCodes.Ldarg_0 ||
                codes[call - 5].opcode != OpCodes.Ldfld || !Equals(codes[call - 5].operand, Belt0Field) ||
                codes[call - 6].opcode != OpCodes.Ldarg_0 ||
                !IsLocal3(codes[call - 7]))
            {
                Fail("unexpected IL around TryInsertItemAtHead");
                return codes;
            }

            // The insert site must come after the counter store. The ship rewrite adds one
            // instruction to the list, and keeping it later leaves totalWrite pointing at the
            // store for the second insertion.
            if (totalWrite >= anchorC)
            {
                Fail("anchor order unexpected");
                return codes;
            }
            // The removed instructions must carry no exception-block markers, because dropping
            // them would break the method's try/catch structure.
            for (int i = anchorC; i <= call; i++)
            {
                if (codes[i].blocks != null && codes[i].blocks.Count > 0)
                {
                    Fail("unexpected exception block at TryInsertItemAtHead");
                    return codes;
                }
            }

            // Replaces the constants 1 and 0 and the call. The traffic, belt and product id
            // already on the stack, plus the factory and entity id pushed here, make up the ship
            // helper's five parameters.
            List<CodeInstruction> shipCall = new List<CodeInstruction>(new CodeInstruction[] {
                new CodeInstruction(OpCodes.Ldarg_1),
                new CodeInstruction(OpCodes.Ldarg_0),
                new CodeInstruction(OpCodes.Ldfld, EntityIdField),
                new CodeInstruction(OpCodes.Call, ShipHelper)
            });
            // Labels from all three removed instructions move onto the first new one, so any
            // branch into that range still lands.
            shipCall[0].labels.AddRange(codes[anchorC].labels);
            shipCall[0].labels.AddRange(codes[anchorC + 1].labels);
            shipCall[0].labels.AddRange(codes[call].labels);
            codes.RemoveRange(anchorC, 3);
            codes.InsertRange(anchorC, shipCall);

            // Pushes the factory, entity id, fluid input inc and fluid input count for the produce
            // helper; the pop drops its return value so the stack is as it was after the store.
            List<CodeInstruction> produceCall = new List<CodeInstruction>(new CodeInstruction[] {
                new CodeInstruction(OpCodes.Ldarg_1),
                new CodeInstruction(OpCodes.Ldarg_0),
                new CodeInstruction(OpCodes.Ldfld, EntityIdField),
                new CodeInstruction(OpCodes.Ldarg_0),
                new CodeInstruction(OpCodes.Ldfld, FluidInputIncField),
                new CodeInstruction(OpCodes.Ldarg_0),
                new CodeInstruction(OpCodes.Ldfld, FluidInputCountField),
                new CodeInstruction(OpCodes.Call, ProduceHelper),
                new CodeInstruction(OpCodes.Pop)
            });
            // Placed right after the counter store, so the helper runs once each time a product is
            // counted.
            codes.InsertRange(totalWrite + 1, produceCall);

            // Set only here, after both rewrites succeed.
            Installed = true;
            SiteA = 1;
            SiteB = 1;
            FailureReason = string.Empty;
            if (Plugin.Log != null)
            {
                Plugin.Log.LogInfo("[QSystem][fractionator] anchors ok, pooled=on siteA=1 siteB=1 (quality inc injected; belt insert is atomic take/rollback)");
            }
            return codes;
        }

        /// <summary>
        /// Matches a load of local slot 3 in the short form or in the indexed forms; an operand
        /// that is not a LocalBuilder does not match.
        /// </summary>
        private static bool IsLocal3(CodeInstruction ci)
        {
            if (ci.opcode == OpCodes.Ldloc_3) return true;
            if (ci.opcode == OpCodes.Ldloc_S || ci.opcode == OpCodes.Ldloc)
            {
                LocalBuilder lb = ci.operand as LocalBuilder;
                return lb != null && lb.LocalIndex == 3;
            }
            return false;
        }

        /// <summary>
        /// Marks the patch as not installed and stores the reason; each call from Transpile happens
        /// before any edit and is followed by returning the list unchanged.
        /// </summary>
        private static void Fail(string reason)
        {
            FailureReason = reason;
            Installed = false;
            SiteA = 0;
            SiteB = 0;
            if (_warned)
            {
                return;
            }
            _warned = true;
            if (Plugin.Log != null)
            {
                Plugin.Log.LogWarning("[QSystem][fractionator] anchor NOT FOUND (" + reason + "), vanilla fallback: fractionator quality disabled");
            }
        }

        /// <summary>
        /// One-line status for diagnostics, showing the failure reason when the patch is not
        /// installed.
        /// </summary>
        internal static string Describe()
        {
            return Installed ? ("-> OK (siteA=" + SiteA + " siteB=" + SiteB + ", pooled=on)")
                             : ("-> NOT INSTALLED (vanilla fallback, reason: " + FailureReason + ")");
        }
    }
}

/*
 * Takes over PlanetFactory.PickFrom when the target is an assembler, so that each product taken
 * out carries one item's worth of quality from that assembler's pool. Under the entity's lock, it
 * takes the first product that passes the filter and needs checks and decrements its produced
 * counter. It then pulls one inc from the pool and records the pick for the assembler postfix.
 * Other target types and invalid indexes fall through to the game's own method.
 */
using System;
using HarmonyLib;

namespace DSPQualitySystem.Patches
{
    [HarmonyPatch]
    internal static class PickFrom_AssemblerInc
    {
        /// <summary>
        /// The typed id holds the target type in the top byte and the index in the low 24 bits.
        /// </summary>
        private const uint TypeMask = 0xFF000000u;
        private const uint IdMask = 0xFFFFFFu;
        private const uint AssemblerTypeTag = (uint)EFactoryIOTargetType.Assembler;

        private static System.Reflection.MethodBase TargetMethod()
        {
            return typeof(PlanetFactory).GetMethod("PickFrom",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic,
                null,
                new Type[] { typeof(uint), typeof(int), typeof(int), typeof(int[]), typeof(byte).MakeByRefType(), typeof(byte).MakeByRefType() },
                null);
        }

        /// <summary>
        /// Returning false skips the original and uses __result, while true runs the original. The
        /// out parameters are assigned up front because every path must set them, and stack stays 1
        /// on every path that skips the original.
        /// </summary>
        private static bool Prefix(PlanetFactory __instance, uint ioTargetTypedId, int filter, int[] needs, out byte stack, out byte inc, ref int __result)
        {
            stack = 1;
            inc = 0;
            if (!QualityConfig.Enabled.Value)
            {
                return true;
            }

            int result = 0;
            byte itemInc = 0;
            try
            {
                if ((ioTargetTypedId & TypeMask) != AssemblerTypeTag)
                {
                    return true;
                }

                FactorySystem fs = __instance.factorySystem;
                int id = (int)(ioTargetTypedId & IdMask);
                // Index 0 and out-of-range indexes are left to the original method.
                if (fs == null || fs.assemblerPool == null || id <= 0 || id >= fs.assemblerPool.Length)
                {
                    return true;
                }

                int entityId = fs.assemblerPool[id].entityId;
                // A valid slot whose entity id has no mutex returns nothing and skips the
                // original.
                if (entityId <= 0 || __instance.entityMutexs == null || entityId >= __instance.entityMutexs.Length)
                {
                    __result = 0;
                    return false;
                }

                int planetId = __instance.planetId;
                if (planetId <= 0)
                {
                    // Falls back to the planet of the running tick when the factory reports none.
                    planetId = QualityEnv.CurrentPlanetId;
                }

                lock (__instance.entityMutexs[entityId])
                {
                    // The struct is read again under the lock so the checks match the state picked
                    // from. The local copy shares the produced array with the pool entry, so the
                    // decrement in PickProduct reaches the assembler.
                    AssemblerComponent assembler = fs.assemblerPool[id];
                    int[] products = (assembler.recipeExecuteData == null) ? null : assembler.recipeExecuteData.products;
                    int[] produced = assembler.produced;
                    if (assembler.id <= 0 || products == null || produced == null)
                    {
                        __result = 0;
                        return false;
                    }

                    result = PickProduct(products, produced, filter, needs);
                    if (result > 0 && planetId > 0)
                    {
                        // The inc and the pick note are taken only when an item was removed and a
                        // planet is known. The note lets the assembler postfix count this item
                        // even though produced went down.
                        itemInc = (byte)QualityData.TakeOneProductInc(planetId, entityId);
                        QualityData.NoteProductPicked(planetId, entityId);
                    }
                }

                if (result <= 0)
                {
                    __result = 0;
                    return false;
                }

                inc = itemInc;
                __result = result;
                Diag.Probes.RecordPick(entityId, result, inc);
                return false;
            }
            catch (Exception ex)
            {
                // If an item was already removed, it is returned with inc 0 instead of running the
                // original, which would remove a second item.
                QualityEnv.WarnOnce("pickfrom", ex);
                if (result > 0)
                {
                    inc = 0;
                    __result = result;
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Scans product slots in order and takes from the first one that has stock, matches a
        /// non-zero filter and appears in needs. It returns that item id, or 0 when no slot
        /// qualifies.
        /// </summary>
        private static int PickProduct(int[] products, int[] produced, int filter, int[] needs)
        {
            int n = products.Length;
            if (produced.Length < n)
            {
                n = produced.Length;
            }
            for (int i = 0; i < n; i++)
            {
                int p = products[i];
                if (p <= 0 || produced[i] <= 0)
                {
                    continue;
                }
                if (filter != 0 && filter != p)
                {
                    continue;
                }
                if (!NeedsMatch(needs, p))
                {
                    continue;
                }
                produced[i]--;
                return p;
            }
            return 0;
        }

        /// <summary>
        /// Null needs accepts any item; otherwise only the first six entries are checked.
        /// </summary>
        private static bool NeedsMatch(int[] needs, int itemId)
        {
            if (needs == null)
            {
                return true;
            }
            int n = needs.Length;
            if (n > 6)
            {
                n = 6;
            }
            for (int i = 0; i < n; i++)
            {
                if (needs[i] == itemId)
                {
                    return true;
                }
            }
            return false;
        }
    }
}

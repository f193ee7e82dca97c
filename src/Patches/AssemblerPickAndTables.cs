/*
 * Serves assembler output pickups from the mod's own per-building quality pool and rewrites the
 * game's four global inc speed and power tables to follow quality levels. The PickFrom prefix
 * handles only one target type. It picks a product under the assembler's entity lock, takes one
 * quality value for that entity and returns it through the inc out parameter, and it hands back to
 * the game's body whenever it cannot decide. QualityTables snapshots the game's tables once, writes
 * them from config values while enabled, copies the snapshot back when disabled, and is called
 * again by the UIGame postfix.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Text;
using BepInEx.Logging;
using HarmonyLib;

namespace DSPQualitySystem.Patches
{
    /// <summary>
    /// Assembler output pickup.
    ///
    /// This prefix takes over for the assembler path: products[]/produced[]
    /// selection, then a per-entity inc from the pool, written through the
    /// out params (stack = 1).
    /// </summary>
    [HarmonyPatch]
    internal static class PickFrom_AssemblerInc
    {
        /// <summary>
        /// The top byte of ioTargetTypedId picks the target kind and the low three bytes its index;
        /// for example 0x02000005 splits into type byte 0x02000000 and id 5.
        /// </summary>
        private const uint TypeMask = 0xFF000000u;
        private const uint IdMask = 0x00FFFFFFu;

        /// <summary>
        /// Matches the PickFrom overload by its exact parameter list; the by-ref byte types are
        /// needed because the out parameters are matched as byte&amp;.
        /// </summary>
        private static MethodBase TargetMethod()
        {
            return typeof(PlanetFactory).GetMethod(
                "PickFrom",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null,
                new[] { typeof(uint), typeof(int), typeof(int), typeof(int[]), typeof(byte).MakeByRefType(), typeof(byte).MakeByRefType() },
                null);
        }

        /// <summary>
        /// Override out stack/inc for the assembler path.
        /// Runs before the PickFrom body, so every return path is covered; never throws.
        /// </summary>
        private static bool Prefix(PlanetFactory __instance, uint ioTargetTypedId,
            int filter, int[] needs, out byte stack, out byte inc, ref int __result)
        {
            // C# requires out parameters to be assigned on every path; when the prefix returns
            // true the game's body writes its own values, so these defaults only matter on the
            // false paths.
            stack = 1;
            inc = 0;

            if (!QualityConfig.Enabled.Value)
            {
                return true; // vanilla path; QualityTables restores the inc tables
            }

            // Declared outside the try so the catch can tell whether a product was already taken
            // from produced[].
            int id = 0;
            byte qInc = 0;
            try
            {
                if ((ioTargetTypedId & TypeMask) != (uint)EFactoryIOTargetType.Assembler)
                {
                    return true; // only assemblerPool is indexed with the id part
                }

                FactorySystem fs = __instance.factorySystem;
                // Index 0 and anything past the pool are rejected, so a malformed id never indexes
                // the array; those calls are left to the game.
                int assemblerId = (int)(ioTargetTypedId & IdMask);
                if (fs == null || fs.assemblerPool == null ||
                    assemblerId <= 0 || assemblerId >= fs.assemblerPool.Length)
                {
                    return true;
                }

                int entityId = fs.assemblerPool[assemblerId].entityId;
                if (entityId <= 0 || __instance.entityMutexs == null ||
                    entityId >= __instance.entityMutexs.Length)
                {
                    // No entity: force a neutral empty result
                    __result = 0;
                    return false;
                }

                // If the factory's planet id is not positive, the current planet is used; if that
                // is also not positive, the pick still happens but no quality is taken, so inc
                // stays 0.
                int planetId = __instance.planetId;
                if (planetId <= 0)
                {
                    planetId = QualityEnv.CurrentPlanetId;
                }

                // Per-entity mutex around the product/produced writes
                lock (__instance.entityMutexs[entityId])
                {
                    // Re-read inside the lock; produced is an array, so the decrement in
                    // PickProduct writes into the counts the pool entry refers to.
                    AssemblerComponent assembler = fs.assemblerPool[assemblerId];
                    int[] products = assembler.recipeExecuteData == null ? null : assembler.recipeExecuteData.products;
                    int[] produced = assembler.produced;
                    // A cleared slot or an assembler without a recipe yields an empty pick without
                    // running the game's body.
                    if (assembler.id <= 0 || products == null || produced == null)
                    {
                        __result = 0;
                        return false;
                    }

                    id = PickProduct(products, produced, filter, needs);
                    if (id > 0 && planetId > 0)
                    {
                        // TakeOneProductInc and NoteProductPicked run inside the same lock as the
                        // decrement, so no other pick on this entity can come between the removal
                        // and the quality lookup.
                        qInc = (byte)QualityData.TakeOneProductInc(planetId, entityId);
                        QualityData.NoteProductPicked(planetId, entityId);
                    }
                }

                if (id <= 0)
                {
                    __result = 0;
                    return false;
                }

                inc = qInc;
                __result = id;
                Diag.Probes.RecordPick(entityId, id, inc);
                return false;
            }
            catch (Exception e)
            {
                QualityEnv.WarnOnce("pickfrom", e);
                // Once produced[] has been decremented, handing back to the game would let it take
                // a second item, so the picked id is returned with no quality instead.
                if (id > 0)
                {
                    inc = 0;
                    __result = id;
                    return false;
                }
                return true; // failure before a pick: let vanilla run
            }
        }

        /// <summary>
        /// First item with filter==0 or products[i]==filter that also satisfies
        /// needs[] (null, or equal to one of the first six need slots), taking one.
        /// </summary>
        private static int PickProduct(int[] products, int[] produced, int filter, int[] needs)
        {
            // Only indices present in both arrays are scanned. Example: products [1101,1102],
            // produced [0,3] and filter 0 skip index 0 for having none, return 1102 and leave
            // produced as [0,2].
            int len = products.Length;
            if (produced.Length < len)
            {
                len = produced.Length;
            }
            for (int i = 0; i < len; i++)
            {
                int item = products[i];
                if (item <= 0 || produced[i] <= 0)
                {
                    continue;
                }
                if (filter != 0 && filter != item)
                {
                    continue;
                }
                if (!NeedsMatch(needs, item))
                {
                    continue;
                }
                produced[i] = produced[i] - 1;
                return item;
            }
            return 0;
        }

        /// <summary>
        /// A null needs array accepts any item; only the first six slots are compared, so needs
        /// [5,7] matches item 7, while a 7 in the seventh slot would not.
        /// </summary>
        private static bool NeedsMatch(int[] needs, int itemId)
        {
            if (needs == null)
            {
                return true;
            }
            int len = needs.Length;
            if (len > 6)
            {
                len = 6;
            }
            for (int k = 0; k < len; k++)
            {
                if (needs[k] == itemId)
                {
                    return true;
                }
            }
            return false;
        }
    }

    /// <summary>
    /// Redirects the vanilla global inc speed/power tables to the quality pool.
    /// Capture vanilla at first apply, always rebase on it (re-applyable) and
    /// restore the whole range when the plugin is disabled.
    /// </summary>
    public static class QualityTables
    {
        /// <summary>inc/mul tables are 0..10.</summary>
        public const int LevelCount = 11;

        /// <summary>
        /// Only ever set to true, so every later disable restores the first snapshot taken.
        /// </summary>
        private static bool _vanillaCaptured;
        private static int[] _vanillaInc;
        private static double[] _vanillaIncMilli;
        private static int[] _vanillaPower;
        private static double[] _vanillaPowerRatio;

        /// <summary>Apply (or restore) the four tables; true when applied.</summary>
        public static bool Apply(string reason)
        {
            return Apply(reason, true);
        }

        /// <summary>
        /// <paramref name="logArrays"/> controls the full array dump; the
        /// UIGame re-apply path passes false.
        /// </summary>
        public static bool Apply(string reason, bool logArrays)
        {
            // Without a logger nothing is captured, applied or restored.
            ManualLogSource log = Plugin.Log;
            if (log == null)
            {
                return false; // too early: no logger yet
            }

            // The snapshot is retried on every call until it succeeds, before either branch, so
            // both applying and restoring can use it.
            CaptureVanilla(log);

            if (!QualityConfig.Enabled.Value)
            {
                RestoreVanilla(log, reason, logArrays);
                return false;
            }

            if (!CheckArrays(log, reason))
            {
                return false;
            }

            // Negative config values are clamped to 0, which writes zero bonuses instead of
            // negative ones.
            int perPoint = QualityConfig.IncPerPoint.Value;
            int powerPerPoint = QualityConfig.PowerPerPoint.Value;
            if (perPoint < 0)
            {
                perPoint = 0;
            }
            if (powerPerPoint < 0)
            {
                powerPerPoint = 0;
            }

            // Levels 0..MaxLevel are written, limited by the int tables' lengths; indices from n
            // on keep whatever they held.
            int n = QualityConfig.MaxLevel + 1;
            if (n > Cargo.incTable.Length)
            {
                n = Cargo.incTable.Length;
            }
            if (n > Cargo.powerTable.Length)
            {
                n = Cargo.powerTable.Length;
            }
            // Each entry is computed from i alone, never from its current value, so calling Apply
            // again gives the same tables. Example: perPoint 100 and powerPerPoint 50 at i = 3
            // give incTable 300, incTableMilli 0.3, powerTable 150 and powerTableRatio 1.15.
            for (int i = 0; i < n; i++)
            {
                Cargo.incTable[i] = perPoint * i;
                Cargo.incTableMilli[i] = perPoint * 0.001 * i;
                Cargo.powerTable[i] = powerPerPoint * i;
                Cargo.powerTableRatio[i] = 1.0 + powerPerPoint * i / 1000.0;
            }

            log.LogInfo("[QSystem][tables] applied (" + reason +
                "): perPoint=" + perPoint + " powerPerPoint=" + powerPerPoint +
                " levels=0.." + (n - 1));
            if (logArrays)
            {
                LogArrays(log);
            }
            return true;
        }

        private static void CaptureVanilla(ManualLogSource log)
        {
            if (_vanillaCaptured)
            {
                return;
            }
            if (!CheckArrays(log, "capture-vanilla"))
            {
                return; // not captured: a later apply retries
            }
            _vanillaInc = (int[])Cargo.incTable.Clone();
            _vanillaIncMilli = (double[])Cargo.incTableMilli.Clone();
            _vanillaPower = (int[])Cargo.powerTable.Clone();
            _vanillaPowerRatio = (double[])Cargo.powerTableRatio.Clone();
            _vanillaCaptured = true;
            log.LogInfo("[QSystem][tables] vanilla tables cached (inc=" + Format(_vanillaInc) + ")");
        }

        /// <summary>
        /// Without a snapshot there is nothing to restore, so the tables are left as they are and
        /// only a warning is logged.
        /// </summary>
        private static void RestoreVanilla(ManualLogSource log, string reason, bool logArrays)
        {
            if (!_vanillaCaptured)
            {
                log.LogWarning("[QSystem][tables] skipped (" + reason + "): enabled=false but no vanilla cache");
                return;
            }
            if (!CheckArrays(log, reason))
            {
                return;
            }
            CopyBack(Cargo.incTable, _vanillaInc);
            CopyBack(Cargo.incTableMilli, _vanillaIncMilli);
            CopyBack(Cargo.powerTable, _vanillaPower);
            CopyBack(Cargo.powerTableRatio, _vanillaPowerRatio);
            log.LogInfo("[QSystem][tables] disabled (" + reason + "): vanilla tables restored");
            if (logArrays)
            {
                LogArrays(log);
            }
        }

        /// <summary>
        /// Copies only the overlapping prefix, so a length mismatch never throws.
        /// </summary>
        private static void CopyBack(int[] target, int[] source)
        {
            int n = target.Length < source.Length ? target.Length : source.Length;
            for (int i = 0; i < n; i++)
            {
                target[i] = source[i];
            }
        }

        private static void CopyBack(double[] target, double[] source)
        {
            int n = target.Length < source.Length ? target.Length : source.Length;
            for (int i = 0; i < n; i++)
            {
                target[i] = source[i];
            }
        }

        /// <summary>
        /// All four tables must exist and hold at least LevelCount entries before anything reads or
        /// writes them; callers abandon their work on false.
        /// </summary>
        private static bool CheckArrays(ManualLogSource log, string reason)
        {
            if (Cargo.incTable == null || Cargo.incTableMilli == null ||
                Cargo.powerTable == null || Cargo.powerTableRatio == null)
            {
                log.LogError("[QSystem][tables] FAILED (" + reason + "): a Cargo table is null");
                return false;
            }
            if (Cargo.incTable.Length < LevelCount || Cargo.incTableMilli.Length < LevelCount ||
                Cargo.powerTable.Length < LevelCount || Cargo.powerTableRatio.Length < LevelCount)
            {
                log.LogError("[QSystem][tables] FAILED (" + reason + "): table length too small, lengths=" +
                    Cargo.incTable.Length + "/" + Cargo.incTableMilli.Length + "/" +
                    Cargo.powerTable.Length + "/" + Cargo.powerTableRatio.Length);
                return false;
            }
            return true;
        }

        /// <summary>Log the four tables as assigned arrays.</summary>
        public static void LogArrays(ManualLogSource log)
        {
            if (log == null || Cargo.incTable == null)
            {
                return;
            }
            log.LogInfo("[QSystem][tables] incTable=" + Format(Cargo.incTable));
            log.LogInfo("[QSystem][tables] incTableMilli=" + Format(Cargo.incTableMilli));
            log.LogInfo("[QSystem][tables] powerTable=" + Format(Cargo.powerTable));
            log.LogInfo("[QSystem][tables] powerTableRatio=" + Format(Cargo.powerTableRatio));
        }

        private static string Format(int[] values)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append('[');
            for (int i = 0; i < values.Length; i++)
            {
                if (i > 0)
                {
                    sb.Append(',');
                }
                sb.Append(values[i].ToString(CultureInfo.InvariantCulture));
            }
            sb.Append(']');
            return sb.ToString();
        }

        private static string Format(double[] values)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append('[');
            for (int i = 0; i < values.Length; i++)
            {
                if (i > 0)
                {
                    sb.Append(',');
                }
                // '0.###' prints up to three decimals with a dot on any locale, e.g. 0.3333 as
                // 0.333.
                sb.Append(values[i].ToString("0.###", CultureInfo.InvariantCulture));
            }
            sb.Append(']');
            return sb.ToString();
        }
    }

    /// <summary>
    /// Re-apply the tables when the game UI is created.
    /// </summary>
    [HarmonyPatch(typeof(UIGame), "_OnCreate")]
    internal static class UIGame_OnCreate_Patch
    {
        /// <summary>
        /// Calls Apply again without the array dump; any exception becomes a warning so UI creation
        /// continues.
        /// </summary>
        private static void Postfix()
        {
            try
            {
                QualityTables.Apply("UIGame._OnCreate", false);
            }
            catch (Exception e)
            {
                ManualLogSource log = Plugin.Log;
                if (log != null)
                {
                    log.LogWarning("[QSystem][tables] UIGame._OnCreate re-apply failed: " + e.Message);
                }
            }
        }
    }
}

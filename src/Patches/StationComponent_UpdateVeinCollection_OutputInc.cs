/*
 * Applies quality to items that vein-collecting stations add to their first storage slot. The
 * prefix saves slot 0's count in Harmony's per-call state. The postfix takes the increase, asks
 * QualityData for a per-item level for that many items, and recomputes the slot's inc from it.
 * Static counters shared by all stations track effective transfers, zero rolls and calls with no
 * increase, and feed the periodic log and Describe.
 */
using System;
using HarmonyLib;

namespace DSPQualitySystem.Patches
{
    [HarmonyPatch(typeof(StationComponent), nameof(StationComponent.UpdateVeinCollection), typeof(PlanetFactory), typeof(int[]))]
    internal static class StationComponent_UpdateVeinCollection_OutputInc
    {
        private const string Tag = "[QSystem][miner] ";
        /// <summary>
        /// A summary is logged every 200 effective transfers; dev-mode detail stops after 20 lines.
        /// </summary>
        private const int EffectiveLogEvery = 200;
        private const int DebugLogLimit = 20;

        /// <summary>
        /// Process-wide counters that ResetState clears.
        /// </summary>
        private static long _effective;
        private static long _zeroRolls;
        private static long _noTransfer;
        private static int _debugLogged;
        private static bool _firstLogged;

        // Vein-collecting stations put mined items straight into their storage,
        // so the items that entered storage slot 0 during this call get their
        // quality applied here.
        private static void Prefix(StationComponent __instance, out int __state)
        {
            // Set before the try, so the postfix receives 0 if storage is missing or reading it
            // fails.
            __state = 0;
            try
            {
                StationStore[] storage = __instance.storage;
                if (storage == null || storage.Length == 0)
                {
                    return;
                }
                __state = storage[0].count;
            }
            catch (Exception ex)
            {
                QualityEnv.WarnOnce("miner.collector.prefix", ex);
            }
        }

        private static void Postfix(StationComponent __instance, PlanetFactory factory, int __state)
        {
            try
            {
                if (factory == null || factory.planet == null)
                {
                    return;
                }
                StationStore[] storage = __instance.storage;
                if (storage == null || storage.Length == 0)
                {
                    return;
                }

                // Net change of slot 0 during the call; for example, 100 before and 130 after
                // gives 30. No change or a drop counts as no transfer.
                int added = storage[0].count - __state;
                if (added <= 0)
                {
                    _noTransfer++;
                    return;
                }

                int entityId = __instance.entityId;
                if (entityId <= 0)
                {
                    return;
                }
                int planetId = factory.planet.id;

                // A result of 0 or less leaves the slot's inc unchanged.
                int perItem = QualityData.MinerCollectorIncLevel(factory, entityId, added);
                if (perItem <= 0)
                {
                    _zeroRolls++;
                    if (!_firstLogged)
                    {
                        _firstLogged = true;
                        Info("vein-collector quality hook active (p=" + planetId + " e=" + entityId + " added=" + added + " perItem=0: building has no points or the roll missed)");
                    }
                    return;
                }

                // The old inc feeds the new value together with the added count, the per-item
                // level and the slot's current count; it is also kept for the first-use log.
                int before = storage[0].inc;
                // Apply the added items' quality to the inc of storage slot 0.
                storage[0].inc = QualityMath.StationIncAfterTransfer(before, added, perItem, storage[0].count);
                _effective++;

                if (!_firstLogged)
                {
                    _firstLogged = true;
                    Info("vein-collector quality path active: p=" + planetId + " e=" + entityId + " added=" + added +
                        " perItem=" + perItem + " inc=" + before + "->" + storage[0].inc);
                }
                // Fires when the counter reaches a multiple of 200, such as the 200th or 400th
                // effective transfer.
                if (_effective % EffectiveLogEvery == 0L)
                {
                    Info("vein collector effective=" + _effective + " zeroRolls=" + _zeroRolls +
                        " noTransfer=" + _noTransfer);
                }
                if (QualityConfig.DevMode && _debugLogged < DebugLogLimit)
                {
                    _debugLogged++;
                    // Shows the slot's inc against its maximum, count times IncPerItemMax.
                    Info("vein collector transfer p=" + planetId + " e=" + entityId + " added=" + added +
                        " perItem=" + perItem + " inc=" + storage[0].inc + "/" + (storage[0].count * QualityMath.IncPerItemMax));
                }
            }
            catch (Exception ex)
            {
                QualityEnv.WarnOnce("miner.collector", ex);
            }
        }

        internal static string Describe()
        {
            return "vein-collector quality hook (station storage inc, active=" + _effective +
                " zeroRolls=" + _zeroRolls + ")";
        }

        /// <summary>
        /// Clears the counters and the first-use log flag so counting and logging start over.
        /// </summary>
        internal static void ResetState()
        {
            _effective = 0L;
            _zeroRolls = 0L;
            _noTransfer = 0L;
            _debugLogged = 0;
            _firstLogged = false;
        }

        private static void Info(string message)
        {
            if (Plugin.Log != null)
            {
                Plugin.Log.LogInfo(Tag + message);
            }
        }
    }
}

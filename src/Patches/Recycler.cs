/*
 * Harvests quality points from packs that reach a spray coater and turns them into coater charge.
 * Apply installs Prefix once on the coater's InternalUpdate, so it runs before each coater update.
 * The prefix looks at the cargo at the rear of the coater's incoming belt path and, if that cargo
 * qualifies, removes it. It banks the cargo's points in QualityData under the planet and coater
 * entity, then moves whole sprays from that account into incCount as far as the coater's free room
 * allows. Disable records why installation failed, and Describe reports either that reason or the
 * running totals.
 */
using System;
using System.Reflection;
using HarmonyLib;

namespace DSPQualitySystem.Patches
{
    // ------------------------------------------------------------------
    // Quality recycler: a prefix on SpraycoaterComponent.InternalUpdate
    // takes a non-proliferator pack with quality points off the end of the
    // coater's supply belt, banks its points in the coater's account
    // (QualityData recycler store) and funds sprays from it, 4 points each.
    // Points that fund no spray stay in the account (the save keeps them).
    // ------------------------------------------------------------------
    internal static class Recycler
    {
        /// <summary>
        /// Set only after the Harmony patch succeeds. Prefix checks it on every call, so a failed
        /// install leaves coater updates untouched.
        /// </summary>
        private static bool _armed;
        /// <summary>
        /// Last failure text from Disable, shown by Describe. It stays null until a failure occurs.
        /// </summary>
        private static string _reason;

        // Packs taken off supply belts, their points, and sprays funded.
        private static long _packs;
        private static long _points;
        private static long _sprays;

        // Debug lines emitted so far (bounded).
        private static int _logged;

        /// <summary>
        /// Read-only view of _armed for callers outside this class.
        /// </summary>
        internal static bool Armed { get { return _armed; } }

        /// <summary>
        /// Every failure ends in Disable rather than a throw: config off, missing Harmony, a
        /// reflection miss or an exception. Startup then continues without the recycler.
        /// </summary>
        internal static void Apply(Harmony harmony)
        {
            try
            {
                if (!PatchCommon.Enabled)
                {
                    Disable("quality system disabled by config");
                    return;
                }
                if (harmony == null)
                {
                    Disable("harmony instance missing");
                    return;
                }
                // The exact parameter list selects one InternalUpdate overload. If that signature
                // is absent, target is null and installation is abandoned.
                MethodInfo target = typeof(SpraycoaterComponent).GetMethod(
                    "InternalUpdate",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                    null,
                    new Type[] { typeof(CargoTraffic), typeof(AnimData[]), typeof(int[]) },
                    null);
                MethodInfo prefix = typeof(Recycler).GetMethod(
                    "Prefix",
                    BindingFlags.NonPublic | BindingFlags.Static);
                if (target == null || prefix == null)
                {
                    Disable("reflection miss (target=" + (target != null)
                        + ", prefix=" + (prefix != null) + ")");
                    return;
                }
                // The prefix runs before every InternalUpdate from now on. _armed is set only
                // after Patch returns.
                harmony.Patch(target, new HarmonyMethod(prefix));
                _armed = true;
                PatchCommon.Info("[QSystem][recycler] armed: SpraycoaterComponent.InternalUpdate prefix=Prefix"
                    + " (supply-belt pack points -> coater account, "
                    + QualityRecyclerMath.PointsPerSpray + " points = 1 spray)");
            }
            catch (Exception e)
            {
                Disable(e.ToString());
            }
        }

        /// <summary>
        /// Leaves the coater on its normal supply path and logs the reason; the warning goes out
        /// once per key.
        /// </summary>
        private static void Disable(string reason)
        {
            _reason = reason;
            _armed = false;
            PatchCommon.WarnOnce("recycler.install", reason);
            PatchCommon.Info("[QSystem][recycler] NOT ARMED (vanilla coater supply): " + reason);
        }

        private static void Prefix(ref SpraycoaterComponent __instance, CargoTraffic cargoTraffic)
        {
            try
            {
                // Calls before arming are ignored, and so are coaters with no entity or no
                // incoming belt.
                if (!_armed || cargoTraffic == null || cargoTraffic.planet == null
                    || __instance.entityId <= 0 || __instance.incommingBeltId <= 0)
                {
                    return;
                }
                // Only the cargo at the rear of the incoming belt's path is considered, so at most
                // one pack is taken per coater update.
                CargoPath path = cargoTraffic.GetCargoPath(
                    cargoTraffic.beltPool[__instance.incommingBeltId].segPathId);
                int cargoId = path == null ? -1 : path.GetCargoIdAtRear();
                if (cargoId < 0)
                {
                    return;
                }
                Cargo cargo = cargoTraffic.container.cargoPool[cargoId];
                // Checks are ordered so the belt pick runs last. A proliferator, an unknown item
                // or a low-point pack is therefore never taken off the belt.
                if (IsProliferator(cargo.item)
                    || !QualityRecyclerMath.ShouldHarvest(cargo.inc, cargo.stack, QualityRecyclerMath.DefaultMinPerItem)
                    || path.TryPickCargoAtEnd() != cargoId)
                {
                    return;
                }
                // The path pick frees the belt slot; the cargo is then released from the container
                // pool.
                cargoTraffic.container.RemoveCargo(cargoId);

                int planetId = cargoTraffic.planet.id;
                int points = QualityRecyclerMath.PointsFromCargoInc(cargo.inc);
                // AddRecyclerPoints returns the account balance after adding, and that balance
                // includes points left over from earlier packs.
                int total = QualityData.AddRecyclerPoints(planetId, __instance.entityId, points);
                // The number of sprays is bounded by both the account balance and the coater's
                // free room.
                int sprays = QualityRecyclerMath.SpraysThatFit(total, QualityRecyclerMath.FreeRoom(
                    __instance.incCapacity, __instance.incCount, __instance.extraIncCount));
                if (sprays > 0)
                {
                    // The spray count is recomputed from the points the account actually released,
                    // so incCount grows only by what was deducted. Integer division drops any part
                    // of a spray.
                    sprays = QualityData.TakeRecyclerPoints(planetId, __instance.entityId,
                        sprays * QualityRecyclerMath.PointsPerSpray) / QualityRecyclerMath.PointsPerSpray;
                    __instance.incCount += sprays;
                    // Recycled sprays carry 1 point when no proliferator has set a level yet.
                    if (__instance.incAbility <= 0) __instance.incAbility = 1;
                }
                // These totals feed Describe only.
                _packs++;
                _points += points;
                _sprays += sprays;
                PatchCommon.Debug(ref _logged, "[QSystem][recycler] harvested item=" + cargo.item
                    + " stack=" + cargo.stack + " inc=" + cargo.inc + " -> account=" + total
                    + " sprays=" + sprays + " (e=" + __instance.entityId + ")");
            }
            catch (Exception e)
            {
                // Never break the native coater update.
                PatchCommon.WarnOnce("recycler.prefix", e.ToString());
            }
        }

        /// <summary>
        /// An item id with no prototype counts as a proliferator too, so unknown items stay on the
        /// belt.
        /// </summary>
        private static bool IsProliferator(int itemId)
        {
            ItemProto proto = LDB.items.Select(itemId);
            return proto == null || proto.Ability > 0;
        }

        /// <summary>
        /// Never throws. Any failure while gathering stats collapses into a fixed string.
        /// </summary>
        internal static string Describe()
        {
            try
            {
                if (!PatchCommon.Enabled)
                {
                    return "quality recycler NOT ARMED (vanilla coater supply"
                        + ", reason: quality system disabled)";
                }
                if (!_armed)
                {
                    return "quality recycler NOT ARMED (vanilla coater supply"
                        + ", reason: " + (_reason ?? "not applied yet") + ")";
                }
                int planets, entries, stored;
                // The per-planet count is fetched but not part of the returned text.
                QualityData.RecyclerStats(out planets, out entries, out stored);
                return "quality recycler armed (packs harvested=" + _packs + ", points=" + _points
                    + ", sprays funded=" + _sprays + ", stored points=" + stored
                    + " in " + entries + " coaters)";
            }
            catch (Exception)
            {
                return "quality recycler state unavailable";
            }
        }
    }
}

/*
 * Carries the quality points of materials paid into a pre-build over to that pre-build once it is
 * fully paid. While ConstructionModuleComponent.PlaceItems runs, each stack taken by
 * StorageComponent.TakeTailItems is kept as a receipt. A PlanetFactory.NotifyPrebuildChange with
 * change code 3 during that span sums the receipts into running totals for that pre-build. Once
 * the pre-build has no items left to pay, the totals become a per-item value stored through
 * QualityData.SetPrebuildInc. Totals can build up over several PlaceItems calls and are dropped
 * when the pre-build is removed; until Apply arms the patches, every hook returns at once.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using DSPQualitySystem.Diag;
using HarmonyLib;

namespace DSPQualitySystem.Patches
{
    internal static class DeferredPay
    {
        /// <summary>
        /// One stack taken from storage during PlaceItems: its item id, the count actually taken
        /// and the points (inc) that came with it.
        /// </summary>
        private sealed class Receipt
        {
            public int ItemId;
            public int Count;
            public int Inc;
        }

        /// <summary>
        /// Receipts of the current PlaceItems call not yet given to a pre-build; cleared on entry
        /// to and exit from PlaceItems and each time a notification consumes them.
        /// </summary>
        private static readonly List<Receipt> Pending = new List<Receipt>();
        /// <summary>
        /// Running totals keyed by pre-build id: points paid so far and, in Items, the number of
        /// items paid; both entries are removed together when the pre-build is bound or removed.
        /// </summary>
        private static readonly Dictionary<int, int> Points = new Dictionary<int, int>();
        private static readonly Dictionary<int, int> Items = new Dictionary<int, int>();

        /// <summary>
        /// Set only by a successful Apply and cleared by Disable; every hook checks it first.
        /// </summary>
        private static bool _armed;
        private static string _reason;
        /// <summary>
        /// Marks the span between the PlaceItems prefix and postfix; payments and notifications
        /// outside it are ignored.
        /// </summary>
        private static bool _inPlaceItems;
        private static long _bound;
        private static long _payments;
        private static int _logged;

        /// <summary>
        /// True only while armed and inside a PlaceItems call.
        /// </summary>
        internal static bool PayWindowActive
        {
            get { return _armed && _inPlaceItems; }
        }

        internal static bool Armed
        {
            get { return _armed; }
        }

        internal static void Apply(Harmony harmony)
        {
            try
            {
                // A missing or false Enabled setting leaves every hook unarmed.
                if (QualityConfig.Enabled == null || !QualityConfig.Enabled.Value)
                {
                    Disable("quality system disabled");
                    return;
                }
                // Each target is looked up by its exact parameter list; TakeTailItems must have
                // its three ref ints so the postfix can read the amounts actually taken.
                MethodInfo place = typeof(ConstructionModuleComponent).GetMethod("PlaceItems",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                    null, new Type[] { typeof(PlanetFactory), typeof(Player) }, null);
                MethodInfo take = typeof(StorageComponent).GetMethod("TakeTailItems",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                    null, new Type[] { typeof(int).MakeByRefType(), typeof(int).MakeByRefType(),
                        typeof(int).MakeByRefType(), typeof(bool) }, null);
                MethodInfo notify = typeof(PlanetFactory).GetMethod("NotifyPrebuildChange",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                    null, new Type[] { typeof(int), typeof(int) }, null);
                MethodInfo remove = typeof(PlanetFactory).GetMethod("RemovePrebuildWithComponents",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                    null, new Type[] { typeof(int) }, null);

                // Names the first target not found, checked in patch order; null means all four
                // were found and patching may go ahead.
                string missing = place == null ? "ConstructionModuleComponent.PlaceItems"
                    : (take == null ? "StorageComponent.TakeTailItems(ref,ref,ref,bool)"
                    : (notify == null ? "PlanetFactory.NotifyPrebuildChange(int,int)"
                    : (remove == null ? "PlanetFactory.RemovePrebuildWithComponents(int)" : null)));
                if (missing != null)
                {
                    Disable(missing + " not found");
                    return;
                }

                harmony.Patch(place,
                    prefix: new HarmonyMethod(typeof(DeferredPay).GetMethod("PlaceItems_Prefix", BindingFlags.Static | BindingFlags.NonPublic)),
                    postfix: new HarmonyMethod(typeof(DeferredPay).GetMethod("PlaceItems_Postfix", BindingFlags.Static | BindingFlags.NonPublic)));
                harmony.Patch(take,
                    postfix: new HarmonyMethod(typeof(DeferredPay).GetMethod("TakeTailItems_Postfix", BindingFlags.Static | BindingFlags.NonPublic)));
                harmony.Patch(notify,
                    prefix: new HarmonyMethod(typeof(DeferredPay).GetMethod("NotifyPrebuildChange_Prefix", BindingFlags.Static | BindingFlags.NonPublic)));
                harmony.Patch(remove,
                    postfix: new HarmonyMethod(typeof(DeferredPay).GetMethod("RemovePrebuild_Postfix", BindingFlags.Static | BindingFlags.NonPublic)));

                // Armed only after all four patches are in place; an exception from any Patch call
                // goes to the catch and disables instead.
                _armed = true;
                PatchCommon.Info("[QSystem][deferred] armed: white ghost pre-builds inherit the " +
                              "points of the materials paid by ConstructionModuleComponent.PlaceItems");
            }
            catch (Exception ex)
            {
                Disable("install failed: " + ex.Message);
                PatchCommon.WarnOnce("deferred.install", ex.ToString());
            }
        }

        private static void PlaceItems_Prefix()
        {
            if (!_armed)
            {
                return;
            }
            // Opening the window and dropping leftover receipts together means only stacks taken
            // during this call can be credited.
            _inPlaceItems = true;
            Pending.Clear();
        }

        private static void PlaceItems_Postfix()
        {
            if (!_armed)
            {
                return;
            }
            // Receipts still pending here were never consumed by a change-3 notification and are
            // discarded rather than carried into the next call.
            _inPlaceItems = false;
            Pending.Clear();
        }

        private static void TakeTailItems_Postfix(int itemId, ref int count, ref int inc)
        {
            if (!_armed || !_inPlaceItems)
            {
                return;
            }
            try
            {
                // After the original runs, count and inc hold what was actually taken; an empty
                // take leaves no receipt.
                if (count <= 0)
                {
                    return;
                }
                Pending.Add(new Receipt { ItemId = itemId, Count = count, Inc = inc });
                _payments++;
            }
            catch (Exception ex)
            {
                PatchCommon.WarnOnce("deferred.payment", ex.ToString());
            }
        }

        private static void NotifyPrebuildChange_Prefix(PlanetFactory __instance, int prebuildId, int change)
        {
            // Only change code 3 for a positive pre-build id inside PlaceItems consumes receipts.
            if (!_armed || !_inPlaceItems || change != 3 || prebuildId <= 0)
            {
                return;
            }
            try
            {
                // Sums every pending receipt whatever its item id; receipts of 3 items with 6
                // points and 2 items with 0 points give points 6 and count 5. Receipts are cleared
                // before the count check so none is credited twice.
                int points = 0;
                int count = 0;
                for (int i = 0; i < Pending.Count; i++)
                {
                    points += Pending[i].Inc;
                    count += Pending[i].Count;
                }
                Pending.Clear();
                if (count <= 0)
                {
                    return;
                }
                // Totals are kept even when the pre-build is not yet fully paid, so later payments
                // add to them until itemRequired reaches 0.
                Accumulate(prebuildId, points, count);
                if (!IsFullyPaid(__instance, prebuildId))
                {
                    return;
                }
                Bind(__instance, prebuildId);
            }
            catch (Exception ex)
            {
                PatchCommon.WarnOnce("deferred.notify", ex.ToString());
            }
        }

        private static void Accumulate(int prebuildId, int points, int items)
        {
            int p;
            Points.TryGetValue(prebuildId, out p);
            Points[prebuildId] = p + points;
            int n;
            Items.TryGetValue(prebuildId, out n);
            Items[prebuildId] = n + items;
        }

        /// <summary>
        /// Fully paid only when the id is inside the pool, the slot still holds that same id and
        /// itemRequired is 0.
        /// </summary>
        private static bool IsFullyPaid(PlanetFactory factory, int prebuildId)
        {
            PrebuildData[] pool = factory.prebuildPool;
            if (pool == null || prebuildId <= 0 || prebuildId >= pool.Length)
            {
                return false;
            }
            PrebuildData pb = pool[prebuildId];
            return pb.id == prebuildId && pb.itemRequired == 0;
        }

        private static void Bind(PlanetFactory factory, int prebuildId)
        {
            int points;
            Points.TryGetValue(prebuildId, out points);
            int count;
            Items.TryGetValue(prebuildId, out count);
            // Totals are removed before the result is checked, so a pre-build whose per-item value
            // comes out 0 or less is cleared without storing anything.
            Points.Remove(prebuildId);
            Items.Remove(prebuildId);
            int inc = QualityMath.DeferredPayPerItem(points, count);
            if (inc <= 0)
            {
                return;
            }
            QualityData.SetPrebuildInc(prebuildId, inc);
            PatchCommon.Debug(ref _logged, "[QSystem][deferred] prebuild=" + prebuildId +
                          " paid points=" + points + " items=" + count + " perItem=" + inc);
            PatchCommon.Effective(ref _bound, "deferred", " (payments=" + _payments +
                               " bound=" + _bound + ")");
        }

        /// <summary>
        /// __0 is the removed pre-build id, taken from the first argument by Harmony's positional
        /// naming; dropping its totals keeps a later pre-build with the same id from starting with
        /// these points.
        /// </summary>
        private static void RemovePrebuild_Postfix(int __0)
        {
            if (!_armed || __0 <= 0)
            {
                return;
            }
            try
            {
                Points.Remove(__0);
                Items.Remove(__0);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Clears receipts, totals and counters but leaves _armed and the installed patches as they
        /// are.
        /// </summary>
        internal static void ResetState()
        {
            try
            {
                _inPlaceItems = false;
                Pending.Clear();
                Points.Clear();
                Items.Clear();
                _bound = 0;
                _payments = 0;
                _logged = 0;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Only clears the flag; any patches already installed stay but return early because each
        /// checks _armed.
        /// </summary>
        private static void Disable(string reason)
        {
            _armed = false;
            _reason = reason;
            PatchCommon.Info("[QSystem][deferred] NOT ARMED (ghost pre-builds stay at 0 points): " + reason);
        }

        internal static string Describe()
        {
            return "deferredPay armed=" + _armed + " reason=" + (_reason ?? "-") +
                   " payments=" + _payments + " bound=" + _bound;
        }
    }
}

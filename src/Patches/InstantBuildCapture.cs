/*
 * Attaches a quality value to buildings placed with instant construction by linking three game
 * calls that happen in one frame. A prefix on the inspect action's GameTick opens a window,
 * stamped with the current frame number, when instant construct is on and the hovered prebuild can
 * be built. A postfix on TakeTailItems then records the item id, count and inc taken in that
 * frame. A prefix on BuildFinally closes the window, weighs that record against any receipt
 * ConsumePriority returns for the prebuild's proto, and stores the chosen inc on the prebuild. All
 * state is static, so only one window and one record exist at a time.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace DSPQualitySystem.Patches
{
    internal static class InstantBuildCapture
    {
        private const string Tag = "[QSystem][build] ";
        private const int DebugLogLimit = 20;

        /// <summary>
        /// Last TakeTailItems capture. It is only valid while _recordFrame equals the current
        /// frame, and ResetRecord sets it back to zeros.
        /// </summary>
        private static int _itemId;
        private static int _count;
        private static int _inc;
        /// <summary>
        /// Frame in which the current window was opened, or -1 when closed. Because it is compared
        /// with Time.frameCount, a window expires by itself once its frame ends.
        /// </summary>
        private static int _windowFrame = -1;
        private static int _recordFrame = -1;

        /// <summary>
        /// Running counters used by Describe and by log throttling. Only ResetState zeroes them.
        /// </summary>
        private static long _windows;
        private static long _captures;
        private static long _bound;
        private static long _boundReceipt;
        private static long _boundRecord;
        private static long _skipped;
        private static int _debugLogs;

        private const int EffectiveLogEvery = 200;

        /// <summary>
        /// Each early return leaves this frame without a window, because any older stamp no longer
        /// equals Time.frameCount.
        /// </summary>
        internal static void OnInspectGameTick(PlayerAction_Inspect instance)
        {
            try
            {
                if (instance == null)
                {
                    return;
                }
                if (!VFInput.instantConstruct)
                {
                    return;
                }
                if (instance.hoveringPrebuildId <= 0)
                {
                    return;
                }
                if (instance.hoveringPrebuildTooFar || !instance.hasSupport || !instance.hasEnoughItem)
                {
                    return;
                }
                // Opening the window also discards any earlier record, so a take only counts if it
                // happens after this tick in the same frame.
                _windowFrame = Time.frameCount;
                _windows++;
                ResetRecord();
                ConsumePriority.OpenInstantWindow();
            }
            catch (Exception ex)
            {
                QualityEnv.WarnOnce("instant.window", ex);
            }
        }

        internal static void OnTakeTailItems(int itemId, int count, int inc)
        {
            try
            {
                // Takes outside the window frame are ignored, so ordinary inventory takes are
                // never recorded.
                if (_windowFrame != Time.frameCount)
                {
                    return;
                }
                // A take with nothing taken or zero inc clears the record rather than keeping an
                // earlier one. A later qualifying take in the same frame overwrites it, so only
                // the last one is kept.
                if (itemId > 0 && count > 0 && inc > 0)
                {
                    _itemId = itemId;
                    _count = count;
                    _inc = inc;
                    _recordFrame = Time.frameCount;
                    _captures++;
                }
                else
                {
                    ResetRecord();
                }
            }
            catch (Exception ex)
            {
                QualityEnv.WarnOnce("instant.capture", ex);
            }
        }

        internal static void TryBind(PlanetFactory factory, int prebuildId)
        {
            try
            {
                if (_windowFrame != Time.frameCount)
                {
                    return;
                }
                // Closing the window first makes a second BuildFinally in the same frame return at
                // the frame check, so at most one bind happens per window. Every path below also
                // clears the record.
                _windowFrame = -1;
                if (factory == null || prebuildId <= 0)
                {
                    ResetRecord();
                    _skipped++;
                    return;
                }
                PrebuildData prebuildData = factory.prebuildPool[prebuildId];
                // A pool slot whose id differs from prebuildId, or which has no proto, is treated
                // as unusable and counted as skipped.
                if (prebuildData.id != prebuildId || prebuildData.protoId <= 0)
                {
                    ResetRecord();
                    _skipped++;
                    return;
                }
                int receiptInc = 0;
                ConsumePriority.TryTakeReceipt(prebuildData.protoId, out receiptInc);
                int perItem = 0;
                // The record counts only if it was taken this frame, for the prebuild's own item,
                // in exactly the required quantity. For example, taking 3 items when 3 are
                // required passes, but taking 2 of 3 leaves perItem at 0.
                if (_recordFrame == Time.frameCount && _itemId > 0 && _count > 0 &&
                    _itemId == prebuildData.protoId && _count == prebuildData.itemRequired)
                {
                    perItem = QualityMath.InstantBuildPerItem(_inc, _count);
                }
                int chosen = QualityMath.PreferBindingValue(receiptInc, perItem);
                ResetRecord();
                // A non-positive result means neither source gave a usable value, so the prebuild
                // gets no inc.
                if (chosen <= 0)
                {
                    _skipped++;
                    return;
                }
                QualityData.SetPrebuildInc(prebuildId, chosen);
                _bound++;
                // The source is labelled receipt whenever a positive receipt existed, whichever
                // value PreferBindingValue returned.
                if (receiptInc > 0)
                {
                    _boundReceipt++;
                }
                else
                {
                    _boundRecord++;
                }
                LogBind(prebuildId, prebuildData.protoId, prebuildData.itemRequired, chosen,
                        receiptInc > 0 ? "receipt" : "record");
            }
            catch (Exception ex)
            {
                QualityEnv.WarnOnce("instant.bind", ex);
            }
        }

        internal static string Describe()
        {
            return "instant-build quality capture (Inspect.GameTick window -> highest quality grid / " +
                   "BuildFinally receipt; windows=" + _windows + " captures=" + _captures +
                   " bound=" + _bound + " (receipt=" + _boundReceipt + " record=" + _boundRecord +
                   ") skipped=" + _skipped + ")";
        }

        internal static void ResetState()
        {
            ResetRecord();
            _windowFrame = -1;
            _windows = 0;
            _captures = 0;
            _bound = 0;
            _boundReceipt = 0;
            _boundRecord = 0;
            _skipped = 0;
            _debugLogs = 0;
        }

        /// <summary>
        /// Logs the first three binds and every 200th bind unconditionally. In dev mode up to 20
        /// further binds are logged, and only those extra lines use up _debugLogs. For example,
        /// bound=150 with dev on and _debugLogs=19 is logged and raises the count to 20; after that
        /// only every 200th bind appears. Logging errors are swallowed.
        /// </summary>
        private static void LogBind(int prebuildId, int itemId, int required, int perItem, string source)
        {
            try
            {
                bool dev = QualityConfig.DevMode;
                if (_bound <= 3 || (_bound % EffectiveLogEvery) == 0 ||
                    (dev && _debugLogs < DebugLogLimit))
                {
                    if (_bound > 3 && (_bound % EffectiveLogEvery) != 0)
                    {
                        _debugLogs++;
                    }
                    Plugin.Log.LogInfo(Tag + "instant-build quality bound: prebuild=" + prebuildId +
                                       " item=" + itemId + " required=" + required + " perItem=" + perItem +
                                       " source=" + source + " bound=" + _bound);
                }
            }
            catch (Exception)
            {
            }
        }

        private static void ResetRecord()
        {
            _itemId = 0;
            _count = 0;
            _inc = 0;
            _recordFrame = -1;
        }

        /// <summary>
        /// Patches each of the three targets separately by exact signature. A missing target is
        /// warned about and skipped while the others are still patched. The registration message is
        /// logged only when all three were found.
        /// </summary>
        internal static void Apply(Harmony harmony)
        {
            try
            {
                if (harmony == null)
                {
                    return;
                }
                bool ok = true;
                MethodInfo gameTick = typeof(PlayerAction_Inspect).GetMethod("GameTick",
                    BindingFlags.Public | BindingFlags.Instance, null,
                    new Type[] { typeof(long) }, null);
                if (gameTick == null)
                {
                    ok = false;
                    QualityEnv.WarnOnce("instant.apply.inspect", "PlayerAction_Inspect.GameTick(long) not found");
                }
                else
                {
                    // The patch methods are looked up by name string, so renaming the private
                    // methods below breaks the lookup.
                    harmony.Patch(gameTick,
                        prefix: new HarmonyMethod(typeof(InstantBuildCapture).GetMethod("InspectGameTickPrefix",
                            BindingFlags.Static | BindingFlags.NonPublic)));
                }

                MethodInfo take = typeof(StorageComponent).GetMethod("TakeTailItems",
                    BindingFlags.Public | BindingFlags.Instance, null,
                    new Type[] { typeof(int).MakeByRefType(), typeof(int).MakeByRefType(),
                        typeof(int).MakeByRefType(), typeof(bool) }, null);
                if (take == null)
                {
                    ok = false;
                    QualityEnv.WarnOnce("instant.apply.take",
                                    "StorageComponent.TakeTailItems(ref int,ref int,ref int,bool) not found");
                }
                else
                {
                    harmony.Patch(take,
                        postfix: new HarmonyMethod(typeof(InstantBuildCapture).GetMethod("TakeTailItemsPostfix",
                            BindingFlags.Static | BindingFlags.NonPublic)));
                }

                MethodInfo buildFinally = typeof(PlanetFactory).GetMethod("BuildFinally",
                    BindingFlags.Public | BindingFlags.Instance, null,
                    new Type[] { typeof(Player), typeof(int), typeof(bool), typeof(bool) }, null);
                if (buildFinally == null)
                {
                    ok = false;
                    QualityEnv.WarnOnce("instant.apply.build",
                                    "PlanetFactory.BuildFinally(Player,int,bool,bool) not found");
                }
                else
                {
                    harmony.Patch(buildFinally,
                        prefix: new HarmonyMethod(typeof(InstantBuildCapture).GetMethod("BuildFinallyPrefix",
                            BindingFlags.Static | BindingFlags.NonPublic)));
                }

                if (ok)
                {
                    Plugin.Log.LogInfo("[QSystem][build] patch registered: instant-build consume window " +
                                       "(GameTick) + BuildFinally binding (vanilla fallback on any failure)");
                }
            }
            catch (Exception ex)
            {
                QualityEnv.WarnOnce("instant.apply", ex);
            }
        }

        /// <summary>
        /// Harmony fills __instance and the other arguments by matching parameter names, so these
        /// names must stay identical to the patched methods' own.
        /// </summary>
        private static void InspectGameTickPrefix(PlayerAction_Inspect __instance)
        {
            OnInspectGameTick(__instance);
        }

        private static void TakeTailItemsPostfix(int itemId, int count, int inc)
        {
            OnTakeTailItems(itemId, count, inc);
        }

        private static void BuildFinallyPrefix(PlanetFactory __instance, int prebuildId)
        {
            TryBind(__instance, prebuildId);
        }
    }
}

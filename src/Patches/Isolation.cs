/*
 * Keeps building items apart by quality when they are added to storage, by taking over
 * StorageComponent.AddItemStacked for eligible calls. Apply reads the isolateBuildingStacks
 * setting and checks the target's exact signature and parameter names. It then installs a prefix
 * and, on success, sets the armed flag and applies the companion sort patch. Each later add passes
 * through the prefix, which hands building items in eligible storages to
 * QualityData.AddIsolatedStacked and lets the original method run in every other case. Static
 * fields record the armed flag, a reason for not arming, the count of redirected adds and the
 * building item count, and Describe reports them.
 */
using HarmonyLib;
using System;
using System.Reflection;
using System.Text;

namespace DSPQualitySystem.Patches
{
    internal static class Isolation
    {
        /// <summary>
        /// Set only after the prefix is installed, and never cleared again in this class.
        /// </summary>
        private static bool _armed;

        /// <summary>
        /// Shared by every key, so only the first warning from this class's WarnOnce is ever
        /// logged.
        /// </summary>
        private static bool _warned;

        /// <summary>
        /// Explains why isolation is not armed. It is set to null once armed, and Describe
        /// substitutes a default text for null.
        /// </summary>
        private static string _reason = "not applied yet";

        /// <summary>
        /// Counts adds redirected to the isolated merge; Describe reports it as opens.
        /// </summary>
        private static long _splits;

        /// <summary>
        /// Snapshot taken during Apply, used only in log and Describe text.
        /// </summary>
        private static int _buildingItems;

        public static bool Armed
        {
            get { return _armed; }
        }

        public static void Apply(Harmony harmony)
        {
            try
            {
                if (harmony == null)
                {
                    _reason = "harmony instance is null";
                    WarnOnce("isolation.apply", _reason);
                    return;
                }

                // A missing setting is treated like a disabled one, so isolation arms only when
                // the setting exists and is true.
                if (QualityConfig.IsolateBuildingStacks == null || !QualityConfig.IsolateBuildingStacks.Value)
                {
                    _reason = "isolateBuildingStacks disabled by config";
                    if (Plugin.Log != null)
                    {
                        Plugin.Log.LogInfo("[QSystem][isolation] NOT ARMED (vanilla merge): " + _reason);
                    }
                    return;
                }

                _buildingItems = QualityData.CountBuildingItems();

                if (TryInstall(harmony))
                {
                    _armed = true;
                    _reason = null;
                    IsolationSort.Apply(harmony);
                    if (Plugin.Log != null)
                    {
                        // Patch points reads 2 when the sort patch armed as well, otherwise 1.
                        Plugin.Log.LogInfo(
                            "[QSystem][isolation] armed (building items=" + _buildingItems + ", patch points=" + (IsolationSort.Armed ? 2 : 1)
                            + ", storage containers=" + StorageContainersState() + " [AddItemStacked: " + IsolateScopeLabel() + ";"
                            + " sort " + (IsolationSort.Armed ? IsolateScopeLabel() : "off") + "])");
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception leaves _armed false, so the original merge stays in effect.
                _reason = "Apply failed: " + ex.GetType().Name;
                WarnOnce("isolation.apply", ex);
            }
        }

        private static bool TryInstall(Harmony harmony)
        {
            MethodInfo original = typeof(StorageComponent).GetMethod(
                "AddItemStacked",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null,
                new Type[] { typeof(int), typeof(int), typeof(int), typeof(int).MakeByRefType() },
                null);

            if (original == null)
            {
                _reason = "StorageComponent.AddItemStacked(int,int,int,out int) not found";
                WarnOnce("isolation.install", _reason);
                return false;
            }

            // The prefix receives itemId, count, inc and remainInc by matching parameter names. If
            // the names or order differ, it refuses to patch and stores the actual parameter list
            // in _reason.
            ParameterInfo[] parameters = original.GetParameters();
            if (parameters.Length != 4
                || parameters[0].Name != "itemId"
                || parameters[1].Name != "count"
                || parameters[2].Name != "inc"
                || !parameters[3].IsOut || parameters[3].Name != "remainInc")
            {
                _reason = "AddItemStacked signature/parameter names changed: " + DescribeParameters(parameters);
                WarnOnce("isolation.install", _reason);
                return false;
            }

            MethodInfo prefix = typeof(Isolation).GetMethod(
                "AddItemStackedPrefix",
                BindingFlags.NonPublic | BindingFlags.Static);

            if (prefix == null)
            {
                _reason = "AddItemStackedPrefix missing";
                WarnOnce("isolation.install", _reason);
                return false;
            }

            harmony.Patch(
                original,
                prefix: new HarmonyMethod(prefix),
                postfix: null,
                transpiler: null,
                finalizer: null);

            if (Plugin.Log != null)
            {
                Plugin.Log.LogInfo(
                    "[QSystem][isolation] patch registered: StorageComponent.AddItemStacked prefix=AddItemStackedPrefix (inc-aware merge for building items: player inventory + Default storage containers)");
            }

            return true;
        }

        /// <summary>
        /// Returning true lets the original AddItemStacked run. Returning false skips it, and the
        /// caller gets __result and remainInc from the isolated merge instead.
        /// </summary>
        private static bool AddItemStackedPrefix(
            StorageComponent __instance,
            int itemId,
            int count,
            int inc,
            out int remainInc,
            ref int __result)
        {
            // An out parameter must be assigned on every path, so remainInc starts as the incoming
            // inc.
            remainInc = inc;
            try
            {
                if (!_armed)
                {
                    return true;
                }

                if (!QualityRules.ShouldIsolateStorage(__instance))
                {
                    return true;
                }

                // Both settings are read again on every call, so switching either off at runtime
                // sends later adds back to the original method even while armed.
                if (QualityConfig.Enabled == null || !QualityConfig.Enabled.Value)
                {
                    return true;
                }

                if (QualityConfig.IsolateBuildingStacks == null || !QualityConfig.IsolateBuildingStacks.Value)
                {
                    return true;
                }

                if (itemId <= 0 || count <= 0)
                {
                    return true;
                }

                StorageComponent.GRID[] grids = __instance.grids;
                if (grids == null || grids.Length == 0 || __instance.size <= 0)
                {
                    return true; // vanilla handles the empty case
                }

                if (!QualityData.IsBuildingItem(itemId))
                {
                    return true; // not eligible: vanilla merge unchanged
                }

                // The isolated merge supplies both the return value and the leftover inc. _splits
                // grows by one per redirected call, whatever amount was actually stored.
                __result = QualityData.AddIsolatedStacked(__instance, itemId, count, inc, out remainInc);
                _splits++;

                return false;
            }
            catch (Exception ex)
            {
                // On an exception the prefix resets remainInc and lets the original run. It warns
                // through QualityEnv rather than this class's one-shot WarnOnce.
                QualityEnv.WarnOnce("isolation.add", ex);
                remainInc = inc;
                return true;
            }
        }

        private static string StorageContainersState()
        {
            if (QualityConfig.IsolateStorageContainers == null || !QualityConfig.IsolateStorageContainers.Value)
            {
                return "off";
            }
            return "on";
        }

        /// <summary>
        /// Relies on StorageContainersState returning exactly "on", so these strings must change
        /// together.
        /// </summary>
        private static string IsolateScopeLabel()
        {
            if (StorageContainersState() != "on")
            {
                return "player only";
            }
            return "player + Default containers";
        }

        public static string Describe()
        {
            // Only an explicit false setting reports the config reason. A missing setting falls
            // through to the armed check and the stored reason.
            if (QualityConfig.IsolateBuildingStacks != null && !QualityConfig.IsolateBuildingStacks.Value)
            {
                return "isolation NOT ARMED (vanilla merge: isolateBuildingStacks disabled by config)";
            }
            if (!_armed)
            {
                return "isolation NOT ARMED (vanilla merge, reason: " + (_reason ?? "not applied yet") + ")";
            }
            return "isolation armed (building items=" + _buildingItems + ", patch points=" + (IsolationSort.Armed ? 2 : 1)
                + ", opens=" + _splits + ", storage containers=" + StorageContainersState()
                + " [AddItemStacked: inc-aware merge for building items (" + IsolateScopeLabel() + "); " + IsolationSort.Describe() + "])";
        }

        /// <summary>
        /// Produces text such as Int32 itemId,Int32 count,Int32 inc,Int32&amp; remainInc, since
        /// reflection appends &amp; to by-ref type names.
        /// </summary>
        private static string DescribeParameters(ParameterInfo[] parameters)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < parameters.Length; i++)
            {
                if (sb.Length > 0) { sb.Append(','); }
                sb.Append(parameters[i].ParameterType.Name);
                sb.Append(' ');
                sb.Append(parameters[i].Name);
            }
            return sb.ToString();
        }

        private static void WarnOnce(string key, object detail)
        {
            if (_warned)
            {
                return;
            }
            // The flag is set before logging, so even a failing logger is never called again from
            // here.
            _warned = true;
            try
            {
                if (Plugin.Log != null)
                {
                    Plugin.Log.LogWarning("[QSystem][isolation] NOT ARMED (vanilla merge): "
                        + key + ": " + (detail != null ? detail.ToString() : null));
                }
            }
            catch (Exception) { }
        }
    }
}

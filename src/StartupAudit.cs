using System;
using DSPQualitySystem.Patches;

namespace DSPQualitySystem
{
    /// <summary>
    /// The startup report PollStartup runs once LDB is ready: item tables, the statuses
    /// nothing else logs, and the stored recycler and filter data.
    /// </summary>
    internal static class StartupAudit
    {
        private const string Tag = "[QSystem][audit] ";

        internal static void Run()
        {
            try
            {
                if (Plugin.Log == null) return;
                int planets, entries, points;
                QualityData.RecyclerStats(out planets, out entries, out points);
                Plugin.Log.LogInfo(Tag + "items=" + LDB.items.dataArray.Length +
                                   " buildingItems=" + QualityData.CountBuildingItems());
                Plugin.Log.LogInfo(Tag + "fractionator " + Fractionator_InternalUpdate_ProductInc.Describe());
                Plugin.Log.LogInfo(Tag + StationComponent_UpdateVeinCollection_OutputInc.Describe());
                Plugin.Log.LogInfo(Tag + "recyclers planets=" + planets + " entries=" + entries + " points=" + points +
                                   " | filter rules=" + QualityData.TotalFilterRuleCount);
            }
            catch (Exception e) { QualityEnv.WarnOnce("startup.audit", e); }
        }
    }
}

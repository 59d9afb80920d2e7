using System;
using Newtonsoft.Json.Linq;
using Shared.Stats;
using Welremex;
using Welremex.Collections;

namespace Statistics
{
    /// <summary>
    /// Runs the colonies' statistics: records them every base frame of server time, fills the statistics reply from
    /// them and turns them into the colony save's strings.
    /// </summary>
    [ModLoader.ModManager]
    public static class StatisticsRecorder
    {
        static long nextFrameMS;

        /// <summary>
        /// Every ColonyStatsTracker.MaxTimeResolutionMS each colony records a frame; for each period that closes a
        /// sample in its group's first colony, the group records the game time in minutes to GraphTime and
        /// OnGatherGroupStatisticsData runs.
        /// </summary>
        [ModLoader.ModCallback(ModLoader.EModCallbackType.OnUpdate, "welremex.server.recordstatistics")]
        static void RecordFrame()
        {
            if (ServerManager.ColonyTracker == null || ServerTime.MillisecondsSinceStart < nextFrameMS)
                return;
            nextFrameMS = ServerTime.MillisecondsSinceStart + ColonyStatsTracker.MaxTimeResolutionMS;
            var groups = ServerManager.ColonyTracker.ColonyGroupsByID.GetValueEnumerator();
            while (groups.MoveNext())
            {
                ColonyGroup group = groups.Current;
                if (group.Colonies.Count == 0)
                    continue;
                for (int i = 0; i < group.Colonies.Count; i++)
                    group.Colonies[i].Statistics.Record(group.Colonies[i]);
                for (int p = 0; p < ColonyStatsTracker.PeriodsFrameIntervals.Length; p++)
                {
                    if (group.Colonies[0].Statistics.TimePeriods.GetAt(p).SkippedFrames != 0)
                        continue;
                    ref GraphItem times = ref group.Statistics.statistics.TimePeriods.GetAt(p).GraphTime;
                    times.RecordSample((int)TimeCycle.TotalTime.Value.TotalMinutes, (byte)(times.LastVersion + 1));
                    ModLoader.Callbacks.OnGatherGroupStatisticsData.Invoke(group, p, ColonyStatsTracker.PeriodsFrameIntervals[p] * ColonyStatsTracker.MaxTimeResolutionMS);
                }
            }
        }

        /// <summary>
        /// The requested colony's graphs of the requested period, padded to the sample times: all of them, or those of the
        /// EGraphType the DataKey names.
        /// </summary>
        [ModLoader.ModCallback(ModLoader.EModCallbackType.OnSendingStatisticsData, "welremex.server.sendcolonystatistics")]
        static void FillStatistics(StatisticsManager manager)
        {
            string name = manager.RequestedStatisticType.Name;
            EGraphType? only = null;
            if (!string.IsNullOrEmpty(name))
            {
                if (!Enum.TryParse(name, true, out EGraphType parsed))
                    return;
                only = parsed;
            }
            ref ColonyStatsTracker.TimePeriod period = ref manager.Colony.Statistics.TimePeriods.GetAt(manager.RequestedTimePeriodIndex);
            period.PadToSampleCount(manager.DataPacket.ActiveTimePeriod.Times.SampleCount);
            void Add(EGraphType type, ushort key, GraphItem graph)
            {
                if (only == null || only == type)
                    manager.DataPacket.Graphs.Add((type, key, graph));
            }
            void AddSorted(EGraphType type, SortedList<ushort, GraphItem> graphs)
            {
                for (int i = 0; graphs != null && i < graphs.Count; i++)
                    Add(type, graphs.GetKeyAtIndex(i), graphs.GetValueAtIndex(i));
            }
            AddSorted(EGraphType.NPCIdling, period.NPCIdleMS);
            AddSorted(EGraphType.Produced, period.Produced);
            AddSorted(EGraphType.Consumed, period.Consumed);
            AddSorted(EGraphType.ToolUse, period.ToolUse);
            Add(EGraphType.NPCCount, 0, period.GraphNPCCount);
            Add(EGraphType.BedCount, 0, period.GraphBedCount);
            Add(EGraphType.UnemployedCount, 0, period.GraphUnemployed);
        }

        /// <summary>
        /// A colony's statistics as ColonyStatsTracker.SerializeDisk writes them, in base64.
        /// </summary>
        public static string ToJSON(Colony colony)
        {
            using (ByteBuilder b = ByteBuilder.Get())
            {
                colony.Statistics.SerializeDisk(b);
                return Convert.ToBase64String(b.ToArray());
            }
        }

        public static void LoadJSON(Colony colony, JToken statistics)
        {
            if (statistics == null)
                return;
            byte[] bytes = Convert.FromBase64String(statistics.Value<string>());
            using (ByteReader r = ByteReader.Get(bytes, 0, bytes.Length))
                colony.Statistics.DeserializeDisk(r);
        }

        /// <summary>
        /// A group's sample times, one GraphItem per period, in base64.
        /// </summary>
        public static string ToJSON(ColonyGroup group)
        {
            using (ByteBuilder b = ByteBuilder.Get())
            {
                for (int p = 0; p < group.Statistics.statistics.TimePeriods.Count; p++)
                    group.Statistics.statistics.TimePeriods.GetAt(p).GraphTime.Serialize(b);
                return Convert.ToBase64String(b.ToArray());
            }
        }

        public static void LoadJSON(ColonyGroup group, JToken statistics)
        {
            if (statistics == null)
                return;
            byte[] bytes = Convert.FromBase64String(statistics.Value<string>());
            using (ByteReader r = ByteReader.Get(bytes, 0, bytes.Length))
            {
                for (int p = 0; p < group.Statistics.statistics.TimePeriods.Count && !r.AtEnd; p++)
                    group.Statistics.statistics.TimePeriods.GetAt(p).GraphTime.Deserialize(r);
            }
        }
    }
}

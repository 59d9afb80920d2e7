using System.Collections.Generic;
using Welremex;

namespace Shared.Stats
{
    // The statistics reply to a client: how often to ask again, the sample times of the asked period and the colony's
    // graphs of that period (each with its graph type and key: an item or NPC type, 0 for the count graphs).
    public class SharedStatisticsData
    {
        public struct DataKey
        {
            public string Name;

            public DataKey(string name)
            {
                Name = name;
            }
        }

        public struct TimePeriod
        {
            public GraphItem Times;
        }

        public int RequestUpdateIntervalMS;
        public TimePeriod ActiveTimePeriod;
        public List<(EGraphType type, ushort key, GraphItem graph)> Graphs = new List<(EGraphType, ushort, GraphItem)>();

        public void Clear()
        {
            RequestUpdateIntervalMS = 0;
            ActiveTimePeriod = default;
            Graphs.Clear();
        }

        public void Serialize(ByteBuilder b)
        {
            b.WriteVariable(RequestUpdateIntervalMS);
            ActiveTimePeriod.Times.Serialize(b);
            b.WriteVariable(Graphs.Count);
            foreach (var (type, key, graph) in Graphs)
            {
                b.WriteVariable((int)type);
                b.WriteVariable(key);
                graph.Serialize(b);
            }
        }
    }
}

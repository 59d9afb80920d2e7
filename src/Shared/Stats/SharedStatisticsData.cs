using Welremex;

namespace Shared.Stats
{
    // The statistics reply to a client: how often to ask again and the sample times of the asked period.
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

        public void Clear()
        {
            RequestUpdateIntervalMS = 0;
            ActiveTimePeriod = default;
        }

        public void Serialize(ByteBuilder b)
        {
            b.WriteVariable(RequestUpdateIntervalMS);
            ActiveTimePeriod.Times.Serialize(b);
        }
    }
}

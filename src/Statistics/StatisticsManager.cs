/*
 * Answers a client's request for statistics. ProcessRequest reads the request and takes the colony
 * from a statistics board at the given position, or else the player's active colony.
 * ProcessRequestInstance checks the period index and sends a HandleStatistics message. The payload
 * comes from Gather on one shared instance: it fills the public request fields and DataPacket,
 * lets mods add data through OnSendingStatisticsData, then serializes the packet.
 */
using BlockEntities.Implementations;
using Shared;
using Shared.Networking;
using Shared.Stats;

namespace Statistics
{
    public class StatisticsManager
    {
        public Players.Player Player { get; set; }
        public Colony Colony { get; set; }
        public SharedStatisticsData.DataKey RequestedStatisticType { get; set; }
        public int RequestedTimePeriodIndex { get;set; }

        public SharedStatisticsData DataPacket { get; } = new SharedStatisticsData();

        /// <summary>
        /// One instance is reused for every request. Gather overwrites its fields and clears
        /// DataPacket each time, so after it returns they describe the last request.
        /// </summary>
        public static readonly StatisticsManager CachedClientGatherer = new StatisticsManager();

        public void Gather(Welremex.ByteBuilder b, Players.Player player, Colony colony, SharedStatisticsData.DataKey type, int requestedTimePeriodIndex)
        {
            Player = player;
            Colony = colony;
            RequestedStatisticType = type;
            RequestedTimePeriodIndex = requestedTimePeriodIndex;

            DataPacket.Clear();
            DataPacket.RequestUpdateIntervalMS = ColonyStatsTracker.MaxTimeResolutionMS;
            // The time axis comes from the colony group's statistics for the requested period. The
            // index was range-checked by ProcessRequestInstance.
            DataPacket.ActiveTimePeriod.Times = colony.ColonyGroup.Statistics.statistics.TimePeriods[requestedTimePeriodIndex].GraphTime;

            ModLoader.Callbacks.OnSendingStatisticsData.Invoke(this);

            DataPacket.Serialize(b);
        }

        public static void ProcessRequest(Players.Player player, Welremex.ByteReader data)
        {
            // The first value is read and discarded so that the position can be read next.
            data.ReadVariableInt();
            var requestedPosition = data.ReadVector3Int();
            var configEntityType = data.ReadOptionalString();
            var requestedTimePeriod = data.ReadVariableInt();
            Colony colony;
            if(World.TryGetEntity(requestedPosition, out StatisticsBoardTracker.StatisticsBoard board))
            {
                colony = board.Colony;
            }
            else
            {
                colony = player.ActiveColony;
            }
            if (colony == null) return;
            ProcessRequestInstance(colony, player, configEntityType, requestedTimePeriod);
        }
        public static void ProcessRequestInstance(Colony colony, Players.Player player, string dataConfigType, int requestedTimePeriod)
        {
            // Valid indices are 0 to 2, one for each frame interval. Out-of-range requests get no
            // reply.
            if (requestedTimePeriod < 0 || requestedTimePeriod >= ColonyStatsTracker.PeriodsFrameIntervals.Length) return;
            using (var p = Welremex.ByteBuilder.Get())
            {
                p.Write(ClientMessageType.HandleStatistics);
                p.WriteVariable(0); // packet type

                CachedClientGatherer.Gather(p, player, colony, new SharedStatisticsData.DataKey(dataConfigType), requestedTimePeriod);
                NetworkWrapper.Send(p, player);
            }
        }
    }
}

/*
 * Tracks, for each connected owner of a colony group, the highest summed crossbow bolt production
 * and the highest summed consumption of a few items, read from each colony's first time period.
 * Whenever one of those values rises, it sends the player the whole set. The item lists are filled
 * in AfterItemTypesDefined, and the gathering callback loops over them, so that method has to run
 * first. State is kept per player and dropped on disconnect, so a player who reconnects starts
 * again from zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static Players;
using Shared.Networking;
using Shared.Stats;

namespace Statistics
{
    public class AchievementGathering : ModLoaderInterfaces.IOnGatherGroupStatisticsData, ModLoaderInterfaces.IModCallbackConsumer, ModLoaderInterfaces.IAfterItemTypesDefined, ModLoaderInterfaces.IOnPlayerDisconnected
    {
        /// <summary>
        /// Per player, the largest total seen so far for each tracked item type. An entry is
        /// written only when a total goes above the stored one, so stored values never decrease,
        /// and types whose total has never been above zero are absent. The key is the player alone,
        /// so every colony group a player owns is compared against the same entries.
        /// </summary>
        private Dictionary<Player, Dictionary<ushort, int>> KnownState = new Dictionary<Player, Dictionary<ushort, int>>();
        /// <summary>
        /// Both arrays stay null until AfterItemTypesDefined fills them, and the gathering loops
        /// read their Length.
        /// </summary>
        private ushort[] ProductionTypes;
        private ushort[] ConsumptionTypes;
        public void AfterItemTypesDefined()
        {
            ConsumptionTypes = new[] 
            { 
                BlockTypes.BuiltinBlocks.Indices.candle, 
                BlockTypes.BuiltinBlocks.Indices.copperingot,
                BlockTypes.BuiltinBlocks.Indices.firewood,
                BlockTypes.BuiltinBlocks.Indices.leadingot
            };
            ProductionTypes = new[]
            {
                BlockTypes.BuiltinBlocks.Indices.crossbowbolt
            };
        }
        [ModLoader.ModCallbackAttribute("gather_achievement_data", 1000f)]
        public void OnGatherGroupStatisticsData(ColonyGroup colonyGroup, int timePeriodIndex, int millisecondsPerSample)
        {
            // Only time period index 0 is handled; calls for every other period return here at
            // once.
            if (timePeriodIndex != 0) return;
            var owners = colonyGroup.Owners;
            for (int i = 0; i < owners.Count; i++)
            {
                Player player = owners[i];
                // Players whose connection is not ready are skipped before any state is created
                // for them.
                if(!player.IsConnectionReady) continue;
                if (!KnownState.TryGetValue(player, out var counts))
                {
                    counts = new Dictionary<ushort, int>();
                    KnownState[player] = counts;
                }
                bool notifyClient = false;
                for (int t = 0; t < ProductionTypes.Length; t++)
                {
                    ushort type = ProductionTypes[t];
                    int total = 0;
                    // Sums this type over every colony in the group. A colony with no Produced
                    // list, or with no graph for this type, adds nothing.
                    for (int j = 0; j < colonyGroup.Colonies.Count; j++)
                    {
                        var graphs = colonyGroup.Colonies.GetAt(j).Statistics.TimePeriods.GetAt(0).Produced;
                        if(graphs != null && graphs.TryGetValue(type, out var graph))
                        {
                            total += graph.GetSum();
                        }
                    }
                    if(!counts.TryGetValue(type, out var prevSum))
                    {
                        prevSum = 0;
                    }
                    // Example: the stored value is 40. If the group now sums to 35, nothing
                    // changes. If it sums to 52, then 52 is stored and the player will be
                    // notified.
                    if(total > prevSum)
                    {
                        counts[type] = total;
                        notifyClient = true;
                    }
                }
                // Same pass as above, but over the Consumed graphs. Both passes write into the one
                // counts dictionary keyed by item type.
                for (int t = 0; t < ConsumptionTypes.Length; t++)
                {
                    ushort type = ConsumptionTypes[t];
                    int total = 0;
                    for (int j = 0; j < colonyGroup.Colonies.Count; j++)
                    {
                        var graphs = colonyGroup.Colonies.GetAt(j).Statistics.TimePeriods.GetAt(0).Consumed;
                        if (graphs != null && graphs.TryGetValue(type, out var graph))
                        {
                            total += graph.GetSum();
                        }
                    }
                    if (!counts.TryGetValue(type, out var prevSum))
                    {
                        prevSum = 0;
                    }
                    if (total > prevSum)
                    {
                        counts[type] = total;
                        notifyClient = true;
                    }
                }
                // The packet carries every stored entry, not only the ones that just rose. It
                // holds the message type, the entry count, then each item type followed by its
                // value.
                if(notifyClient)
                {
                    using(var p = Welremex.ByteBuilder.Get())
                    {
                        p.Write(ClientMessageType.ReceiveExtraStats);
                        p.WriteVariable(counts.Count);
                        foreach(var kv in counts)
                        {
                            p.WriteVariable(kv.Key);
                            p.WriteVariable(kv.Value);
                        }
                        NetworkWrapper.Send(p, player);
                    }
                }
            }
        }
        public void OnPlayerDisconnected(Player player)
        {
            // After this the next gather treats every total as new, so a rejoining player receives
            // the current values once any of them is above zero.
            KnownState.Remove(player);
        }
    }
}

/*
 * Keeps rolling graphs of colony statistics at several time resolutions, one TimePeriod for each
 * entry of PeriodsFrameIntervals. Each Record call counts as one frame for every period. When a
 * period's frame count reaches its interval, it opens fresh samples, records NPC, bed and
 * unemployed values, and raises the statistics callback. Between those points, the produced,
 * consumed, tool-use and idle-time records add into the newest sample of every period. So each
 * period sees the same events, summed over its own sample length. The state is written to disk as
 * one tagged block per period and read back in the same order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Statistics
{
    public struct ColonyStatsTracker
    {
        /// <summary>
        /// Milliseconds per frame. A period's sample spans FrameInterval times this, which gives
        /// 10000, 40000 and 240000 ms for the three intervals below.
        /// </summary>
        public static readonly int MaxTimeResolutionMS = 10000;
        /// <summary>
        /// Frames per sample for each period, with index 0 the finest. Its length sets how many
        /// periods New creates and how many blocks DeserializeDisk reads.
        /// </summary>
        public static readonly byte[] PeriodsFrameIntervals = new byte[]
          {
            1,
            4,
            24
          };

        /// <summary>
        /// The items are structs, so the code works on them through the ref that GetAt returns.
        /// Changes to a copied-out TimePeriod would not be stored.
        /// </summary>
        public Welremex.Collections.StructList<TimePeriod> TimePeriods;
        public static ColonyStatsTracker New()
        {
            var res = new ColonyStatsTracker() { TimePeriods = new Welremex.Collections.StructList<TimePeriod>(PeriodsFrameIntervals.Length) };
            for (int i = 0; i < PeriodsFrameIntervals.Length; i++)
            {
                res.TimePeriods.Add(TimePeriod.New(PeriodsFrameIntervals[i]));
            }
            return res;
        }
        /// <summary>
        /// After this the list holds no periods, so every Record method loops zero times.
        /// </summary>
        public void Clear()
        {
            TimePeriods.Clear();
            TimePeriods.SetCapacity(1);
        }
        public void RecordNPCIdleTime(ushort type, int idleMS)
        {
            for (int i = 0; i < TimePeriods.Count; i++)
            {
                ref TimePeriod tp = ref TimePeriods.GetAt(i);
                // Divides by the period's sample length in seconds. For 6000 ms at FrameInterval 4
                // the divisor is 4*10000/1000 = 40, giving 150. Integer division truncates, so at
                // interval 24 the divisor is 240 and 200 ms adds 0.
                tp.RegisterNPCIdleTime(type, idleMS / (tp.FrameInterval*MaxTimeResolutionMS/1000));
            }
        }
        public void RecordNPCIdleTime(NPC.NPCType npcType, float seconds)
        {
            // Converts to milliseconds, dropping any fraction of a millisecond.
            RecordNPCIdleTime(npcType.Type, (int)(seconds * 1000));
        }
        public void RecordProduced(InventoryItem item)
        {
            for (int i = 0; i < TimePeriods.Count; i++)
            {
                TimePeriods.GetAt(i).RecordProduced(item);
            }
        }
        public void RecordProduced(ushort item)
        {
            RecordProduced(new InventoryItem(item, 1));
        }
        public void RecordConsumed(InventoryItem item)
        {
            for (int i = 0; i < TimePeriods.Count; i++)
            {
                TimePeriods.GetAt(i).RecordConsumed(item);
            }
        }

        public void RecordConsumed(InventoryItem[] items)
        {
            for (int i = 0; i < items.Length; i++)
            {
                RecordConsumed(items[i]);
            }
        }
        public void RecordConsumed(ushort item)
        {
            RecordConsumed(new InventoryItem(item, 1));
        }
        public void RecordToolUse(ushort type, int ms)
        {
            for (int i = 0; i < TimePeriods.Count; i++)
            {
                ref TimePeriod tp = ref TimePeriods.GetAt(i);
                // Scaled per period the same way as idle time. For example, 12000 ms adds 1200,
                // 300 and 50 to the three periods.
                tp.RecordToolUse(type, ms / (tp.FrameInterval * MaxTimeResolutionMS / 1000));
            }
        }
        /// <summary>
        /// Periods are written back to back with no count in front. DeserializeDisk tells them
        /// apart only by the Misc tag that ends each block.
        /// </summary>
        public void SerializeDisk(Welremex.ByteBuilder b)
        {
            for (int i = 0; i < TimePeriods.Count; i++)
            {
                TimePeriods.GetAt(i).SerializeDisk(b);
            }
        }
        public void DeserializeDisk(Welremex.ByteReader r)
        {
            // Loops over the interval table, not TimePeriods.Count. It expects TimePeriods to
            // already hold one entry per interval, as New sets up.
            for (int i = 0; i < PeriodsFrameIntervals.Length; i++)
            {
                TimePeriods.GetAt(i).DeserializeDisk(r);
            }
        }
        public void Record(Colony owner)
        {
            for (int i = 0; i < TimePeriods.Count; i++)
            {
                ref TimePeriod period = ref TimePeriods.GetAt(i);
                // Example for FrameInterval 4: calls one to three only raise SkippedFrames, and
                // the fourth resets it and takes a sample. With interval 1, every call samples.
                if (++period.SkippedFrames >= period.FrameInterval)
                {
                    period.SkippedFrames = 0;
                    // This must run before the three gauge records. It increments lastVersion,
                    // which those records then pass on, and it gives the keyed graphs a fresh zero
                    // sample for later amounts.
                    period.InsertAndFlush();
                    period.RecordNPCCount(owner.FollowerCount);
                    // The shortage count is negated before it is recorded.
                    period.RecordUnemployed(-owner.JobFinder.LaborerShortageCount);
                    period.RecordBedCount(owner.GetBedCount());
                    // Handlers get the period index and the sample length in ms, for example 40000
                    // for index 1.
                    ModLoader.Callbacks.OnGatherStatisticsData.Invoke(owner, i, period.FrameInterval * MaxTimeResolutionMS);
                }
            }
        }

        /// <summary>
        /// One time resolution of graphs. The four keyed lists start null and are created when
        /// their first value is recorded. The three gauge graphs exist from New. lastVersion is
        /// passed with every new sample and is not written by SerializeDisk, so it restarts at 0
        /// after a load.
        /// </summary>
        public struct TimePeriod
        {
            public Welremex.Collections.SortedList<ushort, Shared.Stats.GraphItem> NPCIdleMS;
            public Welremex.Collections.SortedList<ushort, Shared.Stats.GraphItem> Produced;
            public Welremex.Collections.SortedList<ushort, Shared.Stats.GraphItem> Consumed;
            public Welremex.Collections.SortedList<ushort, Shared.Stats.GraphItem> ToolUse;
            public Shared.Stats.GraphItem GraphNPCCount;
            public Shared.Stats.GraphItem GraphBedCount;
            public Shared.Stats.GraphItem GraphUnemployed;

            /// <summary>
            /// Frames counted since the last sample. Record keeps it between 0 and FrameInterval-1.
            /// </summary>
            public byte SkippedFrames;
            public byte FrameInterval;
            private byte lastVersion;

            public static TimePeriod New(byte frameInterval)
            {
                return new TimePeriod()
                {
                    GraphNPCCount = new Shared.Stats.GraphItem(),
                    GraphBedCount = new Shared.Stats.GraphItem(),
                    GraphUnemployed = new Shared.Stats.GraphItem(),
                    FrameInterval = frameInterval
                };
            }

            public void PadToSampleCount(int sampleCount)
            {
                // GraphNPCCount stands for the whole period here. Once it holds sampleCount
                // samples, no graph in this period is padded.
                if (GraphNPCCount.SampleCount >= sampleCount) return;
                if (NPCIdleMS != null)
                {
                    for (int i = 0; i < NPCIdleMS.Count; i++)
                    {
                        NPCIdleMS.GetValueAtIndexRef(i).PadToSampleCount(sampleCount);
                    }
                }
                if (Produced != null)
                {
                    for (int i = 0; i < Produced.Count; i++)
                    {
                        Produced.GetValueAtIndexRef(i).PadToSampleCount(sampleCount);
                    }
                }
                if (Consumed != null)
                {
                    for (int i = 0; i < Consumed.Count; i++)
                    {
                        Consumed.GetValueAtIndexRef(i).PadToSampleCount(sampleCount);
                    }
                }
                if (ToolUse != null)
                {
                    for (int i = 0; i < ToolUse.Count; i++)
                    {
                        ToolUse.GetValueAtIndexRef(i).PadToSampleCount(sampleCount);
                    }
                }
                GraphNPCCount.PadToSampleCount(sampleCount);
                GraphBedCount.PadToSampleCount(sampleCount);
                GraphUnemployed.PadToSampleCount(sampleCount);
            }
            public void RecordNPCCount(int npcs)
            {
                GraphNPCCount.RecordSample(npcs, lastVersion);
            }
            public void RecordBedCount(int beds)
            {
                GraphBedCount.RecordSample(beds, lastVersion);
            }
            public void RecordUnemployed(int npcs)
            {
                GraphUnemployed.RecordSample(npcs, lastVersion);
            }
            public void RecordProduced(InventoryItem item)
            {
                if (Produced == null)
                {
                    // Created with room for three item types on the first produced record.
                    Produced = new Welremex.Collections.SortedList<ushort, Shared.Stats.GraphItem>(3);
                }
                // On a hit, the amount is added to the newest sample. On a miss, a new graph
                // starts with the amount, tagged with lastVersion, and is added at the index that
                // Contains reported.
                if (Produced.Contains(item.Type, out var index))
                {
                    Produced.GetValueAtIndexRef(index).AddToLastSample(item.Amount);
                }
                else
                {
                    Shared.Stats.GraphItem graph = new Shared.Stats.GraphItem(item.Amount, lastVersion);
                    Produced.Add(item.Type, graph, index);
                }
            }
            public void RecordConsumed(InventoryItem item)
            {
                if (Consumed == null)
                {
                    Consumed = new Welremex.Collections.SortedList<ushort, Shared.Stats.GraphItem>(3);
                }
                if (Consumed.Contains(item.Type, out var index))
                {
                    Consumed.GetValueAtIndexRef(index).AddToLastSample(item.Amount);
                }
                else
                {
                    Shared.Stats.GraphItem graph = new Shared.Stats.GraphItem(item.Amount, lastVersion);
                    Consumed.Add(item.Type, graph, index);
                }
            }
            public void RecordToolUse(ushort type, int v)
            {
                // Same lazy creation and hit-or-miss handling as RecordProduced, keyed by tool
                // type.
                if (ToolUse == null)
                {
                    ToolUse = new Welremex.Collections.SortedList<ushort, Shared.Stats.GraphItem>(3);
                }
                if (ToolUse.Contains(type, out var index))
                {
                    ToolUse.GetValueAtIndexRef(index).AddToLastSample(v);
                }
                else
                {
                    Shared.Stats.GraphItem graph = new Shared.Stats.GraphItem(v, lastVersion);
                    ToolUse.Add(type, graph, index);
                }
            }
            public void RegisterNPCIdleTime(ushort npcType, int idleMS)
            {
                // Same pattern again, keyed by NPC type, with the already scaled idle value.
                if (NPCIdleMS == null)
                {
                    NPCIdleMS = new Welremex.Collections.SortedList<ushort, Shared.Stats.GraphItem>(3);
                }
                if (NPCIdleMS.Contains(npcType, out var index))
                {
                    NPCIdleMS.GetValueAtIndexRef(index).AddToLastSample(idleMS);
                }
                else
                {
                    Shared.Stats.GraphItem graph = new Shared.Stats.GraphItem(idleMS, lastVersion);
                    NPCIdleMS.Add(npcType, graph, index);
                }
            }

            /// <summary>
            /// Block layout: four keyed sections (tag, count, then key and graph for each entry),
            /// the three gauge graphs with their type tags, and then the Misc tag followed by
            /// SkippedFrames and FrameInterval as single bytes. Misc must stay last because reading
            /// a period stops at it.
            /// </summary>
            public void SerializeDisk(Welremex.ByteBuilder b)
            {
                SerializeSortedGraphs(Shared.Stats.EGraphType.NPCIdling, b, NPCIdleMS);
                SerializeSortedGraphs(Shared.Stats.EGraphType.Produced, b, Produced);
                SerializeSortedGraphs(Shared.Stats.EGraphType.Consumed, b, Consumed);
                SerializeSortedGraphs(Shared.Stats.EGraphType.ToolUse, b, ToolUse);
                GraphNPCCount.Serialize(Shared.Stats.EGraphType.NPCCount, b);
                GraphBedCount.Serialize(Shared.Stats.EGraphType.BedCount, b);
                GraphUnemployed.Serialize(Shared.Stats.EGraphType.UnemployedCount, b);
                b.WriteVariable((int)Shared.Stats.EGraphType.Misc);
                b.Write(SkippedFrames);
                b.Write(FrameInterval);
            }
            public void DeserializeDisk(Welremex.ByteReader r)
            {
                // Reads tagged sections in any order until the Misc tag, which ends this period
                // and leaves the reader at the next block. If the data ends first, SkippedFrames
                // and FrameInterval keep their current values.
                while(!r.AtEnd)
                {
                    Shared.Stats.EGraphType type = (Shared.Stats.EGraphType)r.ReadVariableInt();
                    switch (type)
                    {
                        case Shared.Stats.EGraphType.NPCIdling: DeserializeGraphItems(r, ref NPCIdleMS); continue;
                        case Shared.Stats.EGraphType.NPCCount: GraphNPCCount.Deserialize(r); continue;
                        case Shared.Stats.EGraphType.BedCount: GraphBedCount.Deserialize(r); continue;
                        case Shared.Stats.EGraphType.UnemployedCount: GraphUnemployed.Deserialize(r);  continue;
                        case Shared.Stats.EGraphType.Produced: DeserializeGraphItems(r, ref Produced); continue;
                        case Shared.Stats.EGraphType.Consumed: DeserializeGraphItems(r, ref Consumed); continue;
                        case Shared.Stats.EGraphType.ToolUse: DeserializeGraphItems(r, ref ToolUse); continue;
                        case Shared.Stats.EGraphType.Misc: 
                            SkippedFrames = r.ReadU8();
                            FrameInterval = r.ReadU8();
                            return;
                        // An unknown tag stops reading this period after a warning. Sections
                        // already read stay as loaded.
                        default:
                            Welremex.Log.WriteWarning($"Unexpected graph type: {type} in colony-stats, resetting statistics");
                            return;
                    }
                }
            }

            /// <summary>
            /// Opens a new sample in every keyed graph. It increments lastVersion (a byte, so it
            /// wraps from 255 to 0) and appends a zero sample tagged with it, so later Record calls
            /// add into that sample. The gauge graphs are not touched here.
            /// </summary>
            public void InsertAndFlush()
            {
                lastVersion++;
                if (NPCIdleMS != null)
                {
                    for (int i = 0; i < NPCIdleMS.Count; i++)
                    {
                        NPCIdleMS.GetValueAtIndexRef(i).RecordSample(0, lastVersion);
                    }
                }
                if (Produced != null)
                {
                    for (int i = 0; i < Produced.Count; i++)
                    {
                        Produced.GetValueAtIndexRef(i).RecordSample(0, lastVersion);
                    }
                }
                if (Consumed != null)
                {
                    for (int i = 0; i < Consumed.Count; i++)
                    {
                        Consumed.GetValueAtIndexRef(i).RecordSample(0, lastVersion);
                    }
                }
                if (ToolUse != null)
                {
                    for (int i = 0; i < ToolUse.Count; i++)
                    {
                        ToolUse.GetValueAtIndexRef(i).RecordSample(0, lastVersion);
                    }
                }
            }
            public static void SerializeSortedGraphs(Shared.Stats.EGraphType graphType, Welremex.ByteBuilder b, Welremex.Collections.SortedList<ushort, Shared.Stats.GraphItem> items)
            {
                b.WriteVariable((int)graphType);
                // A null list is written with count 0. Reading it back clears an existing list or
                // leaves the field null.
                if (items == null)
                {
                    b.WriteVariable(0);
                    return;
                }
                b.WriteVariable(items.Count);
                for (int i = 0; i < items.Count; i++)
                {
                    b.WriteVariable(items.GetKeyAtIndex(i));
                    items.GetValueAtIndex(i).Serialize(b);
                }
            }
            /// <summary>
            /// Reuses the existing list. Entries past count are removed, the remaining slots are
            /// overwritten in place, and any further ones are appended. For example, 5 existing
            /// entries and a count of 3 drop 2 and overwrite 3. Append takes keys in stream order,
            /// which is the sorted order SerializeSortedGraphs wrote them in.
            /// </summary>
            public static void DeserializeGraphItems(Welremex.ByteReader r, ref Welremex.Collections.SortedList<ushort, Shared.Stats.GraphItem> items)
            {
                int count = r.ReadVariableInt();
                if(count == 0)
                {
                    if(items != null) items.Clear();
                    return;
                }
                if(items == null)
                {
                    items = new Welremex.Collections.SortedList<ushort, Shared.Stats.GraphItem>(count);
                }
                if(items.Count > count)
                {
                    items.RemoveAt(count, items.Count - count);
                }
                for (int i = 0; i < count; i++)
                {
                    if(i < items.Count)
                    {
                        items.GetKeyAtIndexRef(i) = r.ReadVariableUShort();
                        items.GetValueAtIndexRef(i).Deserialize(r);
                    }
                    else
                    {
                        ushort k = r.ReadVariableUShort();
                        Shared.Stats.GraphItem v = new Shared.Stats.GraphItem();
                        v.Deserialize(r);
                        items.Append(k,v);
                    }
                }
            }
        }
    }
}

/*
 * Tracks every NPC in a dictionary by id, in per-chunk lists, and in two min-heaps that schedule
 * its work: a sim heap keyed in server milliseconds and a real heap keyed in seconds. Update pops
 * every due entry, lets the NPC return its next keys, and then requeues it or drops it from the id
 * and chunk views. Save writes the NPCs that have a colony under the world key "npcs". Load
 * rebuilds everything from that key and also adds each NPC to its colony.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Welremex;
using Welremex.Collections;

namespace NPC
{
    // All living NPCs: by id and by chunk, their update queues, and their saving in the world database.
    [ModLoader.ModManager]
    public static class NPCTracker
    {
        public interface INPCIterator
        {
            void IterateNPC(NPCBase npc);
        }

        static readonly Dictionary<NPCID, NPCBase> npcs = new Dictionary<NPCID, NPCBase>();
        /// <summary>
        /// Only chunks holding at least one NPC have a list; an emptied list is removed.
        /// </summary>
        static readonly Dictionary<Vector3Int, List<NPCBase>> npcsByChunk = new Dictionary<Vector3Int, List<NPCBase>>();

        // Keyed by the server-time millisecond of the NPC's next sim update.
        public static readonly BinaryHeap<long, NPCBase> updateQueueSim = new BinaryHeap<long, NPCBase>(64);
        // Keyed by the real time (seconds) of the NPC's next position broadcast.
        static readonly BinaryHeap<double, NPCBase> updateQueueReal = new BinaryHeap<double, NPCBase>(64);

        public static int Count { get { return npcs.Count; } }

        public static bool TryGetNPC(NPCID id, out NPCBase npc)
        {
            return npcs.TryGetValue(id, out npc) && npc.IsValid;
        }

        public static void Add(NPCBase npc)
        {
            // Both heaps receive the keys already stored on the NPC.
            npcs[npc.ID] = npc;
            AddToChunk(npc, npc.lastChunkPosition);
            updateQueueSim.Add(npc.queuedNextUpdateSimTIme, npc);
            updateQueueReal.Add(npc.queuedNextUpdateRealTime, npc);
        }

        static void AddToChunk(NPCBase npc, Vector3Int chunk)
        {
            if (!npcsByChunk.TryGetValue(chunk, out List<NPCBase> list))
            {
                list = new List<NPCBase>();
                npcsByChunk[chunk] = list;
            }
            list.Add(npc);
        }

        static void RemoveFromChunk(NPCBase npc, Vector3Int chunk)
        {
            if (npcsByChunk.TryGetValue(chunk, out List<NPCBase> list) && list.Remove(npc) && list.Count == 0)
                npcsByChunk.Remove(chunk);
        }

        static void Remove(NPCBase npc)
        {
            // Removes only when the tracked entry is this very instance, so a stale object with
            // the same id cannot drop the current one.
            if (npcs.TryGetValue(npc.ID, out NPCBase tracked) && ReferenceEquals(tracked, npc))
            {
                npcs.Remove(npc.ID);
                RemoveFromChunk(npc, npc.lastChunkPosition);
            }
        }

        /// <summary>
        /// oldChunk must be the chunk the NPC is listed under; an unknown id changes nothing.
        /// </summary>
        public static void UpdateNPCChunk(NPCID id, Vector3Int oldChunk, Vector3Int newChunk)
        {
            if (npcs.TryGetValue(id, out NPCBase npc))
            {
                RemoveFromChunk(npc, oldChunk);
                AddToChunk(npc, newChunk);
            }
        }

        // Closest valid NPC whose position is within radius on every axis.
        public static bool TryGetNear(UnityEngine.Vector3 position, int radius, out NPCBase npc)
        {
            Vector3Int center = new Vector3Int((int)System.Math.Floor(position.x), (int)System.Math.Floor(position.y), (int)System.Math.Floor(position.z));
            // Scans the chunks covering center ± radius, keeps candidates inside the cube whose
            // largest axis offset is at most radius, and picks the one with the smallest squared
            // distance.
            Vector3Int min = (center - radius).ToChunk();
            Vector3Int max = (center + radius).ToChunk();
            npc = null;
            float best = float.MaxValue;
            for (int x = min.x; x <= max.x; x += 16)
                for (int y = min.y; y <= max.y; y += 16)
                    for (int z = min.z; z <= max.z; z += 16)
                    {
                        if (!npcsByChunk.TryGetValue(new Vector3Int(x, y, z), out List<NPCBase> list))
                            continue;
                        for (int i = 0; i < list.Count; i++)
                        {
                            NPCBase candidate = list[i];
                            Vector3Int diff = candidate.Position - center;
                            // With radius 2, an offset of (2, 2, 0) passes at squared distance 8,
                            // while (0, 0, 3) fails the cube test.
                            if (!candidate.IsValid || diff.MaxPartAbs > radius)
                                continue;
                            float dist = diff.SqrMagnitudeFloat;
                            // The strict comparison keeps the first candidate found on a tie.
                            if (dist < best)
                            {
                                best = dist;
                                npc = candidate;
                            }
                        }
                    }
            return npc != null;
        }

        // Calls the iterator for every valid NPC inside [min, max].
        public static void IterateNPCs<T>(Vector3Int min, Vector3Int max, ref T iterator) where T : INPCIterator
        {
            Vector3Int cMin = min.ToChunk();
            Vector3Int cMax = max.ToChunk();
            for (int x = cMin.x; x <= cMax.x; x += 16)
                for (int y = cMin.y; y <= cMax.y; y += 16)
                    for (int z = cMin.z; z <= cMax.z; z += 16)
                    {
                        if (!npcsByChunk.TryGetValue(new Vector3Int(x, y, z), out List<NPCBase> list))
                            continue;
                        // the iterator may kill NPCs, which removes them from this list
                        for (int i = list.Count - 1; i >= 0; i--)
                        {
                            // Skips indices left past the end when the iterator removed more than
                            // one NPC.
                            if (i >= list.Count)
                                continue;
                            NPCBase npc = list[i];
                            Vector3Int p = npc.Position;
                            if (npc.IsValid && p.x >= min.x && p.y >= min.y && p.z >= min.z && p.x <= max.x && p.y <= max.y && p.z <= max.z)
                                iterator.IterateNPC(npc);
                        }
                    }
        }

        public static void KillAll()
        {
            // Iterates a copy, so npcs may change during OnDeath without breaking the enumeration.
            foreach (NPCBase npc in new List<NPCBase>(npcs.Values))
                npc.OnDeath();
        }

        public static void KillAllExcept(NPCID id)
        {
            foreach (NPCBase npc in new List<NPCBase>(npcs.Values))
            {
                if (npc.ID != id)
                    npc.OnDeath();
            }
        }

        static readonly List<(long, NPCBase)> dueSim = new List<(long, NPCBase)>();
        static readonly List<(double, NPCBase)> dueReal = new List<(double, NPCBase)>();

        // Runs the due sim updates and position broadcasts once each per frame; dead or invalid NPCs leave the tracker.
        [ModLoader.ModCallback(ModLoader.EModCallbackType.OnUpdate, "welremex.server.npctracker.update")]
        static void Update()
        {
            long nowMS = ServerTimeStamp.Now.Milliseconds;
            dueSim.Clear();
            // All due entries are popped before any update runs, so an NPC requeued with a key
            // that is already due waits for the next frame instead of running twice or looping
            // here.
            while (updateQueueSim.IsNotEmpty && updateQueueSim.PeekMinKey() <= nowMS)
            {
                updateQueueSim.TryExtractKeyValueMin(out long simTime, out NPCBase npc);
                dueSim.Add((simTime, npc));
            }
            for (int i = 0; i < dueSim.Count; i++)
            {
                (long simTime, NPCBase npc) = dueSim[i];
                npc.UpdateSim(simTime, out long nextSim, out double nextReal);
                // A negative real key takes the NPC out of the tracker; a zero key leaves that
                // heap without an entry for it, and a positive key requeues it.
                if (nextReal < 0)
                {
                    Remove(npc);
                    continue;
                }
                if (nextSim > 0)
                    updateQueueSim.Add(nextSim, npc);
                if (nextReal > 0)
                    updateQueueReal.Add(nextReal, npc);
            }
            double now = Time.SecondsSinceStartDoubleThisFrame;
            dueReal.Clear();
            while (updateQueueReal.IsNotEmpty && updateQueueReal.PeekMinKey() <= now)
            {
                updateQueueReal.TryExtractKeyValueMin(out double realTime, out NPCBase npc);
                dueReal.Add((realTime, npc));
            }
            for (int i = 0; i < dueReal.Count; i++)
            {
                (double realTime, NPCBase npc) = dueReal[i];
                // Same rule as the sim phase: negative removes, zero leaves no entry, positive
                // requeues.
                npc.UpdateReal(realTime, out double nextReal);
                if (nextReal < 0)
                    Remove(npc);
                else if (nextReal > 0)
                    updateQueueReal.Add(nextReal, npc);
            }
        }

        public static void Save()
        {
            JArray array = new JArray();
            foreach (NPCBase npc in npcs.Values)
            {
                // NPCs without a colony are not saved.
                if (!npc.IsValid || npc.Colony == null)
                    continue;
                array.Add(new JObject
                {
                    { "id", npc.ID.id },
                    { "colony", npc.Colony.ColonyID.Value },
                    { "x", npc.Position.x },
                    { "y", npc.Position.y },
                    { "z", npc.Position.z },
                    { "health", npc.health },
                    { "nextVisit", npc.NextNPCShopVisitTimeGameTicks },
                    { "lastVisit", npc.LastNPCShopVisitSuccessTimeGameTicks },
                    { "name", npc.Name },
                    { "inventory", npc.Inventory.GetJSON() },
                    { "misc", npc.GetMiscJSON() }
                });
            }
            ServerManager.SaveManager.WorldDataBase.SetWorldKeyValue("npcs", array);
        }

        // Loads the saved NPCs into their colonies (after the colonies are loaded).
        public static void Load()
        {
            // Everything is cleared first, so a missing key or a value that is not an array leaves
            // the tracker empty.
            npcs.Clear();
            npcsByChunk.Clear();
            updateQueueSim.Clear();
            updateQueueReal.Clear();
            if (!ServerManager.SaveManager.WorldDataBase.TryGetWorldKeyValue("npcs", out JToken token) || !(token is JArray array))
                return;
            int skipped = 0;
            foreach (JToken entry in array)
            {
                NPCID id = new NPCID(entry.Value<int>("id"));
                // Reserved before construction, so ids generated afterwards stay above every saved
                // one.
                NPCID.Reserve(id.id);
                Colony colony = ServerManager.ColonyTracker.Get(new ColonyID(entry.Value<int>("colony")));
                NPCBase npc = new NPCBase(colony, id,
                    new Vector3Int(entry.Value<int>("x"), entry.Value<int>("y"), entry.Value<int>("z")),
                    entry["inventory"], entry.Value<float>("health"), entry.Value<long>("nextVisit"), entry.Value<long>("lastVisit"),
                    entry["misc"], entry.Value<string>("name"));
                // Invalid NPCs and later duplicates of an id are counted and skipped, so the first
                // entry with a given id wins.
                if (!npc.IsValid || npcs.ContainsKey(id))
                {
                    skipped++;
                    continue;
                }
                Add(npc);
                // Added to the tracker first, then to its colony.
                colony.AddNPC(npc);
            }
            if (skipped > 0)
                Log.WriteWarning($"Skipped {skipped} invalid NPCs while loading");
            Log.Write($"Loaded {npcs.Count} NPCs");
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using Jobs;
using ModLoaderInterfaces;
using Newtonsoft.Json.Linq;
using Recipes;
using Shared.Networking;
using Welremex;

namespace Science
{
    /// <summary>
    /// Handle of a researchable by its name; invalid if no such researchable is registered.
    /// </summary>
    public struct ScienceKey
    {
        public int Index;

        public ScienceKey(string name)
        {
            Index = ServerManager.ScienceManager != null && ServerManager.ScienceManager.TryGetIndex(name, out int index) ? index : -1;
        }

        public bool IsValid => Index >= 0;
    }

    /// <summary>
    /// A research: its name and how many finished researcher recipes complete it.
    /// </summary>
    public class Researchable
    {
        public string Key;
        public int IterationCount;
    }

    /// <summary>
    /// The researchables: names with indices kept stable per world (world key "sciencemapping").
    /// </summary>
    public class ScienceManager
    {
        /// <summary>
        /// RemoteVariableTransmission IDs of the science packets (Players.SendColonies uses 8).
        /// </summary>
        public const int VariableResearchables = 11, VariableScienceState = 12;

        public List<Researchable> Researchables = new List<Researchable>();
        Dictionary<string, int> indexByName = new Dictionary<string, int>();

        /// <summary>
        /// Adds a researchable (or replaces the one of the same key) at the index the world's mapping gives its key, else
        /// at the end. Call it from IOnAddResearchables.OnAddResearchables.
        /// </summary>
        public void Register(Researchable researchable)
        {
            if (!indexByName.TryGetValue(researchable.Key, out int index))
            {
                index = Researchables.Count;
                indexByName[researchable.Key] = index;
                Researchables.Add(null);
            }
            Researchables[index] = researchable;
        }

        public Researchable Get(int index) => index >= 0 && index < Researchables.Count ? Researchables[index] : null;

        public bool TryGetIndex(string name, out int index)
        {
            index = -1;
            return name != null && indexByName.TryGetValue(name, out index);
        }

        /// <summary>
        /// Reads the world's saved name to index mapping, so indices stay the same across loads.
        /// </summary>
        public void LoadMapping()
        {
            if (!ServerManager.SaveManager.WorldDataBase.TryGetWorldKeyValue("sciencemapping", out JToken token) || !(token is JObject))
                return;
            JObject mapping = (JObject)token;
            foreach (var pair in mapping)
            {
                int index = pair.Value.Value<int>();
                indexByName[pair.Key] = index;
                while (Researchables.Count <= index)
                    Researchables.Add(null);
            }
        }

        /// <summary>
        /// Lets the mods add researchables, then saves the mapping.
        /// </summary>
        public void Load()
        {
            ModLoader.Callbacks.OnAddResearchables.Invoke();
            JObject mapping = new JObject();
            foreach (var pair in indexByName)
                mapping[pair.Key] = pair.Value;
            ServerManager.SaveManager.WorldDataBase.SetWorldKeyValue("sciencemapping", mapping);
            Log.Write("Loaded {0} researchables", Researchables.FindAll(researchable => researchable != null).Count);
        }

        /// <summary>
        /// Every index with its key and iteration count; an index whose researchable no mod adds any more has key "".
        /// </summary>
        public void SendResearchPacket(Players.Player player)
        {
            using (ByteBuilder b = ByteBuilder.Get())
            {
                b.Write(ClientMessageType.RemoteVariableTransmission);
                b.WriteVariable(VariableResearchables);
                b.WriteVariable(Researchables.Count);
                for (int i = 0; i < Researchables.Count; i++)
                {
                    b.Write(Researchables[i]?.Key ?? "");
                    b.WriteVariable(Researchables[i]?.IterationCount ?? 0);
                }
                NetworkWrapper.Send(b, player);
            }
        }

        /// <summary>
        /// Registers the researchables of the mods' "addResearchables" files: [{key, iterationCount}].
        /// </summary>
        public class FileLoader : IOnAssemblyLoaded, IOnAddResearchables, IModCallbackConsumer
        {
            readonly List<JObject> definitions = new List<JObject>();

            public void OnAssemblyLoaded(string path)
            {
                ModLoader.RegisterJSONFileHandler("addResearchables", (string file, int index, JObject node) => definitions.AddRange(JSONHelper.DeserializeToToken(file).Children<JObject>()));
            }

            public void OnAddResearchables()
            {
                foreach (JObject definition in definitions)
                    ServerManager.ScienceManager.Register(new Researchable { Key = definition.Value<string>("key"), IterationCount = definition.GetAsOrDefault("iterationCount", 1) });
            }
        }

        /// <summary>
        /// Each recipe a researcher finishes is one iteration of its group's selected research.
        /// </summary>
        [ModLoader.ModManager]
        static class ResearchProgress
        {
            [ModLoader.ModCallback(ModLoader.EModCallbackType.OnNPCCraftedRecipe, "welremex.server.researchprogress")]
            static void OnNPCCraftedRecipe(IJob job, Recipe recipe, List<RecipeResult> results)
            {
                if (job is Jobs.Implementations.Researcher.ResearcherInstance)
                    job.Owner.ColonyGroup.ScienceData.AddProgress(1);
            }
        }
    }

    /// <summary>
    /// A colony group's research: the completed researchables, the one selected and the iterations done per researchable.
    /// </summary>
    public class ColonyScienceState
    {
        public ColonyGroup Group { get; }
        public HashSet<int> Completed = new HashSet<int>();
        public Dictionary<int, int> Progress = new Dictionary<int, int>();
        public int Selected = -1;

        public ColonyScienceState(ColonyGroup group)
        {
            Group = group;
        }

        /// <summary>
        /// The client picked the researchable to work on (its index).
        /// </summary>
        public void OnClientClick(ByteReader data)
        {
            int index = data.ReadVariableInt();
            if (ServerManager.ScienceManager.Get(index) != null && !Completed.Contains(index))
                Selected = index;
            SendUpdate();
        }

        /// <summary>
        /// Adds iterations to the selected research; it completes once they reach its iteration count.
        /// </summary>
        public void AddProgress(int iterations)
        {
            Researchable researchable = ServerManager.ScienceManager.Get(Selected);
            if (researchable == null)
                return;
            Progress.TryGetValue(Selected, out int done);
            Progress[Selected] = done += iterations;
            if (done >= researchable.IterationCount)
            {
                Log.Write("Colony group {0} completed research {1}", Group.ColonyGroupID.Value, researchable.Key);
                Completed.Add(Selected);
                Progress.Remove(Selected);
                Selected = -1;
            }
            SendUpdate();
        }

        public void CompleteAllResearch()
        {
            for (int i = 0; i < ServerManager.ScienceManager.Researchables.Count; i++)
            {
                if (ServerManager.ScienceManager.Researchables[i] != null)
                    Completed.Add(i);
            }
            Selected = -1;
            SendUpdate();
        }

        public void Clear()
        {
            Completed.Clear();
            Progress.Clear();
            Selected = -1;
        }

        /// <summary>
        /// The selected index (-1 for none), the iterations done on it, then the completed indices.
        /// </summary>
        public void SendUpdate()
        {
            using (ByteBuilder b = ByteBuilder.Get())
            {
                b.Write(ClientMessageType.RemoteVariableTransmission);
                b.WriteVariable(ScienceManager.VariableScienceState);
                b.WriteVariable(Selected);
                Progress.TryGetValue(Selected, out int done);
                b.WriteVariable(done);
                b.WriteVariable(Completed.Count);
                foreach (int index in Completed)
                    b.WriteVariable(index);
                Group.SendToActiveOwners(b);
            }
        }

        /// <summary>
        /// The completed researchables' keys, then {key, progress, selected} for each one with iterations done or
        /// selected.
        /// </summary>
        public JArray ToJSON()
        {
            JArray array = new JArray();
            foreach (int index in Completed)
            {
                if (ServerManager.ScienceManager.Get(index) != null)
                    array.Add(ServerManager.ScienceManager.Researchables[index].Key);
            }
            foreach (int index in Progress.Keys.Union(new[] { Selected }))
            {
                Researchable researchable = ServerManager.ScienceManager.Get(index);
                if (researchable != null)
                    array.Add(new JObject { { "key", researchable.Key }, { "progress", Progress.GetValueOrDefault(index) }, { "selected", index == Selected } });
            }
            return array;
        }

        public void LoadJSON(JArray array)
        {
            if (array == null)
                return;
            foreach (JToken entry in array)
            {
                if (!ServerManager.ScienceManager.TryGetIndex(entry is JObject ? entry.Value<string>("key") : entry.Value<string>(), out int index))
                    continue;
                if (!(entry is JObject))
                    Completed.Add(index);
                else
                {
                    Progress[index] = entry.GetAsOrDefault("progress", 0);
                    if (entry.GetAsOrDefault("selected", false))
                        Selected = index;
                }
            }
        }
    }
}

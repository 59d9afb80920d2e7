using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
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
    /// The researchables: names with indices kept stable per world (world key "sciencemapping").
    /// </summary>
    public class ScienceManager
    {
        /// <summary>
        /// RemoteVariableTransmission IDs of the science packets (Players.SendColonies uses 8).
        /// </summary>
        public const int VariableResearchables = 11, VariableScienceState = 12;

        public List<string> Researchables = new List<string>();
        Dictionary<string, int> indexByName = new Dictionary<string, int>();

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
                Researchables[index] = pair.Key;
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
            Log.Write("Loaded {0} researchables", Researchables.Count);
        }

        public void SendResearchPacket(Players.Player player)
        {
            using (ByteBuilder b = ByteBuilder.Get())
            {
                b.Write(ClientMessageType.RemoteVariableTransmission);
                b.WriteVariable(VariableResearchables);
                b.WriteVariable(Researchables.Count);
                for (int i = 0; i < Researchables.Count; i++)
                    b.Write(Researchables[i] ?? "");
                NetworkWrapper.Send(b, player);
            }
        }
    }

    /// <summary>
    /// A colony group's research: the completed researchables and the one selected.
    /// </summary>
    public class ColonyScienceState
    {
        public ColonyGroup Group { get; }
        public HashSet<int> Completed = new HashSet<int>();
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
            if (index >= 0 && index < ServerManager.ScienceManager.Researchables.Count && !Completed.Contains(index))
                Selected = index;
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
            Selected = -1;
        }

        public void SendUpdate()
        {
            using (ByteBuilder b = ByteBuilder.Get())
            {
                b.Write(ClientMessageType.RemoteVariableTransmission);
                b.WriteVariable(ScienceManager.VariableScienceState);
                b.WriteVariable(Selected);
                b.WriteVariable(Completed.Count);
                foreach (int index in Completed)
                    b.WriteVariable(index);
                Group.SendToActiveOwners(b);
            }
        }

        public JArray ToJSON()
        {
            JArray array = new JArray();
            foreach (int index in Completed)
                array.Add(ServerManager.ScienceManager.Researchables[index]);
            return array;
        }

        public void LoadJSON(JArray array)
        {
            if (array == null)
                return;
            foreach (JToken name in array)
            {
                if (ServerManager.ScienceManager.TryGetIndex(name.Value<string>(), out int index))
                    Completed.Add(index);
            }
        }
    }
}

using System.Collections.Generic;
using NPC;
using Welremex;

namespace Recipes
{
    // Which job config a crafting job uses: colony group, NPC type and the job's config index.
    public readonly record struct JobConfigKey(ColonyGroupID ColonyGroupID, NPCType NPCType, ushort Index);

    // The recipe limits per job config (ServerManager.JobConfigManager).
    public class JobConfigManager
    {
        // Recipe key index -> amount the stockpile may hold before crafting stops.
        public class Group
        {
            public readonly Dictionary<uint, int> RecipeLimits = new Dictionary<uint, int>();
        }

        readonly Dictionary<JobConfigKey, Group> groups = new Dictionary<JobConfigKey, Group>();

        public Group GetGroup(JobConfigKey key)
        {
            if (!groups.TryGetValue(key, out Group group))
            {
                group = new Group();
                groups[key] = group;
            }
            return group;
        }

        // Starts every job config without limits.
        public void LoadGlobal()
        {
            groups.Clear();
        }

        /// <summary>
        /// RemoteVariableTransmission ID of the limits reply.
        /// </summary>
        public const int VariableLimits = 14;

        /// <summary>
        /// The limits menu: bool set, varushort NPC type, varushort config index, and when set a varuint
        /// recipe key and a varint limit (below 0: no limit). The player's colony group answers with the
        /// limits of that config: varint group, NPC type, config index, count, then per recipe of the
        /// NPC type its key and limit (-1 for none).
        /// </summary>
        public void ProcessAction(Players.Player player, ColonyGroup colonyGroup, ByteReader data)
        {
            bool set = data.ReadBool();
            NPCType npcType = new NPCType(data.ReadVariableUShort());
            ushort index = data.ReadVariableUShort();
            if (colonyGroup == null || !player.OwnsColony(colonyGroup))
                return;
            Group group = GetGroup(new JobConfigKey(colonyGroup.ColonyGroupID, npcType, index));
            if (set)
            {
                uint recipe = data.ReadVariableUInt();
                int limit = data.ReadVariableInt();
                if (limit < 0)
                    group.RecipeLimits.Remove(recipe);
                else
                    group.RecipeLimits[recipe] = limit;
            }
            ServerManager.RecipeStorage.RecipesByNPCType.TryGetValue(npcType, out List<Recipe> recipes);
            using (ByteBuilder b = ByteBuilder.Get())
            {
                b.Write(Shared.Networking.ClientMessageType.RemoteVariableTransmission);
                b.WriteVariable(VariableLimits);
                b.WriteVariable(colonyGroup.ColonyGroupID.Value);
                b.WriteVariable(npcType.Type);
                b.WriteVariable(index);
                b.WriteVariable(recipes?.Count ?? 0);
                for (int i = 0; recipes != null && i < recipes.Count; i++)
                {
                    b.WriteVariable(recipes[i].Key.Index);
                    b.WriteVariable(group.RecipeLimits.TryGetValue(recipes[i].Key.Index, out int limit) ? limit : -1);
                }
                NetworkWrapper.Send(b, player);
            }
        }
    }
}

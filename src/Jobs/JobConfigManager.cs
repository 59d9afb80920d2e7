using System;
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

        public void ProcessAction(Players.Player player, ColonyGroup colonyGroup, ByteReader data)
        {
            throw new NotImplementedException("apply a recipe limit change sent by the client's limits menu to the player's colony group and send the new limits back");
        }
    }
}

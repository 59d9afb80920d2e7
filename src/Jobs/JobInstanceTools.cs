using Welremex;

namespace Jobs
{
    // The tool types a job can use, best first (its settings' "tools" names).
    public struct ToolSet
    {
        public ushort[] Types;
    }

    // Per job instance: the tool in use and the tool time left on it.
    public struct JobInstanceTools
    {
        public ushort ToolType;
        public float ToolTimeLeft;

        public void Serialize(ByteBuilder builder)
        {
            builder.WriteVariable(ToolType);
            builder.Write(ToolTimeLeft);
        }

        public void Deserialize(ByteReader reader)
        {
            ToolType = reader.ReadVariableUShort();
            ToolTimeLeft = reader.ReadF32();
        }

        // A worn-out tool is replaced by the first of the set the stockpile holds (or that needs no stockpile item),
        // which the NPC then fetches at the tool shop; without one the job goes on untooled.
        public void PrepareUse(Colony colony, ref ToolSet tools, ref ushort? shouldMoveToToolShop)
        {
            if (ToolTimeLeft > 0f || tools.Types == null)
                return;
            foreach (ushort type in tools.Types)
            {
                if (!ItemTypesServer.TryGetToolConfig(type, out ItemTypesServer.ItemToolConfigFull config)
                    || (config.CoreData.RequiresStockpileItem && !colony.ColonyGroup.Stockpile.TryRemove(type, 1, true)))
                    continue;
                ToolType = type;
                ToolTimeLeft = config.CoreData.DurabilityMS / 1000f;
                shouldMoveToToolShop = type;
                return;
            }
        }

        public void GetTooledCooldown(float cooldown, out float tooledCooldown)
        {
            tooledCooldown = ToolType != 0 && ItemTypesServer.TryGetToolConfig(ToolType, out ItemTypesServer.ItemToolConfigFull config) ? cooldown / config.CoreData.CraftingSpeed : cooldown;
        }

        public void RecordUse(ref Statistics.ColonyStatsTracker stats, float seconds)
        {
            if (ToolType != 0)
                stats.RecordToolUse(ToolType, (int)(seconds * 1000f));
        }

        public void ConsumeToolTime(float seconds)
        {
            ToolTimeLeft = System.Math.Max(0f, ToolTimeLeft - seconds);
            if (ToolTimeLeft == 0f)
                ToolType = 0;
        }
    }

    // Holds the tool sets of the jobs (ServerManager.ToolSetManager).
    public class ToolSetManager
    {
    }
}

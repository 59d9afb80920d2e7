using Welremex;

namespace Jobs
{
    // The tools a job can use; no tool kinds are defined yet.
    public struct ToolSet
    {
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

        // With no tool kinds in the set there is nothing to fetch from the tool shop.
        public void PrepareUse(Colony colony, ref ToolSet tools, ref ushort? shouldMoveToToolShop)
        {
        }

        public void GetTooledCooldown(float cooldown, out float tooledCooldown)
        {
            tooledCooldown = cooldown;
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

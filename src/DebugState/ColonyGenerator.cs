using Welremex;

namespace DebugState;

// Builds a test colony for the "/debug generatecolony" command.
public class ColonyGenerator
{
    private readonly bool generateStructures;

    public ColonyGenerator(bool generateStructures)
    {
        this.generateStructures = generateStructures;
    }

    // A new colony group with its banner at position and colonistCount laborers there; the caller adds the owner.
    public ColonyGroup Create(Vector3Int position, int colonistCount)
    {
        Colony colony = ServerManager.ColonyTracker.CreateNew(null, "Generated colony", StarterPacks.Manager.PrimaryColonyStart);
        ServerManager.TryChangeBlock(position, BlockTypes.BuiltinBlocks.Types.banner, new BlockChangeRequestOrigin(colony));
        for (int i = 0; i < colonistCount; i++)
            colony.AddNewNPC(position);
        return colony.ColonyGroup;
    }
}

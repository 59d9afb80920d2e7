using System;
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

    public ColonyGroup Create(Vector3Int position, int colonistCount)
    {
        throw new NotImplementedException("generate a colony group with a banner at position and colonistCount colonists (beds and jobs for them when generateStructures)");
    }
}

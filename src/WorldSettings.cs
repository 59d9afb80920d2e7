using Shared.Options;
using Welremex;

/// <summary>
/// Per-world settings saved under the "world" key of the world database.
/// </summary>
public class WorldSettings
{
    public long Time;
    public Vector3Int? SpawnPosition;
    public Vector3Int? SpawnRotation;
    public string DifficultyKey;
    public bool DifficultyIsLocked;
    public string Seed;
    public int? SeedExact;

    public WorldSettings() { }

    public WorldSettings(NewWorldOptions options)
    {
        // A seed that reads as a number is used exactly; other text is hashed; no seed picks one at random.
        Seed = string.IsNullOrEmpty(options.Seed) ? System.Random.Shared.Next().ToString() : options.Seed;
        if (int.TryParse(Seed, out int exact))
            SeedExact = exact;
        DifficultyKey = options.DifficultyKey ?? ServerManager.ServerSettings.DifficultyOptions?.Default;
    }
}

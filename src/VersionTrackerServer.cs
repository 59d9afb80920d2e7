/// <summary>
/// The server's own version, stored in the version files VersionTracker checks.
/// </summary>
[ModLoader.ModManager]
public static class VersionTrackerServer
{
    public static readonly VersionTracker.Version CurrentVersion = new VersionTracker.Version(0, 1, 0);

    /// <summary>
    /// The world's save folder holds version.json: the version that last ran the world, checked (and the updaters run)
    /// before anything reads the world's data.
    /// </summary>
    [ModLoader.ModCallback(ModLoader.EModCallbackType.AfterSelectedWorld, "welremex.server.checkversion")]
    [ModLoader.ModCallbackProvidesFor("create_savemanager")]
    static void CheckWorldVersion()
    {
        VersionTracker.CheckVersion("gamedata/savegames/" + ServerManager.WorldName + "/version.json", CurrentVersion);
    }
}

/// <summary>
/// The server's own version, stored in the version files VersionTracker checks.
/// </summary>
public static class VersionTrackerServer
{
    public static readonly VersionTracker.Version CurrentVersion = new VersionTracker.Version(0, 1, 0);
}

/*
 * Enums for block entity callbacks: byte flags for registered events, starting at 1 << 1; answers
 * about keeping a chunk loaded; and whether an updatable entity keeps updating.
 */
namespace BlockEntities
{
    [System.Flags]
    public enum ERegisteredEventTypes : byte
    {
        None = 0,
        OnUnload = 1 << 1,
        OnChanged = 1 << 2,
        OnLoadWithData = 1 << 3,
        OnKeepChunkLoaded = 1 << 4,
        OnUpdateAdjacent = 1 << 5,
    }

    [System.Flags]
    public enum EKeepChunkLoadedResult
    {
        No = 0,
        Yes = 1,
        YesLong = 2,
    }

    public enum EUpdatableBlockEntityResult
    {
        KeepUpdating = 0,
        StopTracking = 1,
        StopUpdating = 2
    }
}

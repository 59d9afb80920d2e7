/// <summary>
/// Flags and results for block changes: which checks to run, what the change returned, and which
/// side effects to trigger.
/// </summary>
[System.Flags]
public enum ETryChangeBlockCheckedSetting
{
    None = 0,
    CheckPlayerOverlap = 1 << 0,
    CheckLargeBounds = 1 << 1,
    CheckAttachments = 1 << 2,
    Default = CheckPlayerOverlap | CheckLargeBounds | CheckAttachments
}
public enum EServerChangeBlockResult
{
    None,
    ChunkNotReady,
    CancelledByCallback,
    UnexpectedOldType,
    Success
}
[System.Flags]
public enum ESetBlockFlags
{
    None = 0,
    SendAudio = 1 << 0,
    TriggerEntityCallbacks = 1 << 1,
    TriggerNeighbourCallbacks = 1 << 2,
    CheckAIChanges = 1 << 3,
    /// <summary>
    /// Default triggers entity and neighbour callbacks and AI checks but sends no audio;
    /// DefaultAudio adds SendAudio.
    /// </summary>
    Default = TriggerEntityCallbacks | TriggerNeighbourCallbacks | CheckAIChanges,
    DefaultAudio = SendAudio | Default
}

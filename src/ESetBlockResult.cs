/// <summary>
/// Result of setting a block: success, chunk not ready, or an unexpected old type.
/// </summary>
public enum ESetBlockResult
{
    Success,
    ChunkNotReady,
    UnexpectedOldType
}

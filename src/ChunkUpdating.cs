/*
 * Periodically asks mods whether each loaded chunk should stay loaded, and unloads every chunk no
 * handler keeps. One shared KeepChunkLoadedData object is reset for each check. A handler keeps a
 * chunk by setting Result, and can change when the next check happens. Nothing runs until the
 * chunk queue reports that initial loading is complete.
 */
using System.Collections.Generic;

/// <summary>
/// Polls loaded chunks through OnShouldKeepChunkLoaded and unloads those nobody keeps.
/// </summary>
public static class ChunkUpdating
{
    public class KeepChunkLoadedData
    {
        public Chunk CheckedChunk;
        public bool Result;
        public int MillisecondsTillNextCheck;
    }

    public const int DefaultMillisecondsTillNextCheck = 10000;

    public static int PlayerLoadedMaxRange = 160;

    public static int ChunkCount => World.ChunkCount;

    /// <summary>
    /// A single object is reused for every check, so handlers must not keep a reference to it.
    /// </summary>
    static readonly KeepChunkLoadedData data = new KeepChunkLoadedData();
    static readonly List<Chunk> toUnload = new List<Chunk>();

    public static void Update()
    {
        if (ServerManager.ChunkQueue == null || !ServerManager.ChunkQueue.CompletedInitialLoad)
            return;
        foreach (Chunk chunk in World.Chunks)
        {
            // Only chunks whose next check time has passed are asked; the others wait until then.
            if (!chunk.NextKeepLoadedCheck.IsPassed)
                continue;
            data.CheckedChunk = chunk;
            // A chunk is unloaded unless some handler sets Result to true.
            data.Result = false;
            data.MillisecondsTillNextCheck = DefaultMillisecondsTillNextCheck;
            ModLoader.Callbacks.OnShouldKeepChunkLoaded.Invoke(data);
            if (data.Result)
                chunk.NextKeepLoadedCheck = ServerTimeStamp.Now.Add(data.MillisecondsTillNextCheck);
            else
                toUnload.Add(chunk);
        }
        // Cleared so the shared object does not hold the last chunk checked.
        data.CheckedChunk = null;
        if (toUnload.Count == 0)
            return;
        // Unloads are collected during the walk and done afterwards, all inside one save
        // transaction.
        ServerManager.SaveManager.BeginChunkTransaction();
        foreach (Chunk chunk in toUnload)
            World.UnloadChunk(chunk);
        ServerManager.SaveManager.CommitChunkTransaction();
        toUnload.Clear();
    }
}

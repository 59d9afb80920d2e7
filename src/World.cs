/*
 * Keeps the loaded chunks in a concurrent dictionary keyed by chunk position, and answers block
 * queries by turning a world position into that key (ToChunk) and a flat index into the chunk's
 * Types array (ToChunkLocal().Index). Lookups return false, with type 0 or null, when the chunk is
 * not loaded. TryChangeBlock changes a block only if it still holds the expected old type, marks
 * the chunk dirty, then informs pathing and block-entity callbacks as its flags ask. AddChunk and
 * UnloadChunk keep the dictionary and the pathing manager in step. Update does nothing until
 * Initialize has run.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using BlockEntities;
using Shared.Networking;
using Welremex;

/// <summary>
/// The loaded world: chunks by chunk position (world position of their lowest corner).
/// </summary>
[ModLoader.ModManager]
public static class World
{
    /// <summary>
    /// Holds at most one chunk per chunk position; AddChunk overwrites any chunk already stored
    /// there.
    /// </summary>
    static readonly ConcurrentDictionary<Vector3Int, Chunk> chunks = new ConcurrentDictionary<Vector3Int, Chunk>();
    /// <summary>
    /// The six face neighbours in the order TryChangeBlock visits them; diagonal blocks get no
    /// adjacent-update call.
    /// </summary>
    static readonly Vector3Int[] neighbourOffsets =
    {
        new Vector3Int(1, 0, 0), new Vector3Int(-1, 0, 0), new Vector3Int(0, 1, 0),
        new Vector3Int(0, -1, 0), new Vector3Int(0, 0, 1), new Vector3Int(0, 0, -1)
    };
    /// <summary>
    /// Set by Initialize; while it is false, Update returns at once, so FramesSinceInitialization
    /// stays 0 and neither the chunk queue nor ChunkUpdating is driven.
    /// </summary>
    static bool initialized;

    public static int FramesSinceInitialization { get; private set; }

    public static int ChunkCount => chunks.Count;

    public static ICollection<Chunk> Chunks => chunks.Values;

    public static void Initialize()
    {
        initialized = true;
        // Reset, so the frame count restarts from zero if Initialize is called again.
        FramesSinceInitialization = 0;
        Log.Write("World initialized, {0} chunks loaded", chunks.Count);
    }

    /// <summary>
    /// Expects a chunk position, not a block position, and gives null when no chunk is stored
    /// there.
    /// </summary>
    public static Chunk GetChunk(Vector3Int chunkPosition) => chunks.TryGetValue(chunkPosition, out Chunk chunk) ? chunk : null;

    public static bool TryGetChunk(Vector3Int chunkPosition, out Chunk chunk) => chunks.TryGetValue(chunkPosition, out chunk);

    /// <summary>
    /// The unused optional parameter makes `out var` calls pick the ItemType overload.
    /// </summary>
    public static bool TryGetTypeAt(Vector3Int position, out ushort type, bool asIndex = true)
    {
        // Unlike TryChangeBlock, this does not check DataState; any stored chunk is read.
        if (chunks.TryGetValue(position.ToChunk(), out Chunk chunk))
        {
            type = chunk.Data.Types[position.ToChunkLocal().Index];
            return true;
        }
        // An unloaded chunk gives type 0, so callers must go by the returned bool rather than the
        // type.
        type = 0;
        return false;
    }

    public static bool TryGetTypeAt(Vector3Int position, out ItemTypes.ItemType type)
    {
        bool found = TryGetTypeAt(position, out ushort index);
        type = found ? ItemTypes.GetType(index) : null;
        return found;
    }

    public static bool TryIsSolid(Vector3Int position, out bool isSolid)
    {
        bool found = TryGetTypeAt(position, out ItemTypes.ItemType type);
        // isSolid is true only for a found, solid type; a true return with a false isSolid means a
        // loaded block that is not solid.
        isSolid = found && type.IsSolid;
        return found;
    }

    /// <summary>
    /// Fills buffer[i] with the type at bottom + i upwards, for i below length.
    /// </summary>
    public static bool TryGetColumn(Vector3Int bottom, int length, ItemTypes.ItemType[] buffer)
    {
        // Each height is looked up on its own, so the column may cross chunks. Example: bottom
        // (5,10,5) and length 3 read (5,10,5), (5,11,5) and (5,12,5) into buffer[0..2]. At the
        // first unloaded position the loop stops and returns false; earlier slots stay filled and
        // that slot gets null.
        for (int i = 0; i < length; i++)
        {
            if (!TryGetTypeAt(bottom.Add(0, i, 0), out buffer[i]))
                return false;
        }
        return true;
    }

    public static bool TryGetEntity<T>(Vector3Int position, out T entity)
    {
        // Both the chunk and its entity store must exist, or the result is false with a default
        // entity.
        if (chunks.TryGetValue(position.ToChunk(), out Chunk chunk) && chunk.TryGetEntities(out var entities))
            return entities.TryGet(position.ToChunkLocal(), out entity);
        entity = default;
        return false;
    }

    /// <summary>
    /// Sets the block if it still is typeOld, then runs the callbacks the flags ask for.
    /// </summary>
    public static ESetBlockResult TryChangeBlock(Vector3Int position, ItemTypes.ItemType typeOld, ItemTypes.ItemType typeNew, BlockChangeRequestOrigin origin, ESetBlockFlags flags)
    {
        // Only a chunk in the Ready state is edited; both a missing chunk and a chunk in any other
        // state give ChunkNotReady.
        if (!chunks.TryGetValue(position.ToChunk(), out Chunk chunk) || chunk.DataState != Chunk.ChunkDataState.Ready)
            return ESetBlockResult.ChunkNotReady;
        int index = position.ToChunkLocal().Index;
        // Compare-and-set: if the block no longer holds typeOld, nothing is changed and no
        // callback runs.
        if (chunk.Data.Types[index] != typeOld.ItemIndex)
            return ESetBlockResult.UnexpectedOldType;
        chunk.Data.Types[index] = typeNew.ItemIndex;
        // Dirty marks the chunk for saving; UnloadChunk saves a chunk only when it is dirty.
        chunk.SetDirty();

        var pathing = ServerManager.PathingManager;
        // Pathing hears only of values that differ, so an edit that keeps PathingImpact and
        // LandmarkType sends nothing.
        if ((flags & ESetBlockFlags.CheckAIChanges) != 0 && pathing != null)
        {
            if (typeOld.PathingImpact != typeNew.PathingImpact)
                pathing.RegisterBlockEdit(position, typeOld.PathingImpact, typeNew.PathingImpact);
            if (typeOld.LandmarkType != typeNew.LandmarkType)
                pathing.RegisterLandmarkChange(position, typeOld.LandmarkType, typeNew.LandmarkType);
        }
        // The callbacks run after the new type is stored, so a callback that reads the world sees
        // typeNew at position.
        BlockEntityCallbacks callbacks = ServerManager.BlockEntityCallbacks;
        if ((flags & ESetBlockFlags.TriggerEntityCallbacks) != 0 && callbacks != null)
            callbacks.OnChangedWithType(chunk, origin, position, typeOld, typeNew);
        if ((flags & ESetBlockFlags.TriggerNeighbourCallbacks) != 0 && callbacks != null)
        {
            // Each neighbour in a loaded chunk gets one call with its offset and its own type;
            // neighbours in unloaded chunks are skipped.
            foreach (Vector3Int offset in neighbourOffsets)
            {
                if (TryGetTypeAt(position + offset, out ItemTypes.ItemType neighbour))
                {
                    callbacks.TriggerOnUpdateAdjacent(new AdjacentUpdateData
                    {
                        RequestOrigin = origin,
                        OldType = typeOld,
                        NewType = typeNew,
                        ChangePosition = position,
                        UpdatePositionOffset = offset,
                        UpdatePositionType = neighbour
                    });
                }
            }
        }
        return ESetBlockResult.Success;
    }

    /// <summary>
    /// Answers RequestWorld: the world's name, spawn point and clock.
    /// </summary>
    public static void SendData(Players.Player player, ByteReader data)
    {
        var spawn = ServerManager.GetSpawnPoint();
        using (ByteBuilder builder = ByteBuilder.Get())
        {
            // The fields are written in this order, so a reader must take them in the same order:
            // world name, spawn position, spawn rotation, then the game time in ticks.
            builder.Write(ClientMessageType.WorldData);
            builder.Write(ServerManager.WorldName);
            builder.Write(spawn.Position);
            builder.Write(spawn.Rotation);
            builder.Write(TimeCycle.TotalTime.Value.Ticks);
            NetworkWrapper.Send(builder, player);
        }
    }

    /// <summary>
    /// Adds a chunk whose blocks are set, and hands it to the pathing.
    /// </summary>
    public static void AddChunk(Chunk chunk)
    {
        // The chunk is made Ready before it is listed, so it never appears in the dictionary in an
        // earlier state from this call.
        chunk.DataState = Chunk.ChunkDataState.Ready;
        // The first keep-loaded check falls due DefaultMillisecondsTillNextCheck milliseconds from
        // now.
        chunk.NextKeepLoadedCheck = ServerTimeStamp.Now.Add(ChunkUpdating.DefaultMillisecondsTillNextCheck);
        chunks[chunk.Position] = chunk;
        ServerManager.PathingManager?.AddChunk(chunk.Position, chunk);
    }

    /// <summary>
    /// Saves the chunk if changed, runs the unload callbacks and removes it.
    /// </summary>
    public static void UnloadChunk(Chunk chunk)
    {
        // The save happens before the unload callbacks and the removal, so it sees the blocks as
        // they were.
        if (chunk.IsDirty)
            ServerManager.SaveManager?.SaveChunk(chunk);
        BlockEntityCallbacks callbacks = ServerManager.BlockEntityCallbacks;
        if (callbacks != null)
        {
            // Every block position gets one call: Vector3Byte(i) gives the local coordinates,
            // which are offset by chunk.Position, and the call carries that block's type.
            for (int i = 0; i < Chunk.WidthX * Chunk.WidthY * Chunk.WidthZ; i++)
                callbacks.OnUnloadedPosition(chunk, new Vector3Byte(i).ToWorld(chunk.Position), chunk.Data.Types[i]);
        }
        // The removal is done by key, so whatever chunk is stored at that position is removed. The
        // chunk is then marked Unloaded and dropped from pathing.
        chunks.TryRemove(chunk.Position, out _);
        chunk.DataState = Chunk.ChunkDataState.Unloaded;
        ServerManager.PathingManager?.RemoveChunk(chunk.Position);
    }

    [ModLoader.ModCallback(ModLoader.EModCallbackType.OnUpdate, "welremex.world.update")]
    static void Update()
    {
        if (!initialized)
            return;
        FramesSinceInitialization++;
        // The chunk queue runs before ChunkUpdating each frame, and is skipped when absent.
        ServerManager.ChunkQueue?.Update();
        ChunkUpdating.Update();
    }

    [ModLoader.ModCallback(ModLoader.EModCallbackType.OnAutoSaveWorld, "welremex.world.savechunks")]
    static void SaveChunks()
    {
        // This runs on every autosave, even before Initialize, because it does not check
        // initialized.
        ServerManager.SaveManager?.SaveDirtyChunks();
    }
}

/*
 * Stores one chunk's 4096 block types in a flat array and its block entities in a container
 * created only when needed. Readers walk the array as stretches of equal type through ForeachData,
 * ForeachDataReplace and WriteBlocks, which all use RunLength. Serialize writes those stretches
 * plus the bytes each block entity saves. Deserialize reads them back and returns the entity
 * bytes, which TriggerLoadCallbacks then passes out block by block.
 */
using System.Collections.Generic;
using BlockEntities;
using Welremex;

/// <summary>
/// A 16x16x16 block of the world: one item type index per block, plus its block entities.
/// Block index = x*256 + y*16 + z (Vector3Byte.Index).
/// </summary>
public class Chunk
{
    public const int WidthX = 16, WidthY = 16, WidthZ = 16;
    /// <summary>
    /// 16*16*16 = 4096 block indices, from 0 through 4095.
    /// </summary>
    const int Size = WidthX * WidthY * WidthZ;

    public enum ChunkDataState
    {
        Ready,
        Unloaded
    }

    /// <summary>
    /// One stretch of blocks of equal type, DataOffset being the block index of its first block.
    /// </summary>
    public struct DataIteration
    {
        public ushort DataType;
        public int DataOffset;
        public int DataCount;
        public Vector3Int ChunkPosition;

        /// <summary>
        /// Turns a block index in this chunk into a world position.
        /// </summary>
        public Vector3Int OffsetToWorldPosition(int offset) => new Vector3Byte(offset).ToWorld(ChunkPosition);
    }

    public delegate void DataIterationDelegate<T>(ref DataIteration iteration, ref T context);
    public delegate ushort DataReplaceDelegate<T>(ref DataIteration iteration, ref T context);

    /// <summary>
    /// The chunk's block types.
    /// </summary>
    public class ChunkData
    {
        public readonly ushort[] Types = new ushort[Size];

        public void ForeachData<T>(Chunk chunk, DataIterationDelegate<T> callback, ref T context)
        {
            var it = new DataIteration { ChunkPosition = chunk.Position };
            // Each callback covers one stretch. For example, a chunk that is all one type gives a
            // single callback with DataCount 4096.
            for (int i = 0; i < Size; i += it.DataCount)
            {
                it.DataOffset = i;
                it.DataType = Types[i];
                it.DataCount = RunLength(i);
                callback(ref it, ref context);
            }
        }

        /// <summary>
        /// Stretches are found only in index order, so blocks of equal type that are not next to
        /// each other in the array form separate stretches.
        /// </summary>
        public int RunLength(int start)
        {
            int end = start + 1;
            while (end < Size && Types[end] == Types[start])
                end++;
            // The result is always at least 1, so the loops that step by it always advance.
            return end - start;
        }
    }

    public readonly Vector3Int Position;
    public readonly ChunkData Data = new ChunkData();
    public ChunkDataState DataState;
    public bool IsDirty;
    public ServerTimeStamp NextKeepLoadedCheck;
    BlockEntityTracker.EntityChunk entities;

    public Chunk(Vector3Int position)
    {
        Position = position;
    }

    public void ForeachData<T>(DataIterationDelegate<T> callback, ref T context) => Data.ForeachData(this, callback, ref context);

    /// <summary>
    /// Replaces each stretch by the type the replacer returns.
    /// </summary>
    public void ForeachDataReplace<T>(DataReplaceDelegate<T> replacer, ref T context)
    {
        var it = new DataIteration { ChunkPosition = Position };
        for (int i = 0; i < Size; i += it.DataCount)
        {
            it.DataOffset = i;
            it.DataType = Data.Types[i];
            it.DataCount = Data.RunLength(i);
            ushort result = replacer(ref it, ref context);
            // Only a changed type is written. A stretch that now matches the next one is still
            // handled as its own stretch, because the next one starts at i + DataCount.
            if (result != it.DataType)
                System.Array.Fill(Data.Types, result, i, it.DataCount);
        }
    }

    /// <summary>
    /// Positions just outside the chunk (e.g. y = -1 or 16) read the neighbouring chunk.
    /// </summary>
    public bool TryGetTypeAt(Vector3Byte local, out ItemTypes.ItemType type)
    {
        if (local.IsInBounds)
        {
            type = ItemTypes.GetType(Data.Types[local.Index]);
            return true;
        }
        // A position outside the bounds reads the neighbouring chunk through World, and fails if
        // that chunk is not loaded.
        return World.TryGetTypeAt(local.ToWorld(Position), out type);
    }

    public void SetDirty() => IsDirty = true;

    public BlockEntityTracker.EntityChunk GetEntities() => entities;

    public bool TryGetEntities(out BlockEntityTracker.EntityChunk result)
    {
        result = entities;
        return result != null;
    }

    /// <summary>
    /// The entity container is created on first request and then reused; GetEntities and
    /// TryGetEntities never create it.
    /// </summary>
    public BlockEntityTracker.EntityChunk GetOrAllocateEntities() => entities ??= new BlockEntityTracker.EntityChunk(this);

    /// <summary>
    /// The blocks as runs: a run count, then (type, length) per run.
    /// </summary>
    public void WriteBlocks(ByteBuilder builder)
    {
        var runs = new List<(ushort type, int count)>();
        // The step uses the run just added. For example, an all-air chunk writes 1 run, then (0,
        // 4096).
        for (int i = 0; i < Size; i += runs[^1].count)
            runs.Add((Data.Types[i], Data.RunLength(i)));
        builder.WriteVariable(runs.Count);
        foreach (var (type, count) in runs)
        {
            builder.WriteVariable(type);
            builder.WriteVariable(count);
        }
    }

    /// <summary>
    /// Save format: WriteBlocks, then each block entity's saved bytes by block index.
    /// </summary>
    public ESerializeEntityResult Serialize(ByteBuilder builder)
    {
        WriteBlocks(builder);
        ESerializeEntityResult result = ESerializeEntityResult.None;
        // Records are collected before writing because their count has to come first in the
        // output.
        var records = new List<(ushort index, byte[] data)>();
        if (entities != null)
        {
            using (ByteBuilder entityBytes = ByteBuilder.Get())
            {
                for (int i = 0; i < entities.EntitiesByPosition.Count; i++)
                {
                    if (entities.EntitiesByPosition.GetValueAtIndexRef(i) is IBlockEntitySerializable serializable)
                    {
                        ushort index = entities.EntitiesByPosition.GetKeyAtIndex(i);
                        // One buffer is reused for every entity, so it is cleared before each one
                        // is written.
                        entityBytes.Reset();
                        ESerializeEntityResult entityResult = serializable.SerializeToBytes(this, new Vector3Byte(index), entityBytes);
                        // Flags from every entity are combined, but only those that report
                        // WroteData get a record.
                        result |= entityResult;
                        if ((entityResult & ESerializeEntityResult.WroteData) != 0)
                            records.Add((index, entityBytes.ToArray()));
                    }
                }
            }
        }
        builder.WriteVariable(records.Count);
        foreach (var (index, data) in records)
        {
            builder.WriteVariable(index);
            builder.WriteVariable(data.Length);
            builder.AsStream.Write(data, 0, data.Length);
        }
        return result;
    }

    /// <summary>
    /// Reads the blocks written by Serialize; returns the entity bytes by block index.
    /// </summary>
    public Dictionary<ushort, byte[]> Deserialize(ByteReader reader)
    {
        int runs = reader.ReadVariableInt();
        // The runs are expected to cover all 4096 blocks in order, just as WriteBlocks emits them.
        for (int r = 0, i = 0; r < runs; r++)
        {
            ushort type = reader.ReadVariableUShort();
            int count = reader.ReadVariableInt();
            System.Array.Fill(Data.Types, type, i, count);
            i += count;
        }
        var records = new Dictionary<ushort, byte[]>();
        int recordCount = reader.ReadVariableInt();
        for (int r = 0; r < recordCount; r++)
        {
            ushort index = reader.ReadVariableUShort();
            // Each record is an index, a length, then that many raw bytes, matching what Serialize
            // writes.
            byte[] data = new byte[reader.ReadVariableInt()];
            for (int b = 0; b < data.Length; b++)
                data[b] = reader.ReadU8();
            records[index] = data;
        }
        return records;
    }

    /// <summary>
    /// Runs the block entity load callbacks for every block, with its saved bytes if any.
    /// </summary>
    public void TriggerLoadCallbacks(Dictionary<ushort, byte[]> records)
    {
        BlockEntityCallbacks callbacks = ServerManager.BlockEntityCallbacks;
        // Without registered callbacks, nothing runs and the records are ignored.
        if (callbacks == null)
            return;
        for (int i = 0; i < Size; i++)
        {
            Vector3Int position = new Vector3Byte(i).ToWorld(Position);
            // All 4096 positions get a callback; only blocks with a record get a reader, and the
            // rest get null.
            if (records != null && records.TryGetValue((ushort)i, out byte[] data))
            {
                using (ByteReader reader = ByteReader.Get(data, 0, data.Length))
                    callbacks.OnLoadedPosition(this, position, Data.Types[i], reader);
            }
            else
            {
                callbacks.OnLoadedPosition(this, position, Data.Types[i], null);
            }
        }
    }
}

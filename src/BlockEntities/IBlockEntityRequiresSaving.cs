/*
 * Serializable block entities write themselves into a ByteBuilder and return flags saying whether
 * they wrote data and whether the chunk loads at startup.
 */
using Welremex;
using System;

namespace BlockEntities
{
    [Flags]
    public enum ESerializeEntityResult : byte
    {
        None = 0,
        WroteData = 1,
        LoadChunkOnStartup = 2
    }

    public interface IBlockEntitySerializable : IBlockEntity
    {
        ESerializeEntityResult SerializeToBytes(Chunk chunk, Vector3Byte blockPosition, ByteBuilder builder);
    }
}

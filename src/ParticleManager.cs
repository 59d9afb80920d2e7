/*
 * Sends particle emitter start and stop messages to players near a position and hands out emitter
 * IDs from a counter. A caller keeps the ID returned by SpawnEmitter and later passes it to
 * StopEmitter with a center and a range.
 */
using Welremex;
using Shared;
using Shared.Networking;
using UnityEngine;
using Vector3Int = Welremex.Vector3Int;

public static class ParticleManager
{
    /// <summary>
    /// Starts at 1, so 0 is never issued and stays the invalid ID that IsValid reports and
    /// StopEmitter ignores.
    /// </summary>
    private static uint nextParticleEmitterID = 1;

    /// <summary>
    /// Creates and returns a new particle emitter ID. To remove the particle emitter, call <see cref="StopEmitter(ParticleEmitterID, Vector3Int, int)"/>
    /// </summary>
    public static ParticleEmitterID SpawnEmitter(BoundsPip spawnBox, Vector3 direction, float timeoutSeconds, int playerRange, EParticleEmitterType type)
    {
        // Post-increment: the first call gets 1 and leaves the counter at 2.
        ParticleEmitterID id = new ParticleEmitterID(nextParticleEmitterID++);
        using (ByteBuilder builder = ByteBuilder.Get())
        {
            builder.Write(ClientMessageType.ParticleManager);
            // Subcommand byte after the message type. The fields that follow must keep this order
            // for the client to read them.
            builder.Write((byte)4);
            builder.WriteVariable((int)type);
            builder.WriteVariable(id.ID);
            builder.Write(spawnBox.Min);
            builder.Write(spawnBox.Max);
            builder.Write(direction);
            builder.Write(timeoutSeconds);
            // Nearby players are chosen around the spawn box center converted to Vector3Int.
            Players.SendToNearbyDrawDistance(new Vector3Int(spawnBox.Center), builder, playerRange);
        }
        return id;
    }

    public static void StopEmitter(ParticleEmitterID id, Vector3Int playerRangeCenter, int playerRange)
    {
        if (!id.IsValid)
            return;

        using (ByteBuilder builder = ByteBuilder.Get())
        {
            builder.Write(ClientMessageType.ParticleManager);
            builder.Write((byte)5);
            builder.WriteVariable(id.ID);
            Players.SendToNearbyDrawDistance(playerRangeCenter, builder, playerRange);
        }
    }

    public struct ParticleEmitterID
    {
        public uint ID;

        public ParticleEmitterID(uint iD)
        {
            ID = iD;
        }

        public bool IsValid
        {
            get { return ID != 0; }
        }
    }
}

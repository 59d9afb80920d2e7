/*
 * Batches one player's NPC updates into a single NPCUpdates message. Each Queue method appends an
 * entry through Start, which gets a pooled builder on first use and writes the message header
 * whenever the builder is empty. FlushIfNotEmpty sends the batch and resets the builder for reuse;
 * when nothing was queued, it disposes the builder and reports false.
 */
using NPC;
using Shared.Networking;
using UnityEngine;
using Welremex;
using Vector3Int = Welremex.Vector3Int;

namespace Networking
{
    // Collects one player's NPC updates of a frame into one NPCUpdates message.
    public struct NPCUpdateWriteStream
    {
        public enum EEntry : byte
        {
            PositionBasic,
            PositionFull,
            Removal,
            Ragdoll,
        }

        public Players.Player target;
        /// <summary>
        /// Start sets this on the instance it runs on, so queueing through a copy of the struct
        /// leaves the original's builder null.
        /// </summary>
        ByteBuilder builder;

        public NPCUpdateWriteStream(Players.Player target)
        {
            this.target = target;
            builder = null;
        }

        /// <summary>
        /// Every entry begins with its kind as one byte and the NPC id as a variable-length number.
        /// For example, two removals produce header, Removal, id, Removal, id in one message.
        /// </summary>
        ByteBuilder Start(EEntry entry, NPCID id)
        {
            if (builder == null)
                builder = ByteBuilder.Get();
            if (builder.Length == 0)
                builder.Write(ClientMessageType.NPCUpdates);
            builder.Write((byte)entry);
            builder.WriteVariable(id.id);
            return builder;
        }

        public void QueueNPCRagdoll(NPCID id, Vector3? force)
        {
            ByteBuilder b = Start(EEntry.Ragdoll, id);
            // A bool tells the reader whether a force vector follows.
            b.Write(force.HasValue);
            if (force.HasValue)
                b.Write(force.Value);
        }

        public void QueueNPCRemoval(NPCID id)
        {
            Start(EEntry.Removal, id);
        }

        /// <summary>
        /// The basic entry sends a block position and the XZ direction as two floats. The full
        /// entry below sends an exact position and a rotation instead.
        /// </summary>
        public void QueueNPCPositionBasic(NPCType type, NPCID id, NPCSpeed speed, Vector3Int position, Vector2 normalizedDirectionXZ)
        {
            ByteBuilder b = Start(EEntry.PositionBasic, id);
            b.WriteVariable(type.Type);
            b.Write(speed.Multiplier);
            b.Write(speed.Speed);
            b.WriteVariable(position);
            b.Write(normalizedDirectionXZ.x);
            b.Write(normalizedDirectionXZ.y);
        }

        public void QueueNPCPositionFull(NPCType type, NPCID id, NPCSpeed speed, Vector3 position, Quaternion rotation)
        {
            ByteBuilder b = Start(EEntry.PositionFull, id);
            b.WriteVariable(type.Type);
            b.Write(speed.Multiplier);
            b.Write(speed.Speed);
            b.Write(position);
            b.Write(rotation);
        }

        // Sends what was queued since the last flush. Returns false when nothing was queued: the stream is done.
        public bool FlushIfNotEmpty()
        {
            if (builder == null || builder.Length == 0)
            {
                builder?.Dispose();
                builder = null;
                return false;
            }
            NetworkWrapper.Send(builder, target);
            // Reset empties the builder, so the next Start writes a fresh header for the next
            // batch.
            builder.Reset();
            return true;
        }
    }
}

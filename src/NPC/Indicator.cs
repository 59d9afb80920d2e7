/*
 * Builds one message per call, starting with the Indicator message type and an EKind byte, then
 * sends it either to every player within NearbyRadius of a voxel or to one player. NPC messages
 * name the NPC by its id; position messages carry the float position and are routed by the voxel
 * that position falls in.
 */
using NPC;
using Shared;
using Shared.Networking;
using Welremex;

// Health bars and item icons shown over NPCs, monsters and blocks to nearby players.
public static class Indicator
{
    /// <summary>
    /// Public and mutable; every nearby send reads it at call time.
    /// </summary>
    public static int NearbyRadius = 60;

    /// <summary>
    /// Sent as a byte, so each member's value is part of the message format, and reordering the
    /// members changes it.
    /// </summary>
    enum EKind : byte
    {
        HealthNPC,
        HealthPosition,
        Cancel,
        IconNPC,
        IconPosition
    }

    static ByteBuilder Start(EKind kind)
    {
        ByteBuilder b = ByteBuilder.Get();
        b.Write(ClientMessageType.Indicator);
        b.Write((byte)kind);
        return b;
    }

    /// <summary>
    /// Icon payload: the type byte, the variable-length item type, the show time, then progress
    /// start, used and total.
    /// </summary>
    static void Write(ByteBuilder b, IndicatorState state)
    {
        b.Write((byte)state.Type);
        b.WriteVariable(state.ItemType);
        state.TimeToShowIndicator.Serialize(b);
        b.Write(state.ProgressStart);
        b.Write(state.ProgressUsed);
        b.Write(state.ProgressTotal);
    }

    static Vector3Int ToVoxel(UnityEngine.Vector3 p)
    {
        // Floors rather than casting, so -0.5 maps to voxel -1 where a cast would give 0.
        return new Vector3Int((int)System.Math.Floor(p.x), (int)System.Math.Floor(p.y), (int)System.Math.Floor(p.z));
    }

    public static void SendHealthToAllNear(NPCID id, float seconds, float fraction, Vector3Int position)
    {
        using (ByteBuilder b = Start(EKind.HealthNPC))
        {
            b.WriteVariable(id.id);
            b.Write(seconds);
            b.Write(fraction);
            Players.SendToNearby(position, b, NearbyRadius);
        }
    }

    public static void SendHealthToAllNear(UnityEngine.Vector3 position, float seconds, float fraction)
    {
        using (ByteBuilder b = Start(EKind.HealthPosition))
        {
            b.Write(position);
            b.Write(seconds);
            b.Write(fraction);
            Players.SendToNearby(ToVoxel(position), b, NearbyRadius);
        }
    }

    public static void CancelIndicatorNear(NPCID id, Vector3Int position)
    {
        using (ByteBuilder b = Start(EKind.Cancel))
        {
            b.WriteVariable(id.id);
            Players.SendToNearby(position, b, NearbyRadius);
        }
    }

    /// <summary>
    /// Unlike the other sends, this one goes to a single player and takes the id as a plain int.
    /// </summary>
    public static void SendIconIndicatorToPlayer(int id, IndicatorState state, Players.Player player)
    {
        using (ByteBuilder b = Start(EKind.IconNPC))
        {
            b.WriteVariable(id);
            Write(b, state);
            NetworkWrapper.Send(b, player);
        }
    }

    public static void SendIconIndicatorNear(UnityEngine.Vector3 position, IndicatorState state)
    {
        using (ByteBuilder b = Start(EKind.IconPosition))
        {
            b.Write(position);
            Write(b, state);
            Players.SendToNearby(ToVoxel(position), b, NearbyRadius);
        }
    }
}

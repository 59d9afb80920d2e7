/*
 * Records the source of a block change as a type tag plus an untyped payload, and resolves it to a
 * player, colony or colony group on demand. A player origin may carry a colony id, which
 * TryResolveToColony uses instead of the player's active colony.
 */
using Welremex;

/// <summary>
/// Who or what caused a block change: a player (optionally acting for a colony), a colony, or something else.
/// </summary>
public struct BlockChangeRequestOrigin
{
    public enum EType : byte
    {
        Unknown,
        Player,
        Colony,
        Misc,
        Physics
    }

    public EType Type;
    /// <summary>
    /// Holds the Player for player origins, the Colony for colony origins, and null when only a
    /// type is given.
    /// </summary>
    public object Payload;
    public ColonyID? PlayerColony;

    public BlockChangeRequestOrigin(EType type)
    {
        Type = type;
        Payload = null;
        PlayerColony = null;
    }

    public BlockChangeRequestOrigin(Players.Player player) : this(player, null) { }

    public BlockChangeRequestOrigin(Players.Player player, ColonyID? colony)
    {
        Type = EType.Player;
        Payload = player;
        PlayerColony = colony;
    }

    public BlockChangeRequestOrigin(Colony colony, object payload)
    {
        Type = EType.Colony;
        Payload = colony;
        PlayerColony = null;
    }

    public BlockChangeRequestOrigin(Colony colony) : this(colony, null) { }

    /// <summary>
    /// Tag and payload must agree: a non-Player tag always gives null here.
    /// </summary>
    public Players.Player AsPlayer => Type == EType.Player ? Payload as Players.Player : null;

    public Colony AsColony => Type == EType.Colony ? Payload as Colony : null;

    public bool TryResolveToPlayer(out Players.Player player)
    {
        player = AsPlayer;
        return player != null;
    }

    public bool TryResolveToColony(out Colony colony)
    {
        colony = AsColony;
        // A colony origin gives its own colony. A player origin looks up PlayerColony through
        // ColonyTracker when it is set and otherwise uses the player's ActiveColony; any other
        // type returns false.
        if (colony == null && AsPlayer != null)
        {
            // When an id is set, the active colony is not consulted, even if TryGet finds nothing.
            if (PlayerColony.HasValue)
                ServerManager.ColonyTracker.TryGet(PlayerColony.Value, out colony);
            else
                colony = AsPlayer.ActiveColony;
        }
        return colony != null;
    }

    public bool TryResolveToColonyGroup(out ColonyGroup group)
    {
        // Null when no colony resolves or when that colony's ColonyGroup is null.
        group = TryResolveToColony(out Colony colony) ? colony.ColonyGroup : null;
        return group != null;
    }

    /// <summary>
    /// Lets a Player or Colony be passed wherever an origin is expected; the player conversion
    /// carries no colony id.
    /// </summary>
    public static implicit operator BlockChangeRequestOrigin(Players.Player player) => new BlockChangeRequestOrigin(player);

    public static implicit operator BlockChangeRequestOrigin(Colony colony) => new BlockChangeRequestOrigin(colony);
}

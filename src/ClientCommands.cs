/*
 * Applies per-player setting changes sent by a client. The first byte picks a command, and the
 * rest of the message is read according to that command. Changes to active colony priorities are
 * followed by a recalculation of the player's active colony.
 */
using Welremex;

// Settings a client changes for its player: cheat modes, draw distance, active colony priorities.
public class ClientCommands
{
    public enum ECommand : byte
    {
        SetFlightMode,
        EnableCheats,
        DisableAchievements,
        SetDrawDistance,
        SetActiveColonyPriorities,
        ResetActiveColonyPriorities,
    }

    public void Process(ByteReader data, Players.Player player)
    {
        // Unknown command bytes go to the default case; the rest of that message is left unread.
        switch ((ECommand)data.ReadU8())
        {
            case ECommand.SetFlightMode:
                player.SetFlightMode(data.ReadBool());
                break;
            case ECommand.EnableCheats:
                player.SetCheatsEnabled();
                break;
            case ECommand.DisableAchievements:
                player.SetAchievementsDisabled();
                break;
            case ECommand.SetDrawDistance:
                player.DrawDistance = data.ReadVariableInt();
                break;
            case ECommand.SetActiveColonyPriorities:
                // The message holds a count followed by that many colony IDs, which are stored in
                // the order received.
                ColonyID[] priorities = new ColonyID[data.ReadVariableInt()];
                for (int i = 0; i < priorities.Length; i++)
                    priorities[i] = new ColonyID(data.ReadVariableInt());
                player.SetActiveColonyPriorities(priorities);
                // Recalculation runs after each change so the new priorities take effect at once.
                player.RecalculateActiveColony();
                break;
            case ECommand.ResetActiveColonyPriorities:
                player.ResetActiveColonyPriorities();
                player.RecalculateActiveColony();
                break;
            default:
                Log.WriteWarning("Unknown client command from {0}", player.Name);
                break;
        }
    }
}

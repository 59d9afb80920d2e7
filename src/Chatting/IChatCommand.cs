/*
 * Chat command handler given the player, the raw text and the split words; it returns whether it
 * took the command.
 */
using static Players;
using System.Collections.Generic;


namespace Chatting
{
    public interface IChatCommand
    {
        bool TryDoCommand(Player player, string chat, List<string> splits);
    }
}

/*
 * Sends chat text to players and handles chat lines sent by clients. Each send writes a Chat
 * message with the text and the option flags as one byte. Receive sends lines that begin with '/'
 * to CommandManager and never broadcasts them. Every other line goes back to all connected
 * players, the sender included, with the sender's name in brackets.
 */
using Shared.Networking;
using Welremex;
using Welremex.Collections;

namespace Chatting
{
    // Chat lines to and from players; a line starting with '/' runs a chat command.
    public static class Chat
    {
        public static void Send(Players.Player player, string message, EChatSendOptions options = EChatSendOptions.Default)
        {
            if ((options & EChatSendOptions.LogUnity) != 0)
                Log.Write("Chat to {0}: {1}", player.Name, message);
            using (ByteBuilder builder = ByteBuilder.Get())
            {
                // The order on the wire is message type, text, then the option flags as one byte.
                builder.Write(ClientMessageType.Chat);
                builder.Write(message);
                builder.Write((byte)options);
                NetworkWrapper.Send(builder, player);
            }
        }

        public static void Send(StructList<Players.Player> players, string message, EChatSendOptions options = EChatSendOptions.Default)
        {
            for (int i = 0; i < players.Count; i++)
                Send(players[i], message, options);
        }

        public static void SendToConnected(string message, EChatSendOptions options = EChatSendOptions.Default)
        {
            SendToConnectedBut(null, message, options);
        }

        /// <summary>
        /// A null exception excludes nobody, which is how SendToConnected reaches every connected
        /// player.
        /// </summary>
        public static void SendToConnectedBut(Players.Player exception, string message, EChatSendOptions options = EChatSendOptions.Default)
        {
            // The line is logged once here. The flag is cleared for the sends to each player so it
            // is not logged again once per player.
            if ((options & EChatSendOptions.LogUnity) != 0)
                Log.Write("Chat: {0}", message);
            var connected = Players.ConnectedPlayers;
            for (int i = 0; i < connected.Count; i++)
            {
                if (connected[i] != exception)
                    Send(connected[i], message, options & ~EChatSendOptions.LogUnity);
            }
        }

        public static void Receive(Players.Player player, ByteReader data)
        {
            string message = data.ReadString();
            // Command lines are logged and answered only to the sender; an unrecognised one gets
            // "Unknown command" back.
            if (message.StartsWith("/"))
            {
                Log.Write("{0} ran {1}", player.Name, message);
                if (!CommandManager.TryRunCommand(player, message))
                    Send(player, "Unknown command: " + message);
                return;
            }
            SendToConnected("[" + player.Name + "]: " + message);
        }
    }
}

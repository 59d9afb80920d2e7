using Chatting;
using Welremex;

namespace Networking
{
    // Remote console: a packet holding a command line, run as a chat command of the local client.
    public static class RCONHandler
    {
        public static void ProcessIncoming(ByteReader reader, Players.Player client)
        {
            string command = reader.ReadString();
            Log.Write("RCON: {0}", command);
            if (client != null && !CommandManager.TryRunCommand(client, command))
                Chat.Send(client, "Unknown command: " + command);
        }
    }
}

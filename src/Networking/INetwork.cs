using Welremex;

namespace Networking
{
    // A transport: hands received messages to the main thread and sends to a connected player.
    public interface INetwork
    {
        void Send(byte[] data, int length, Players.Player player, bool bypassMeta);
        EMessageResult TryGetMessage(out Players.Player player, out ByteBuilder data);
        void OnUpdate();
        void Disconnect(Players.PlayerID id);
        void Close();
    }

    // Message: process it; Garbage: nothing to process, keep polling; None: no more messages now.
    public enum EMessageResult
    {
        None,
        Message,
        Garbage,
    }
}

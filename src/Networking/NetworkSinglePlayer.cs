/*
 * Connects the singleplayer player when constructed and moves whole messages between the two
 * queues. Once Disconnect or Close clears Client, no more messages are read and sends to players
 * are dropped.
 */
using System;
using System.Collections.Concurrent;
using Welremex;

namespace Networking
{
    // In-process transport for singleplayer: the game client in this process enqueues to ToServer and reads ToClient.
    public class NetworkSinglePlayer : INetwork
    {
        public readonly ConcurrentQueue<byte[]> ToServer = new ConcurrentQueue<byte[]>();
        public readonly ConcurrentQueue<byte[]> ToClient = new ConcurrentQueue<byte[]>();

        public Players.Player Client { get; private set; }

        public NetworkSinglePlayer()
        {
            Client = Players.Connect(Players.GetSingleplayerID());
        }

        public EMessageResult TryGetMessage(out Players.Player player, out ByteBuilder data)
        {
            player = null;
            data = null;
            // With no client, the check stops before dequeuing, so any messages stay in ToServer.
            if (Client == null || !ToServer.TryDequeue(out byte[] message))
                return EMessageResult.None;
            player = Client;
            // Copies the message into a pooled builder, so the caller receives a ByteBuilder as
            // the interface requires.
            data = ByteBuilder.Get();
            data.SetLength(message.Length);
            Buffer.BlockCopy(message, 0, data.Array, 0, message.Length);
            return EMessageResult.Message;
        }

        public void Send(byte[] data, int length, Players.Player player, bool bypassMeta)
        {
            if (player == Client)
                ToClient.Enqueue(data.AsSpan(0, length).ToArray());
        }

        public void OnUpdate()
        {
        }

        public void Disconnect(Players.PlayerID id)
        {
            // Only a matching ID clears the client; any other ID is ignored.
            if (Client != null && Client.ID == id)
                Client = null;
        }

        public void Close()
        {
            Client = null;
        }
    }
}

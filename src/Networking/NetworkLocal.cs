/*
 * Serves local clients over TCP. A background thread accepts connections and starts a read thread
 * and a write thread for each one. Read threads turn length-prefixed frames into events on a
 * shared queue, and TryGetMessage turns those events into players and messages on the polling
 * thread. Sends are framed on the caller's thread and queued per connection for its write thread.
 * Disconnect and Close mark a connection closed and complete its outgoing queue, so the write
 * thread drains the queue and closes the socket.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Shared.Networking;
using Welremex;

namespace Networking
{
    // LocalHost transport: TCP on 127.0.0.1; each message is a 4-byte little-endian length, then the bytes.
    public class NetworkLocal : INetwork
    {
        /// <summary>
        /// Shared between the polling thread and the connection's own threads. Player is set when
        /// the Accepted event is handled in TryGetMessage.
        /// </summary>
        class Connection
        {
            public TcpClient Socket;
            public Players.Player Player;
            /// <summary>
            /// Set when the server ends the connection itself, so the later Closed event does not
            /// disconnect the player a second time and late messages are dropped.
            /// </summary>
            public bool Closed;
            /// <summary>
            /// Holds frames waiting for the write thread. CompleteAdding ends the write thread's
            /// consuming loop once the queue is drained.
            /// </summary>
            public readonly BlockingCollection<byte[]> Outgoing = new BlockingCollection<byte[]>();
        }

        enum EEvent { Accepted, Message, Closed }

        readonly TcpListener listener;
        /// <summary>
        /// Filled by the accept and read threads and drained only by TryGetMessage, so player
        /// connects and disconnects happen on the polling thread.
        /// </summary>
        readonly ConcurrentQueue<(EEvent kind, Connection connection, ByteBuilder data)> events = new ConcurrentQueue<(EEvent, Connection, ByteBuilder)>();
        /// <summary>
        /// Keyed by the short player ID, and holds only connections that have not been disconnected
        /// by the server.
        /// </summary>
        readonly ConcurrentDictionary<Players.PlayerIDShort, Connection> connections = new ConcurrentDictionary<Players.PlayerIDShort, Connection>();

        // The player of the latest accepted connection.
        public Players.Player Client { get; private set; }

        public NetworkLocal()
        {
            listener = new TcpListener(IPAddress.Loopback, ServerManager.HostingSettings.Port);
            listener.Start();
            Log.Write("Listening for LocalHost connections on {0}", listener.LocalEndpoint);
            new Thread(AcceptLoop) { IsBackground = true, Name = "NetworkLocal accept" }.Start();
        }

        void AcceptLoop()
        {
            try
            {
                while (true)
                {
                    // Blocks until a client connects. Stopping the listener in Close makes this
                    // throw, which ends the loop.
                    Connection connection = new Connection { Socket = listener.AcceptTcpClient() };
                    connection.Socket.NoDelay = true;
                    events.Enqueue((EEvent.Accepted, connection, null));
                    new Thread(() => ReadLoop(connection)) { IsBackground = true, Name = "NetworkLocal read" }.Start();
                    new Thread(() => WriteLoop(connection)) { IsBackground = true, Name = "NetworkLocal write" }.Start();
                }
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException || e is InvalidOperationException)
            {
                // listener stopped
            }
        }

        void ReadLoop(Connection connection)
        {
            try
            {
                Stream stream = connection.Socket.GetStream();
                byte[] head = new byte[4];
                while (true)
                {
                    // A stream that ends, whether mid-frame or between frames, throws
                    // EndOfStreamException, an IOException, which ends the loop.
                    stream.ReadExactly(head, 0, 4);
                    int length = BinaryPrimitives.ReadInt32LittleEndian(head);
                    // A negative length ends the connection just as a closed socket does.
                    if (length < 0)
                        break;
                    ByteBuilder data = ByteBuilder.Get();
                    // Sizing the builder to the payload lets the bytes be read straight into its
                    // array. For example, a header of 10 reads 10 bytes and counts 14 bytes
                    // received.
                    data.SetLength(length);
                    stream.ReadExactly(data.Array, 0, length);
                    Interlocked.Add(ref NetworkStatistics.BytesReceived, length + 4);
                    events.Enqueue((EEvent.Message, connection, data));
                }
            }
            catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException || e is InvalidOperationException)
            {
                // connection ended
            }
            // Reached after a break or a caught error, so the end of reading is reported to the
            // polling thread.
            events.Enqueue((EEvent.Closed, connection, null));
        }

        void WriteLoop(Connection connection)
        {
            try
            {
                Stream stream = connection.Socket.GetStream();
                foreach (byte[] frame in connection.Outgoing.GetConsumingEnumerable())
                {
                    stream.Write(frame, 0, frame.Length);
                    Interlocked.Add(ref NetworkStatistics.BytesSent, frame.Length);
                    Interlocked.Increment(ref NetworkStatistics.PacketsSent);
                }
            }
            catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException || e is InvalidOperationException)
            {
                // connection ended
            }
            // Closing the socket also ends this connection's read thread, which then queues the
            // Closed event.
            connection.Socket.Close();
        }

        public EMessageResult TryGetMessage(out Players.Player player, out ByteBuilder data)
        {
            player = null;
            data = null;
            if (!events.TryDequeue(out var e))
                return EMessageResult.None;

            switch (e.kind)
            {
                case EEvent.Accepted:
                    // The host's own client comes back as the singleplayer player; a second one at the same time gets a fresh ID.
                    Players.PlayerID id = Players.GetSingleplayerID();
                    // If the singleplayer ID already has a live connection, a fresh internal ID is
                    // claimed instead.
                    e.connection.Player = Players.Connect(connections.ContainsKey(id.ID) ? Players.ClaimInternalID() : id);
                    connections[e.connection.Player.ID.ID] = e.connection;
                    Client = e.connection.Player;
                    return EMessageResult.Garbage;
                case EEvent.Closed:
                    // Skipped when Disconnect or Close already marked the connection, since the
                    // server itself started that ending.
                    if (!e.connection.Closed)
                    {
                        Log.Write("LocalHost connection of {0} closed", e.connection.Player.Name);
                        ServerManager.Disconnect(e.connection.Player);
                    }
                    return EMessageResult.Garbage;
                default:
                    // Messages read before the close was noticed are dropped, and their builders
                    // are disposed here because no caller receives them.
                    if (e.connection.Closed)
                    {
                        e.data.Dispose();
                        return EMessageResult.Garbage;
                    }
                    player = e.connection.Player;
                    data = e.data;
                    return EMessageResult.Message;
            }
        }

        public void Send(byte[] data, int length, Players.Player player, bool bypassMeta)
        {
            // Players without a live connection are skipped silently.
            if (!connections.TryGetValue(player.ID.ID, out Connection connection))
                return;
            // For example, 100 payload bytes become a 104-byte frame whose first four bytes hold
            // 100. The prepared statistics count 100, and the write thread later counts 104 as
            // sent.
            byte[] frame = new byte[length + 4];
            BinaryPrimitives.WriteInt32LittleEndian(frame, length);
            Buffer.BlockCopy(data, 0, frame, 4, length);
            Interlocked.Add(ref NetworkStatistics.PreparedPacketSize, length);
            Interlocked.Increment(ref NetworkStatistics.PreparedPacketCount);
            try
            {
                // Add throws InvalidOperationException once Disconnect or Close has called
                // CompleteAdding.
                connection.Outgoing.Add(frame);
            }
            catch (InvalidOperationException)
            {
                // already closing
            }
        }

        public void OnUpdate()
        {
        }

        // Sends what is queued, then closes the socket.
        public void Disconnect(Players.PlayerID id)
        {
            // Removing the connection first makes Send drop any further data for this player.
            if (!connections.TryRemove(id.ID, out Connection connection))
                return;
            connection.Closed = true;
            // Frames already queued are still written before the write thread closes the socket.
            connection.Outgoing.CompleteAdding();
        }

        public void Close()
        {
            listener.Stop();
            foreach (Connection connection in connections.Values)
            {
                connection.Closed = true;
                connection.Outgoing.CompleteAdding();
            }
            // The write threads still drain their queues and close their sockets after the map is
            // cleared.
            connections.Clear();
        }
    }
}

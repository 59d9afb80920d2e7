// Stands in for the game client: connects to the LocalHost server on 127.0.0.1, sends the messages named on
// its command line (each one length-prefixed frame: 4-byte little-endian length, then what a ByteBuilder wrote)
// and prints the type and length of each message it receives.
using System;
using System.Buffers.Binary;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Shared.Networking;
using Welremex;
using Vector3Int = Welremex.Vector3Int;

public static class Program
{
    const string Usage = "usage: Client <port> [message ...] where a message is a ServerMessageType name, optionally with :argument\n" +
        "  SetName:<name>  Chat:<text>  RequestLocale:<locale>  RCONPacket:<command>  ReceiveHeartBeat:<seconds>\n" +
        "  SetPauseRequest:<true|false>  TakePlayerDamage:<amount>  UpdatePlayerPosition:<x,y,z>  RequestChunks:<x,y,z>[;<x,y,z>...]\n" +
        "  any other name is sent with no body (RequestLoadingData, RequestWorld, ClientDisconnect ...); wait:<seconds> pauses.\n" +
        "  After the last message it listens 2 seconds more, then closes.";

    public static int Main(string[] args)
    {
        if (args.Length == 0 || !int.TryParse(args[0], out int port))
        {
            Console.Error.WriteLine(Usage);
            return 2;
        }
        using TcpClient client = new TcpClient();
        client.Connect("127.0.0.1", port);
        client.NoDelay = true;
        NetworkStream stream = client.GetStream();
        Console.WriteLine("connected to 127.0.0.1:{0}", port);
        new Thread(() => Receive(stream)) { IsBackground = true }.Start();

        for (int i = 1; i < args.Length; i++)
        {
            int colon = args[i].IndexOf(':');
            string name = colon < 0 ? args[i] : args[i].Substring(0, colon);
            string argument = colon < 0 ? null : args[i].Substring(colon + 1);
            if (name == "wait")
            {
                Thread.Sleep(TimeSpan.FromSeconds(double.Parse(argument, CultureInfo.InvariantCulture)));
                continue;
            }
            using (ByteBuilder builder = ByteBuilder.Get())
            {
                ServerMessageType type = Enum.Parse<ServerMessageType>(name);
                builder.Write(type);
                WriteBody(builder, type, argument);
                byte[] head = new byte[4];
                BinaryPrimitives.WriteInt32LittleEndian(head, builder.Length);
                stream.Write(head, 0, 4);
                stream.Write(builder.Array, 0, builder.Length);
                Console.WriteLine("-> {0} ({1} bytes)", type, builder.Length);
            }
        }
        Thread.Sleep(2000);
        return 0;
    }

    static void WriteBody(ByteBuilder b, ServerMessageType type, string argument)
    {
        switch (type)
        {
            case ServerMessageType.SetName:
            case ServerMessageType.Chat:
            case ServerMessageType.RequestLocale:
            case ServerMessageType.RCONPacket:
                b.Write(argument ?? "");
                break;
            case ServerMessageType.ReceiveHeartBeat:
                b.Write(double.Parse(argument ?? "0", CultureInfo.InvariantCulture));
                break;
            case ServerMessageType.SetPauseRequest:
                b.Write(bool.Parse(argument ?? "true"));
                break;
            case ServerMessageType.TakePlayerDamage:
                b.Write(float.Parse(argument ?? "0", CultureInfo.InvariantCulture));
                break;
            case ServerMessageType.UpdatePlayerPosition:
                b.Write(ParseVector(argument).Vector);
                b.WriteVariable(0u);
                b.WriteVariable(0u);
                b.WriteVariable(0u);
                b.Write(false); // no color
                b.Write(false); // standing = camera
                break;
            case ServerMessageType.RequestChunks:
                string[] positions = (argument ?? "0,0,0").Split(';');
                b.WriteVariable(positions.Length);
                foreach (string position in positions)
                    b.WriteVariable(ParseVector(position));
                break;
        }
    }

    static Vector3Int ParseVector(string text)
    {
        string[] parts = (text ?? "0,0,0").Split(',');
        return new Vector3Int(int.Parse(parts[0]), int.Parse(parts[1]), int.Parse(parts[2]));
    }

    static void Receive(Stream stream)
    {
        byte[] head = new byte[4];
        try
        {
            while (true)
            {
                stream.ReadExactly(head, 0, 4);
                byte[] message = new byte[BinaryPrimitives.ReadInt32LittleEndian(head)];
                stream.ReadExactly(message, 0, message.Length);
                using (ByteReader reader = ByteReader.Get(message, 0, message.Length))
                    Console.WriteLine("<- {0} ({1} bytes)", reader.ReadClientMessageType(), message.Length);
            }
        }
        catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is EndOfStreamException)
        {
            Console.WriteLine("connection closed");
        }
    }
}

// Stands in for the game client: connects to the LocalHost server on 127.0.0.1, sends the messages named on
// its command line (each one length-prefixed frame: 4-byte little-endian length, then what a ByteBuilder wrote)
// in the layout the server's handlers read, and prints what comes back, decoded where a reply shows a job's
// result (the layouts are those of the server code that writes them); other replies print as type and length.
// It holds no game logic.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Shared;
using Shared.Networking;
using UnityEngine;
using Welremex;
using Vector3Int = Welremex.Vector3Int;

public static class Program
{
    const string Usage = "usage: Client <port> [message ...] where a message is a ServerMessageType name, optionally with :argument\n" +
        "  (x,y,z is a block position; types are item indices; [ ] is optional; wait:<seconds> pauses)\n" +
        "  SetName:<name>  Chat:<text>  RCONPacket:<command>  RequestLocale:<locale>  RequestNetworkUI:<menu>  SetNetworkUI:<tooltip>\n" +
        "  ReceiveHeartBeat:<seconds>  SetPauseRequest:<true|false>  TakePlayerDamage:<amount>  UpdatePlayerPosition:<x,y,z floats>\n" +
        "  RequestChunks:<x,y,z>[;<x,y,z>...]  ClientFileTableDifference:<id>[,<id>...]  RequestNPCName:<npc>  SetSelectedResearch:<index>\n" +
        "  ChangeBlock:x,y,z,<old>,<new>[,click options]    (slot=0 and sel=<new> unless given)\n" +
        "  PlayerClicked:<Left|Right|Hover>,<block,x,y,z[,typeHit] | npc,<id> | miss>[,click options]\n" +
        "    click options: sel=<type> slot=<n> build=<type> consumed=<Not|TriggeredUI|...|Reserved> source=<FirstPerson|TopDown>\n" +
        "    side=<VoxelSide> rot=<VoxelSide, default xPlus> hold=true cooldown=true dist=<f> collider=<n>\n" +
        "  SelectionMade:MakeArea,<job>,x1,y1,z1,x2,y2,z2[,<colony>]  SelectionMade:AreaDeletion,<area id>\n" +
        "  SelectionMade:MakeAreaWithSubArgument,<job>,x1,y1,z1,x2,y2,z2,<colony|->,<json>\n" +
        "  OnInventorySelectionChanged:<slot>,<old type>,<new type>  PlayerItemAction:<Swap|ToStockpile|FromStockpile|Trash>,<idx>,<idx2|amount>[,<type>]\n" +
        "  ReceiveClientCommand:<SetFlightMode,<bool> | EnableCheats | DisableAchievements | SetDrawDistance,<n>\n" +
        "    | SetActiveColonyPriorities,<colony>... | ResetActiveColonyPriorities>\n" +
        "  PlayerNetworkUIAction:<button>[,<json>]  ReceiveChangedNetworkUIStorage:<menu>[,<json>]\n" +
        "  SelectedTypePopup:<type>[,<json>]  SelectedTypePopupCancel[:<json>]  NotificationAction:<Dismiss,<index> | DismissAll>\n" +
        "  MakePointRecipe:<meal type>,<count>  RequestToolshopData:[<tool type>,<minimum>...]  TopdownCommandToolClick:x1,y1,z1,x2,y2,z2\n" +
        "  LimitsAction:<npc type>,<config index>[,<recipe>,<limit; below 0 none>]\n" +
        "  RequestStatistics:x,y,z,<period>[,<config>]  ProjectileHit:<held type>,<block,<x,y,z floats> | npc,<id> | player,<id>>\n" +
        "  AutoCrafterAddToQueue:x,y,z,<recipe>,<count>  AutoCrafterRequestUpdate|CancelQueue|TakeToHotbar|TakeToStockpile:x,y,z\n" +
        "  BlueprintCreationRequest:<name>,<colony>,x1,y1,z1,x2,y2,z2  BlueprintRequestEdges|RequestString|Delete:<id>\n" +
        "  BlueprintPlacementRequest:<id>,<colony>,x1,y1,z1,x2,y2,z2[,<rotation VoxelSide>[,<flipX>[,<flipZ>]]]\n" +
        "  BlueprintImportString:<base64, as ExportBlueprintReply prints it>\n" +
        "  any message:@<field>[,<field>...] writes raw fields instead, each u8:|bool:|u16:|i32:|f32:|vi:|vu:|vl:|s:|v3:x;y;z|vv3:x;y;z <value>\n" +
        "  any other name is sent with no body (RequestLoadingData, RequestWorld, RequestServerTickFull, OnPlayerDeath, ClientDisconnect ...).\n" +
        "  After the last message it listens 2 seconds more, then closes.";

    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    static readonly object printLock = new object();

    public static int Main(string[] args)
    {
        if (args.Length > 0 && args[0] == "convert")
            return WorldConversion.Run(args);
        if (args.Length == 0 || !int.TryParse(args[0], out int port))
        {
            Console.Error.WriteLine(Usage);
            return 2;
        }
        // Every message is built before connecting, so a wrong one stops the run before anything is sent.
        var messages = new List<(string name, byte[] bytes, double wait)>();
        for (int i = 1; i < args.Length; i++)
        {
            int colon = args[i].IndexOf(':');
            string name = colon < 0 ? args[i] : args[i].Substring(0, colon);
            string argument = colon < 0 ? null : args[i].Substring(colon + 1);
            try
            {
                if (name == "wait")
                {
                    messages.Add((name, null, double.Parse(argument ?? "", Inv)));
                    continue;
                }
                if (!Enum.TryParse(name, out ServerMessageType type) || !Enum.IsDefined(type))
                    throw new ArgumentException("no such message");
                using (ByteBuilder builder = ByteBuilder.Get())
                {
                    builder.Write(type);
                    if (argument != null && argument.StartsWith("@"))
                        WriteRaw(builder, argument.Substring(1));
                    else if (Writers.TryGetValue(type, out var write))
                        write(builder, new Args(argument));
                    messages.Add((type.ToString(), builder.ToArray(), 0));
                }
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException || e is IndexOutOfRangeException)
            {
                Console.Error.WriteLine("{0}: {1} (run without arguments for the usage)", args[i], e.Message);
                return 2;
            }
        }

        using TcpClient client = new TcpClient();
        client.Connect("127.0.0.1", port);
        client.NoDelay = true;
        NetworkStream stream = client.GetStream();
        Console.WriteLine("connected to 127.0.0.1:{0}", port);
        new Thread(() => Receive(stream)) { IsBackground = true }.Start();
        foreach (var (name, bytes, wait) in messages)
        {
            if (bytes == null)
            {
                Thread.Sleep(TimeSpan.FromSeconds(wait));
                continue;
            }
            byte[] head = new byte[4];
            BinaryPrimitives.WriteInt32LittleEndian(head, bytes.Length);
            stream.Write(head, 0, 4);
            stream.Write(bytes, 0, bytes.Length);
            lock (printLock)
                Console.WriteLine("-> {0} ({1} bytes)", name, bytes.Length);
        }
        Thread.Sleep(2000);
        lock (printLock)
            FlushFolds();
        return 0;
    }

    // The argument of a message: comma-separated values, of which key=value ones are named options.
    class Args
    {
        public readonly string Raw;
        public readonly string[] P;
        public readonly Dictionary<string, string> N = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public Args(string raw)
        {
            Raw = raw ?? "";
            var positional = new List<string>();
            foreach (string token in Raw.Split(','))
            {
                int eq = token.IndexOf('=');
                if (eq > 0 && token.Substring(0, eq).All(char.IsLetter))
                    N[token.Substring(0, eq)] = token.Substring(eq + 1);
                else
                    positional.Add(token);
            }
            P = positional.ToArray();
        }

        public string S(int i, string def = null) => i < P.Length && P[i] != "" ? P[i] : def ?? throw new ArgumentException("missing argument " + (i + 1) + " in '" + Raw + "'");
        public int I(int i, int? def = null) => i < P.Length && P[i] != "" ? int.Parse(P[i], Inv) : def ?? int.Parse(S(i), Inv);
        public ushort U(int i, ushort? def = null) => (ushort)I(i, def);
        public float F(int i) => float.Parse(S(i), Inv);
        public bool B(int i, bool def = false) => i < P.Length ? bool.Parse(P[i]) : def;
        public Vector3Int V(int i) => new Vector3Int(I(i), I(i + 1), I(i + 2));
        public Vector3 VF(int i) => new Vector3(F(i), F(i + 1), F(i + 2));
        // The text after the n-th comma (JSON may hold commas), or def.
        public string Rest(int n, string def) { string[] s = Raw.Split(',', n + 1); return s.Length > n && s[n] != "" ? s[n] : def; }
        public T E<T>(int i) where T : struct, Enum => Enum.Parse<T>(S(i), true);
        public T NE<T>(string key, T def) where T : struct, Enum => N.TryGetValue(key, out string v) ? Enum.Parse<T>(v, true) : def;
        public int NI(string key, int def) => N.TryGetValue(key, out string v) ? int.Parse(v, Inv) : def;
    }

    static readonly Dictionary<ServerMessageType, Action<ByteBuilder, Args>> Writers = new Dictionary<ServerMessageType, Action<ByteBuilder, Args>>
    {
        [ServerMessageType.RCONPacket] = (b, a) => b.Write(a.Raw),
        [ServerMessageType.Chat] = (b, a) => b.Write(a.Raw),
        [ServerMessageType.SetName] = (b, a) => b.Write(a.Raw),
        [ServerMessageType.RequestLocale] = (b, a) => b.Write(a.Raw),
        [ServerMessageType.RequestNetworkUI] = (b, a) => b.Write(a.Raw),
        [ServerMessageType.SetNetworkUI] = (b, a) => b.Write(a.Raw),
        [ServerMessageType.ReceiveHeartBeat] = (b, a) => b.Write(double.Parse(a.S(0, "0"), Inv)),
        [ServerMessageType.SetPauseRequest] = (b, a) => b.Write(a.B(0, true)),
        [ServerMessageType.TakePlayerDamage] = (b, a) => b.Write(a.F(0)),
        [ServerMessageType.RequestNPCName] = (b, a) => b.WriteVariable(a.I(0)),
        [ServerMessageType.SetSelectedResearch] = (b, a) => b.WriteVariable(a.I(0)),
        [ServerMessageType.UpdatePlayerPosition] = (b, a) =>
        {
            b.Write(a.VF(0));
            b.WriteVariable(0u);
            b.WriteVariable(0u);
            b.WriteVariable(0u);
            b.Write(false); // no color
            b.Write(false); // standing = camera
        },
        [ServerMessageType.RequestChunks] = (b, a) =>
        {
            string[] positions = (a.Raw == "" ? "0,0,0" : a.Raw).Split(';');
            b.WriteVariable(positions.Length);
            foreach (string position in positions)
                b.WriteVariable(new Args(position).V(0));
        },
        [ServerMessageType.ClientFileTableDifference] = (b, a) =>
        {
            b.WriteVariable(a.P.Length);
            for (int i = 0; i < a.P.Length; i++)
                b.WriteVariable(a.I(i));
        },
        // ClientCommands.Process: u8 command, then its arguments.
        [ServerMessageType.ReceiveClientCommand] = (b, a) =>
        {
            ClientCommands.ECommand command = a.E<ClientCommands.ECommand>(0);
            b.Write((byte)command);
            if (command == ClientCommands.ECommand.SetFlightMode)
                b.Write(a.B(1, true));
            else if (command == ClientCommands.ECommand.SetDrawDistance)
                b.WriteVariable(a.I(1));
            else if (command == ClientCommands.ECommand.SetActiveColonyPriorities)
            {
                b.WriteVariable(a.P.Length - 1);
                for (int i = 1; i < a.P.Length; i++)
                    b.WriteVariable(a.I(i));
            }
        },
        // ModLoader.OnTryChangeBlockData.ResetToClient: var position, var u16 old, var u16 new, then the click.
        [ServerMessageType.ChangeBlock] = (b, a) =>
        {
            b.WriteVariable(a.V(0));
            b.WriteVariable(a.U(3));
            b.WriteVariable(a.U(4));
            WriteClick(b, a, PlayerClickedData.EClickType.Left, BlockHit(a.V(0), a.U(3), a.U(4)), a.U(4), a.U(4));
        },
        [ServerMessageType.PlayerClicked] = (b, a) =>
        {
            PlayerClickedData.EClickType clickType = a.E<PlayerClickedData.EClickType>(0);
            switch (a.S(1).ToLowerInvariant())
            {
                case "block":
                    WriteClick(b, a, clickType, BlockHit(a.V(2), a.U(5, 0), 0), 0, 0);
                    break;
                case "npc":
                    var npcHit = PlayerClickedData.PoolGet<PlayerClickedData.NPCHit>();
                    npcHit.NPCID = new NPC.NPCID(a.I(2));
                    WriteClick(b, a, clickType, npcHit, 0, 0);
                    break;
                default:
                    WriteClick(b, a, clickType, null, 0, 0);
                    break;
            }
        },
        // NetworkWrapper.ProcessSelection: u16 selection type, its fields, then (for areas) bool + var colony.
        [ServerMessageType.SelectionMade] = (b, a) =>
        {
            Areas.SelectionType type = a.E<Areas.SelectionType>(0);
            b.Write((ushort)type);
            if (type == Areas.SelectionType.AreaDeletion)
            {
                b.WriteVariable(a.I(1));
                return;
            }
            b.Write(a.S(1));
            if (type == Areas.SelectionType.MakeAreaWithSubArgument)
                b.Write(a.Rest(9, "{}"));
            b.Write(a.V(2));
            b.Write(a.V(5));
            string colony = a.S(8, "-");
            b.Write(colony != "-");
            if (colony != "-")
                b.WriteVariable(int.Parse(colony, Inv));
        },
        [ServerMessageType.OnInventorySelectionChanged] = (b, a) =>
        {
            b.WriteVariable(a.I(0));
            b.WriteVariable(a.U(1));
            b.WriteVariable(a.U(2));
        },
        // Shared.ItemManagementAction: u8 action, var index, var index2 or amount, var u16 type.
        [ServerMessageType.PlayerItemAction] = (b, a) =>
        {
            b.Write((byte)a.E<ItemManagementAction.EAction>(0));
            b.WriteVariable(a.I(1));
            b.WriteVariable(a.I(2));
            b.WriteVariable(a.U(3, 0));
        },
        [ServerMessageType.PlayerNetworkUIAction] = (b, a) =>
        {
            b.Write(a.Raw.Split(',')[0]);
            b.Write(a.Rest(1, "{}"));
        },
        [ServerMessageType.ReceiveChangedNetworkUIStorage] = (b, a) =>
        {
            b.Write(a.Raw.Split(',')[0]);
            b.Write(a.Rest(1, "{}"));
        },
        [ServerMessageType.SelectedTypePopup] = (b, a) =>
        {
            b.Write(a.U(0));
            b.Write(a.Rest(1, "{}"));
        },
        [ServerMessageType.SelectedTypePopupCancel] = (b, a) => b.Write(a.Raw == "" ? "{}" : a.Raw),
        // StatisticsManager.ProcessRequest: var (skipped), position, optional config string, var period.
        [ServerMessageType.RequestStatistics] = (b, a) =>
        {
            b.WriteVariable(0);
            b.Write(a.V(0));
            b.WriteOptionalString(a.S(4, "-") == "-" ? null : a.S(4));
            b.WriteVariable(a.I(3));
        },
        [ServerMessageType.NotificationAction] = (b, a) =>
        {
            var action = a.E<Notifications.NotificationManager.EAction>(0);
            b.Write((byte)action);
            if (action == Notifications.NotificationManager.EAction.Dismiss)
                b.WriteVariable(a.I(1));
        },
        // PlayerProjectiles.HandleProjectileHit: var u16 held type, var hit type, s8 x3 direction, then the hit.
        [ServerMessageType.ProjectileHit] = (b, a) =>
        {
            b.WriteVariable(a.U(0));
            var hitType = a.E<BlockEntities.Implementations.PlayerProjectiles.EWeaponHitType>(1);
            b.WriteVariable((int)hitType);
            b.Write((sbyte)0);
            b.Write((sbyte)0);
            b.Write((sbyte)127);
            if (hitType == BlockEntities.Implementations.PlayerProjectiles.EWeaponHitType.Block)
                b.Write(a.VF(2));
            else
                b.WriteVariable(a.I(2));
        },
        // ColonyGroup.ProcessPointRecipe: var u16 meal type, var count
        [ServerMessageType.MakePointRecipe] = (b, a) =>
        {
            b.WriteVariable(a.U(0));
            b.WriteVariable(a.I(1));
        },
        // ColonyGroup.ProcessRequestToolMinimums: var count, then (var u16 tool type, var minimum) pairs
        [ServerMessageType.RequestToolshopData] = (b, a) =>
        {
            b.WriteVariable(a.P.Length / 2);
            for (int i = 0; i + 1 < a.P.Length; i += 2)
            {
                b.WriteVariable(a.U(i));
                b.WriteVariable(a.I(i + 1));
            }
        },
        // JobConfigManager.ProcessAction: bool set, var u16 NPC type, var u16 config index, when set var recipe key and var limit
        [ServerMessageType.LimitsAction] = (b, a) =>
        {
            b.Write(a.P.Length > 2);
            b.WriteVariable(a.U(0));
            b.WriteVariable(a.U(1));
            if (a.P.Length > 2)
            {
                b.WriteVariable((uint)a.I(2));
                b.WriteVariable(a.I(3));
            }
        },
        // CommandToolManager.OnReceiveTopDownRequest: the clicked box, start and end
        [ServerMessageType.TopdownCommandToolClick] = (b, a) =>
        {
            b.Write(a.V(0));
            b.Write(a.V(3));
        },
        [ServerMessageType.AutoCrafterAddToQueue] = (b, a) =>
        {
            b.WriteVariable(a.V(0));
            b.WriteVariable((uint)a.I(3));
            b.WriteVariable(a.I(4));
        },
        [ServerMessageType.AutoCrafterTakeToHotbar] = (b, a) => b.WriteVariable(a.V(0)),
        [ServerMessageType.AutoCrafterTakeToStockpile] = (b, a) => b.WriteVariable(a.V(0)),
        [ServerMessageType.AutoCrafterRequestUpdate] = (b, a) => b.WriteVariable(a.V(0)),
        [ServerMessageType.AutoCrafterCancelQueue] = (b, a) => b.WriteVariable(a.V(0)),
        [ServerMessageType.BlueprintCreationRequest] = (b, a) =>
        {
            b.Write(a.S(0));
            b.WriteVariable(a.I(1));
            b.WriteVariable(a.V(2));
            b.WriteVariable(a.V(5));
        },
        [ServerMessageType.BlueprintPlacementRequest] = (b, a) =>
        {
            b.WriteVariable(a.I(0));
            b.WriteVariable(a.I(1));
            b.WriteVariable(a.V(2));
            b.WriteVariable(a.V(5));
            b.Write((byte)(a.P.Length > 8 ? a.E<VoxelSide>(8) : VoxelSide.xPlus));
            b.Write(a.B(9));
            b.Write(a.B(10));
        },
        [ServerMessageType.BlueprintRequestEdges] = (b, a) => b.WriteVariable(a.I(0)),
        [ServerMessageType.BlueprintRequestString] = (b, a) => b.WriteVariable(a.I(0)),
        [ServerMessageType.BlueprintDelete] = (b, a) => b.WriteVariable(a.I(0)),
        // Blueprint.TryDeserialiseImport reads the export bytes to the end of the message.
        [ServerMessageType.BlueprintImportString] = (b, a) =>
        {
            foreach (byte x in Convert.FromBase64String(a.Raw))
                b.Write(x);
        },
    };

    static PlayerClickedData.VoxelHit BlockHit(Vector3Int position, ushort typeHit, ushort typeBuild)
    {
        var hit = PlayerClickedData.PoolGet<PlayerClickedData.VoxelHit>();
        hit.SetData(0f, position, VoxelSide.yPlus, typeHit, 0, typeBuild);
        return hit;
    }

    // PlayerClickedData as the game client fills it, written by the server's own PlayerClickedData.WriteTo.
    static void WriteClick(ByteBuilder b, Args a, PlayerClickedData.EClickType clickType, PlayerClickedData.BaseHitData hit, ushort selected, ushort build)
    {
        PlayerClickedData click = new PlayerClickedData();
        if (hit is PlayerClickedData.VoxelHit voxel)
        {
            voxel.SideHit = a.NE("side", voxel.SideHit);
            voxel.TypeColliderIndexHit = a.NI("collider", 0);
        }
        if (hit != null)
            hit.DistanceToHit = float.Parse(a.N.GetValueOrDefault("dist", "2"), Inv);
        click.SetHit(hit);
        click.PlayerAimDirection = new Vector3(0f, 0f, 1f);
        click.ClickType = clickType;
        click.TypeSelected = (ushort)a.NI("sel", selected);
        click.InventoryIndexSelected = (sbyte)a.NI("slot", 0);
        click.TypeToBuild = (ushort)a.NI("build", build);
        click.ConsumedType = a.NE("consumed", PlayerClickedData.EConsumedType.Not);
        click.ClickSource = a.NE("source", PlayerClickedData.EClickSource.FirstPerson);
        click.RotationTool = a.NE("rot", VoxelSide.xPlus);
        click.IsHoldingButton = bool.Parse(a.N.GetValueOrDefault("hold", "false"));
        click.OnBuildCooldown = bool.Parse(a.N.GetValueOrDefault("cooldown", "false"));
        click.WriteTo(b);
    }

    static void WriteRaw(ByteBuilder b, string fields)
    {
        foreach (string field in fields.Split(','))
        {
            int colon = field.IndexOf(':');
            string kind = field.Substring(0, colon), v = field.Substring(colon + 1);
            Args vector = new Args(v.Replace(';', ','));
            switch (kind)
            {
                case "u8": b.Write(byte.Parse(v, Inv)); break;
                case "bool": b.Write(bool.Parse(v)); break;
                case "u16": b.Write(ushort.Parse(v, Inv)); break;
                case "i32": b.Write(int.Parse(v, Inv)); break;
                case "f32": b.Write(float.Parse(v, Inv)); break;
                case "vi": b.WriteVariable(int.Parse(v, Inv)); break;
                case "vu": b.WriteVariable(uint.Parse(v, Inv)); break;
                case "vl": b.WriteVariable(long.Parse(v, Inv)); break;
                case "s": b.Write(v); break;
                case "v3": b.Write(vector.V(0)); break;
                case "vv3": b.WriteVariable(vector.V(0)); break;
                default: throw new ArgumentException("unknown raw field kind " + kind);
            }
        }
    }

    // ---- what comes back ----

    static string F(float f) => f.ToString("0.###", Inv);
    static string F(Vector3 v) => "(" + F(v.x) + ", " + F(v.y) + ", " + F(v.z) + ")";
    // (var u16 type, amount) pairs; the amount is a var uint (Inventory, Stockpile) or a var int (InventoryItem.Amount as written elsewhere).
    static string Items(ByteReader r, int count, bool signed = false) => count == 0 ? "-" : string.Join(" ", Enumerable.Range(0, count).Select(_ => r.ReadVariableUShort() + "x" + (signed ? r.ReadVariableInt() : r.ReadVariableUInt())));
    static string Skip(ByteReader r) { r.ReadAsStream(); return ""; }
    static string Repeat(ByteReader r, Func<ByteReader, string> one) => string.Join(" ", Enumerable.Range(0, r.ReadVariableInt()).Select(_ => one(r)));
    static string Json(ByteReader r) => r.ReadString();

    // Clip names by index, from the AudioCollections table (AudioManager.LoadAudioFiles).
    static Dictionary<uint, string> clipNames = new Dictionary<uint, string>();
    static string Clip(ByteReader r) { uint index = r.ReadVariableUInt(); return clipNames.TryGetValue(index, out string n) ? n : "#" + index; }

    // Colony.GetFullBytes
    static string ColonyBytes(ByteReader r) => "colony " + r.ReadVariableInt() + " (group " + r.ReadVariableInt() + ") \"" + r.ReadString() + "\" followers " + r.ReadVariableInt()
        + " banners [" + Repeat(r, x => x.ReadVariableVector3Int().ToString()) + "]";

    static readonly Dictionary<ClientMessageType, Func<ByteReader, string>> Decoders = new Dictionary<ClientMessageType, Func<ByteReader, string>>
    {
        // Chat.Send: text, u8 options
        [ClientMessageType.Chat] = r => r.ReadString() + (r.ReadU8() is byte options && options != 0 ? " (options " + options + ")" : ""),
        // Player.SendStockpileInventory: 8 slots and the dragged item (Inventory.GetBytes), then the stockpile.
        [ClientMessageType.InventoryContent] = r =>
        {
            var slots = Enumerable.Range(0, Inventory.INVENTORY_SIZE).Select(i => (i, type: r.ReadVariableUShort(), amount: r.ReadVariableUInt())).ToList();
            string text = "slots " + string.Join(" ", slots.Select(s => s.i + ":" + (s.amount == 0 ? "-" : s.type + "x" + s.amount)));
            text += " | dragged " + (r.ReadVariableUShort() is ushort dragged && r.ReadVariableUInt() is uint amount && amount != 0 ? dragged + "x" + amount : "-");
            return text + " | stockpile " + Items(r, (int)r.ReadVariableUInt());
        },
        [ClientMessageType.SendChangeBlock] = r => r.ReadVariableVector3Int() + " type " + r.ReadVariableUShort(),
        [ClientMessageType.HealthStatus] = r => F(r.ReadF32()) + "/" + F(r.ReadF32()),
        [ClientMessageType.CheatState] = r => "achievementsDisabled " + r.ReadBool() + " cheats " + r.ReadBool() + " flight " + r.ReadBool(),
        [ClientMessageType.ServerTimeFull] = r => "ms " + r.ReadVariableLong() + " lastDelta " + r.ReadVariableInt() + " deltaMax " + r.ReadVariableInt() + " goalSpeed " + F(r.ReadF32()),
        [ClientMessageType.Teleport] = r => F(r.ReadVector3Single()),
        // Player.UpdatePosition
        [ClientMessageType.UpdatePlayerMovement] = r => "player " + r.ReadVariableInt() + " npcType " + r.ReadU16() + " at " + F(r.ReadVector3Single())
            + " rot " + r.ReadVariableUInt() + "," + r.ReadVariableUInt() + "," + r.ReadVariableUInt()
            + (r.ReadBool() ? " vehicle " + r.ReadVariableUShort() : "") + (r.ReadBool() ? " color " + r.ReadU8() + "," + r.ReadU8() + "," + r.ReadU8() : ""),
        // ServerManager (none: 0) / Colony.SendFullOnBecomingActive
        [ClientMessageType.SetActiveColony] = r => r.ReadVariableInt() == 0 ? "none" : ColonyBytes(r) + " threat " + F(r.ReadF32()),
        [ClientMessageType.Notifications] = r => "n=" + Repeat(r, x => "[" + x.ReadString() + " " + x.ReadString() + "]"),
        [ClientMessageType.NetworkMenu] = Json,
        [ClientMessageType.NetworkTooltip] = r => r.ReadString() + " " + Json(r),
        [ClientMessageType.ResponseNPCName] = r => "npc " + r.ReadVariableInt() + " \"" + r.ReadString() + "\"",
        [ClientMessageType.NPCSetName] = r => "npc " + r.ReadVariableInt() + " \"" + r.ReadString() + "\"",
        [ClientMessageType.OtherPlayerSetName] = r => "player " + r.ReadVariableInt() + " \"" + r.ReadString() + "\"",
        // AreaJobTracker.SendData
        [ClientMessageType.SendAreaHighlights] = r =>
        {
            string holding = string.Join(",", Enumerable.Range(0, (int)r.ReadVariableUInt()).Select(_ => r.ReadVariableUShort()));
            int n = (int)r.ReadVariableUInt();
            string areas = string.Join(" ", Enumerable.Range(0, n).Select(_ => "[area " + r.ReadVariableInt() + " " + r.ReadVariableVector3Int() + "-" + r.ReadVariableVector3Int()
                + " mesh " + r.ReadU8() + " type " + r.ReadU8() + " limitsUI " + r.ReadBool() + " npcType " + r.ReadVariableInt() + " overlap " + r.ReadU8() + "/" + r.ReadU8() + "]"));
            return "showWhileHolding [" + holding + "] areas=" + n + " " + areas;
        },
        // BlueprintTracker.SendAvailableBlueprints
        [ClientMessageType.ListAvailableBlueprints] = r => "n=" + Repeat(r, x => "[" + x.ReadVariableInt() + " \"" + x.ReadString() + "\" size " + x.ReadVariableVector3Int()
            + " by " + (x.ReadOptionalString() ?? "-") + " colony " + x.ReadVariableInt() + " made at game time " + TimeSpan.FromTicks(x.ReadS64()) + "]"),
        [ClientMessageType.ExportBlueprintReply] = DecodeExport,
        // BlueprintTracker.GatherEdgesPacket: edges, each after a true, until a false.
        [ClientMessageType.ShowBluePrint] = r =>
        {
            int id = r.ReadVariableInt(), edges = 0;
            for (; r.ReadBool(); edges++)
            {
                r.ReadVariableVector3Int();
                r.ReadVariableVector3Int();
                r.ReadU8();
            }
            return "blueprint " + id + " edges " + edges;
        },
        // StatisticsManager.ProcessRequestInstance: packet type, then SharedStatisticsData.Serialize (times, then each graph).
        [ClientMessageType.HandleStatistics] = r =>
        {
            string text = "packet " + r.ReadVariableInt() + " intervalMS " + r.ReadVariableInt();
            var times = new Shared.Stats.GraphItem();
            times.Deserialize(r);
            return text + " times " + times.SampleCount + " samples (sum " + times.GetSum() + ") graphs " + Repeat(r, x =>
            {
                string name = (Shared.Stats.EGraphType)x.ReadVariableInt() + ":" + x.ReadVariableUShort();
                var graph = new Shared.Stats.GraphItem();
                graph.Deserialize(x);
                return name + " " + graph.SampleCount + " samples (sum " + graph.GetSum() + ")";
            });
        },
        // AchievementGathering: item type -> total
        [ClientMessageType.ReceiveExtraStats] = r => Repeat(r, x => "[type " + x.ReadVariableUShort() + " total " + x.ReadVariableInt() + "]"),
        [ClientMessageType.RemoteVariableTransmission] = DecodeVariable,
        // SignText.SendText / SendClearText
        [ClientMessageType.SignText] = r => r.ReadVariableVector3Int() + " " + (r.ReadOptionalString() is string text ? "\"" + text + "\" " + Json(r) : "cleared" + (r.AtEnd ? "" : " " + Json(r))),
        [ClientMessageType.TriggerTopdownMode] = r => r.ReadVariableVector3Int().ToString(),
        // AutocrafterInstance.SendMenuTo
        [ClientMessageType.AutocrafterMenu] = r => "colony " + r.ReadVariableInt() + " progressMS " + r.ReadVariableInt() + " at " + r.ReadVariableVector3Int() + " now " + r.ReadVariableLong()
            + " queue [" + Repeat(r, x => { var q = BlockEntities.Implementations.AutocrafterTracker.QueuedRecipe.FromBytes(x); return q.Recipe.Index + "x" + q.Count; })
            + "] results [" + Items(r, r.ReadVariableInt(), true) + "] recipes [" + Repeat(r, x => x.ReadVariableUInt().ToString()) + "] delayMS " + r.ReadVariableInt(),
        [ClientMessageType.AudioCollections] = r =>
        {
            using (ByteReader json = r.ReadCompressed())
            {
                var mapping = JsonConvert.DeserializeObject<Shared.Packets.AudioMapping>(json.ReadString());
                clipNames = (mapping.AudioNameMapping ?? new Dictionary<string, uint>()).ToDictionary(p => p.Value, p => p.Key);
                return clipNames.Count + " collections: " + string.Join(" ", clipNames.Values.OrderBy(n => n));
            }
        },
        // AudioManager.SendPlayPacket / SendPlayLoopPacket / SendStopPacket
        [ClientMessageType.PlayAudioClip] = r => F(r.ReadVector3Single()) + " clip " + Clip(r) + " id " + r.ReadVariableUInt(),
        [ClientMessageType.PlayLoopingAudioClip] = r => F(r.ReadVector3Single()) + " clip " + Clip(r) + " id " + r.ReadVariableUInt() + " startMS " + r.ReadVariableInt() + " lengthMS " + r.ReadVariableInt(),
        [ClientMessageType.StopAudioClip] = r => "id " + r.ReadVariableUInt(),
        // ParticleManager.SpawnEmitter (4) / StopEmitter (5)
        [ClientMessageType.ParticleManager] = r => r.ReadU8() == 4
            ? "spawn emitter type " + r.ReadVariableInt() + " id " + r.ReadVariableUInt() + " box " + F(r.ReadVector3Single()) + "-" + F(r.ReadVector3Single()) + " dir " + F(r.ReadVector3Single()) + " timeout " + F(r.ReadF32())
            : "stop emitter id " + r.ReadVariableUInt(),
        // ServerManager.SendParticleTrail (0, 1), SendExplosionEffect (2), SendDirectionalExplosionEffect (3)
        [ClientMessageType.SendCubeParticleEffect] = r => r.ReadU8() switch
        {
            0 => "trail " + F(r.ReadVector3Single()) + " to " + F(r.ReadVector3Single()) + " fade " + F(r.ReadF32()),
            1 => "trail " + F(r.ReadVector3Single()) + " to npc " + r.ReadVariableInt() + " fade " + F(r.ReadF32()),
            2 => "explosion " + F(r.ReadVector3Single()) + " strength " + F(r.ReadF32()) + " radius " + F(r.ReadF32()) + " smoke " + F(r.ReadF32()) + " size " + F(r.ReadF32()),
            byte kind => kind != 3 ? "effect " + kind : "directional explosion " + F(r.ReadVector3Single()) + " bounds " + F(r.ReadVector3Single()) + "-" + F(r.ReadVector3Single())
                + " rot " + F(r.ReadF32()) + "," + F(r.ReadF32()) + "," + F(r.ReadF32()) + "," + F(r.ReadF32()) + " dir " + F(r.ReadVector3Single()) + " source " + F(r.ReadVector3Single())
                + " strength " + F(r.ReadF32()) + " smoke " + F(r.ReadF32()) + " size " + F(r.ReadF32()),
        },
        [ClientMessageType.SendForce] = r => F(r.ReadVector3Single()),
        // Indicator: health of an NPC or at a position, a cancel, an icon over an NPC or at a position (state kind, item type)
        [ClientMessageType.Indicator] = r => r.ReadU8() switch
        {
            0 => "health npc " + r.ReadVariableInt() + " for " + F(r.ReadF32()) + "s at " + F(r.ReadF32()),
            1 => "health at " + F(r.ReadVector3Single()) + " for " + F(r.ReadF32()) + "s at " + F(r.ReadF32()),
            2 => "cancel npc " + r.ReadVariableInt(),
            byte kind => (kind == 3 ? "icon npc " + r.ReadVariableInt() : "icon at " + F(r.ReadVector3Single())) + " kind " + r.ReadU8() + " item " + r.ReadVariableUShort() + Skip(r),
        },
        // AnimationManager.SetAnimationState
        [(ClientMessageType)76] = r => "animation " + r.ReadVariableVector3Int() + " type " + r.ReadVariableUShort()
            + (r.ReadBool() ? " layer " + r.ReadVariableInt() + " progress " + F(r.ReadF32()) : "") + " animating " + r.ReadBool() + " looping " + r.ReadBool() + " timeLeft " + F(r.ReadF32()),
        // World.SendData, Players.SendNames, TimeCycle.SendHeartBeat
        [ClientMessageType.WorldData] = r => "\"" + r.ReadString() + "\" spawn " + r.ReadVector3Int() + " rotation " + F(r.ReadVector3Single()) + " game time " + TimeSpan.FromTicks(r.ReadS64()),
        [ClientMessageType.PlayerNames] = r => string.Join(" ", Enumerable.Range(0, int.MaxValue).TakeWhile(_ => !r.AtEnd).Select(_ => r.ReadVariableInt() + ":" + r.ReadString())),
        [ClientMessageType.TimeOfDay] = r => "client time " + r.ReadF64() + " game time " + TimeSpan.FromTicks(r.ReadS64()) + " scale " + F(r.ReadF32()),
        [ClientMessageType.LocaleData] = r => r.ReadString() + " " + r.ReadVariableInt() + " sentences" + Skip(r),
        [ClientMessageType.FileTable] = r => r.ReadVariableInt() + " files" + Skip(r),
        [ClientMessageType.FileTableContent] = r => "file " + r.ReadVariableInt() + Skip(r),
    };

    // Variables: 8 colonies (Player.SendColonies), 9 recipes (RecipeStorage), 10 the active group's recipe state,
    // 11 researchables and 12 the group's research state (ScienceManager), 13 tool minimums (ColonyGroup), 14 recipe
    // limits (JobConfigManager).
    static string DecodeVariable(ByteReader r)
    {
        int id = r.ReadVariableInt();
        switch (id)
        {
            case 8:
                string groups = Repeat(r, x => "[group " + x.ReadVariableInt() + " colonies " + x.ReadVariableInt() + " owners " + Repeat(x, y => y.ReadVariableInt().ToString())
                    + " points " + x.ReadS64() + " sanctified " + x.ReadVariableInt() + " difficulty " + x.ReadString() + "]");
                return "8 colonies: groups " + groups + " | " + Repeat(r, x => "[" + ColonyBytes(x) + "]") + " | active " + r.ReadVariableInt();
            case 9:
                return "9 recipes: n=" + Repeat(r, x => "[" + x.ReadVariableUInt() + " \"" + x.ReadString() + "\" " + F(x.ReadF32()) + "s " + Items(x, x.ReadVariableInt(), true)
                    + " -> " + Repeat(x, y => y.ReadVariableUShort() + "x" + y.ReadVariableInt() + "@" + F(y.ReadF32())) + "]");
            case 10:
                return "10 recipe colony group " + r.ReadVariableInt();
            case 11:
                return "11 researchables: n=" + Repeat(r, x => x.ReadString() + "x" + x.ReadVariableInt());
            case 12:
                return "12 research selected " + r.ReadVariableInt() + " progress " + r.ReadVariableInt() + " completed [" + Repeat(r, x => x.ReadVariableInt().ToString()) + "]";
            case 13:
                return "13 tool minimums: " + Repeat(r, x => "[type " + x.ReadVariableUShort() + " min " + x.ReadVariableInt() + " stock " + x.ReadVariableInt() + "]");
            case 14:
                return "14 limits: group " + r.ReadVariableInt() + " npcType " + r.ReadVariableUShort() + " config " + r.ReadVariableUShort()
                    + " recipes " + Repeat(r, x => "[" + x.ReadVariableUInt() + " limit " + x.ReadVariableInt() + "]");
            default:
                return id + " (not decoded)";
        }
    }

    // Blueprint.SerialiseToExport after the id: s32 length, "pip", var version, then Brotli of the contents.
    static string DecodeExport(ByteReader r)
    {
        int id = r.ReadVariableInt();
        using (MemoryStream rest = new MemoryStream())
        {
            r.ReadAsStream().CopyTo(rest);
            byte[] export = rest.ToArray();
            string text = "blueprint " + id + " (" + export.Length + " bytes)";
            using (ByteReader head = ByteReader.Get(export, 4, export.Length - 4))
            {
                if (head.ReadU8() != 'p' || head.ReadU8() != 'i' || head.ReadU8() != 'p')
                    return text + " without the pip mark";
                text += " version " + head.ReadVariableInt();
                using (BrotliStream brotli = new BrotliStream(head.ReadAsStream(), CompressionMode.Decompress))
                using (ByteReader c = ByteReader.Get(brotli))
                {
                    text += " \"" + c.ReadStringUTF8C() + "\" by " + c.ReadStringUTF8C() + " size " + c.ReadVariableVector3Int();
                    c.ReadString();
                    c.ReadString();
                    text += " palette [" + string.Join(" ", Enumerable.Range(0, c.ReadVariableInt()).Select(_ => c.ReadStringUTF8C())) + "]";
                }
            }
            return text + "\n   import with BlueprintImportString:" + Convert.ToBase64String(export);
        }
    }

    // Server time ticks and NPC updates come every frame: they are folded into one line per run.
    static int ticks, tickMS;
    static float tickSpeedMin, tickSpeedMax;
    static int npcMessages;
    static readonly int[] npcEntries = new int[4];
    static readonly HashSet<int> npcIDs = new HashSet<int>();

    static void FlushFolds()
    {
        if (ticks > 0)
            Console.WriteLine("<- ServerTimeTick x{0}: {1} ms at speed {2}", ticks, tickMS, F(tickSpeedMin) + (tickSpeedMax != tickSpeedMin ? "-" + F(tickSpeedMax) : ""));
        if (npcMessages > 0)
            Console.WriteLine("<- NPCUpdates x{0}: {1} NPCs; basic {2} full {3} removal {4} ragdoll {5}", npcMessages, npcIDs.Count, npcEntries[0], npcEntries[1], npcEntries[2], npcEntries[3]);
        ticks = tickMS = npcMessages = 0;
        Array.Clear(npcEntries);
        npcIDs.Clear();
    }

    // Networking.NPCUpdateWriteStream: entries of (u8 kind, var id, fields) to the end.
    static void FoldNPCUpdates(ByteReader r)
    {
        npcMessages++;
        while (!r.AtEnd)
        {
            byte kind = r.ReadU8();
            npcIDs.Add(r.ReadVariableInt());
            npcEntries[System.Math.Min((int)kind, 3)]++;
            if (kind == 0)
            {
                r.ReadVariableUShort();
                r.ReadF32();
                r.ReadF32();
                r.ReadVariableVector3Int();
                r.ReadF32();
                r.ReadF32();
            }
            else if (kind == 1)
            {
                r.ReadVariableUShort();
                for (int i = 0; i < 9; i++)
                    r.ReadF32();
            }
            else if (kind == 3 && r.ReadBool())
                r.ReadVector3Single();
        }
    }

    static void Print(byte[] message)
    {
        using (ByteReader reader = ByteReader.Get(message, 0, message.Length))
        {
            ClientMessageType type = reader.ReadClientMessageType();
            if (type == ClientMessageType.ServerTimeTick)
            {
                int delta = reader.ReadVariableInt();
                float speed = reader.ReadF32();
                tickSpeedMin = ticks == 0 ? speed : System.Math.Min(tickSpeedMin, speed);
                tickSpeedMax = ticks == 0 ? speed : System.Math.Max(tickSpeedMax, speed);
                ticks++;
                tickMS += delta;
                if (ticks == 300)
                    FlushFolds();
                return;
            }
            if (type == ClientMessageType.NPCUpdates)
            {
                FoldNPCUpdates(reader);
                return;
            }
            FlushFolds();
            string name = Enum.IsDefined(type) ? type.ToString() : ((ushort)type).ToString();
            if (!Decoders.TryGetValue(type, out var decode))
            {
                Console.WriteLine("<- {0} ({1} bytes)", name, message.Length);
                return;
            }
            string text;
            try
            {
                text = decode(reader) + (reader.AtEnd ? "" : " (+ bytes not decoded)");
            }
            catch (Exception e)
            {
                text = "(" + message.Length + " bytes, not in the layout decoded here: " + e.GetType().Name + ")";
            }
            Console.WriteLine("<- {0}: {1}", name, text);
        }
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
                lock (printLock)
                    Print(message);
            }
        }
        catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is EndOfStreamException)
        {
            lock (printLock)
            {
                FlushFolds();
                Console.WriteLine("connection closed");
            }
        }
    }
}

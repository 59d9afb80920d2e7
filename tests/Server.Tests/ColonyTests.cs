/*
 * Runs the real server on a local port and plays a client over TCP, framing each message through
 * StartTests. The first test joins a new world, founds a colony through the banner menus, recruits
 * twice, then restarts the server on the saved world. It then checks that the same colony comes
 * back active with both NPCs and that a fuse chain the client builds sets off its bomb. A second
 * test calls the landmark filter directly on native collections. Tests in the "server runs"
 * collection are not run in parallel by xUnit.
 */
using System;
using System.IO;
using System.Net.Sockets;
using AI;
using Newtonsoft.Json.Linq;
using Shared;
using Shared.Networking;
using Welremex;
using Welremex.Collections.Native;
using Xunit;

[Collection("server runs")]
public class ColonyTests
{
    /// <summary>
    /// A frame starts with the message type, then whatever the body callback writes.
    /// </summary>
    static void Send(Stream stream, ServerMessageType type, Action<ByteBuilder> body = null)
    {
        using (var b = ByteBuilder.Get())
        {
            b.Write(type);
            body?.Invoke(b);
            StartTests.WriteFrame(stream, b);
        }
    }

    // Reads messages until one of type comes; returns it for the caller to read on.
    static ByteReader Expect(Stream stream, ClientMessageType type)
    {
        // The loop has no limit of its own; only the 20-second read timeout that Join sets on the
        // stream ends a wait for a type that never comes.
        while (true)
        {
            ByteReader reader = StartTests.ReadFrame(stream);
            if (reader.ReadClientMessageType() == type)
                return reader;
            // Readers for other messages are disposed here, while the matching one is left for the
            // caller to dispose.
            reader.Dispose();
        }
    }

    /// <summary>
    /// The reply's storage is the state of the menu that opens next, and it is what the following
    /// button press must send back.
    /// </summary>
    static JObject PushButton(Stream stream, string button, JObject storage)
    {
        Send(stream, ServerMessageType.PlayerNetworkUIAction, b => { b.Write(button); b.Write(storage.ToString()); });
        using (ByteReader reader = Expect(stream, ClientMessageType.NetworkMenu))
            return (JObject)JObject.Parse(reader.ReadString())["storage"];
    }

    // Connects as Alice; returns the colony that becomes active, 0 if none does before the world data is followed by the time.
    static int Join(TcpClient client, out Stream stream, out Vector3Int spawn)
    {
        stream = client.GetStream();
        // A read that blocks for 20 seconds throws, so a silent server fails the test instead of
        // hanging it.
        stream.ReadTimeout = 20000;
        Send(stream, ServerMessageType.SetName, b => b.Write("Alice"));
        Send(stream, ServerMessageType.RequestWorld);
        using (ByteReader reader = Expect(stream, ClientMessageType.WorldData))
        {
            // The string ahead of the spawn position is read only to step past it.
            reader.ReadString();
            spawn = reader.ReadVector3Int();
        }
        // The frames after WorldData decide the answer: SetActiveColony gives its colony id, and
        // ServerTimeFull arriving first gives 0.
        while (true)
        {
            using (ByteReader reader = StartTests.ReadFrame(stream))
            {
                ClientMessageType type = reader.ReadClientMessageType();
                if (type == ClientMessageType.SetActiveColony)
                    return reader.ReadVariableInt();
                if (type == ClientMessageType.ServerTimeFull)
                    return 0;
            }
        }
    }

    // A click on the block at position; hotbar slot -1 is the banner tool's, which also places without taking from the inventory.
    static void WriteClick(ByteBuilder b, PlayerClickedData.EClickType type, Vector3Int position, ushort typeHit, ushort selected, sbyte slot = -1)
    {
        var click = PlayerClickedData.PoolGet();
        click.InventoryIndexSelected = slot;
        click.ClickType = type;
        click.TypeSelected = selected;
        var hit = PlayerClickedData.PoolGet<PlayerClickedData.VoxelHit>();
        // The hit is reported on the top face (yPlus) of position.
        hit.SetData(2f, position, VoxelSide.yPlus, typeHit, 0, selected);
        click.SetHit(hit);
        click.WriteTo(b);
    }

    [Fact]
    public void AFoundedColonyAndItsRecruitsAreTheReturningPlayersAfterARestart()
    {
        string work = StartTests.MakeWorkFolder(out int port);
        try
        {
            int colony = 0;
            StartTests.Run(work, () =>
            {
                using (var client = new TcpClient("127.0.0.1", port))
                {
                    // A new player in a new world must have no active colony yet.
                    Assert.Equal(0, Join(client, out Stream stream, out Vector3Int spawn));
                    // the banner tool (hotbar slot -1) used on the block under the spawn
                    Send(stream, ServerMessageType.PlayerClicked, b => WriteClick(b, PlayerClickedData.EClickType.Right, spawn.Add(0, -1, 0), 1, 0));
                    JObject storage;
                    using (ByteReader reader = Expect(stream, ClientMessageType.NetworkMenu))
                        storage = (JObject)JObject.Parse(reader.ReadString())["storage"];
                    Assert.Equal("bannerplacement", (string)storage["identifier"]);
                    storage = PushButton(stream, "bannerplacement.newcolony", storage);
                    Assert.Equal("colonystartsettings", (string)storage["identifier"]);
                    // Sent directly rather than through PushButton, because the reply awaited here
                    // is SetActiveColony, not a menu.
                    Send(stream, ServerMessageType.PlayerNetworkUIAction, b => { b.Write("colonystartsettings.start.normal"); b.Write(storage.ToString()); });
                    using (ByteReader reader = Expect(stream, ClientMessageType.SetActiveColony))
                        colony = reader.ReadVariableInt();
                    Assert.NotEqual(0, colony);
                    // Two recruits, which the second run's log must report as "Loaded 2 NPCs".
                    for (int i = 0; i < 2; i++)
                        PushButton(stream, "colonyrecruitment.recruit", new JObject { ["identifier"] = "colonyrecruitment" });
                }
                System.Threading.Thread.Sleep(500);
            }, true, "colonyworld", "42");

            System.Collections.Generic.Dictionary<string, int> types;
            // Item ids are read from the saved world database, since ChangeBlock and clicks carry
            // numeric types and not names.
            using (var db = new Saving.WorldDB(System.IO.Path.Combine(work, "gamedata/savegames/colonyworld/world.sqlite3")))
                types = db.ExtractItemMapping();
            string log = StartTests.Run(work, () =>
            {
                using (var client = new TcpClient("127.0.0.1", port))
                {
                    // Getting the same id back shows that the colony and its active selection were
                    // saved.
                    Assert.Equal(colony, Join(client, out Stream stream, out Vector3Int spawn));
                    // a fuse chain in the air lit with the bomb lighter climbs one step through the high fuse and sets off its bomb
                    Vector3Int start = spawn.Add(2, 4, 2);
                    // The steps run one block east, then one east and one up onto the high fuse,
                    // then one more east to the bomb.
                    var chain = new[] { (start, "bombfuseblock"), (start.Add(1, 0, 0), "bombfuseblock"), (start.Add(2, 1, 0), "bombfusehigh"), (start.Add(3, 1, 0), "bombearly") };
                    foreach (var (position, type) in chain)
                        Send(stream, ServerMessageType.ChangeBlock, b => { b.WriteVariable(position); b.WriteVariable((ushort)0); b.WriteVariable((ushort)types[type]); WriteClick(b, PlayerClickedData.EClickType.Left, position, 0, (ushort)types[type]); });
                    Send(stream, ServerMessageType.PlayerClicked, b => WriteClick(b, PlayerClickedData.EClickType.Right, start, (ushort)types["bombfuseblock"], (ushort)types["bombfuse"], 0));
                    while (true)
                    {
                        using (ByteReader reader = Expect(stream, ClientMessageType.SendCubeParticleEffect))
                        {
                            // Only effects whose first byte is 2 are checked; other
                            // SendCubeParticleEffect messages are skipped and the wait goes on.
                            if (reader.ReadU8() == 2)
                            {
                                // The effect must be at the bomb, the last entry of the chain.
                                Assert.Equal(chain[3].Item1.Vector, reader.ReadVector3Single());
                                break;
                            }
                        }
                    }
                }
            }, true, "colonyworld");
            // The log of the second run shows that the colony and both recruits were loaded back
            // from the save.
            Assert.Contains("Loaded 1 colony groups with 1 colonies", log);
            Assert.Contains("Loaded 2 NPCs", log);
        }
        finally
        {
            // The work folder is deleted whether or not the test passed.
            Directory.Delete(work, true);
        }
    }

    [Fact]
    public void LandmarkFilterFindsTheShopBesideItsStandCell()
    {
        var shops = new BlockEntities.Helpers.InstanceTracker<string>(4);
        var chunk = new Vector3Int(16, 0, 32);
        // The shop is at (20, 5, 40), which is (4, 5, 8) relative to the chunk at (16, 0, 32).
        shops.TryAdd(new Vector3Int(20, 5, 40), "shop");
        var plausible = new UnsafeNativeSortedList<ushort, PlausibleLandmark, LandmarkSorter, UnsafePersistentAllocator>(4);
        try
        {
            // as the pathing adds them: keyed by the stand cell, the shop is one cell beside it
            foreach (var landmark in new[] { new LandmarkConnection(new Vector3Byte(3, 5, 8), new Vector3Byte(4, 5, 8), default), new LandmarkConnection(new Vector3Byte(9, 5, 8), new Vector3Byte(10, 5, 8), default) })
                plausible.Add((ushort)landmark.Start.Index, new PlausibleLandmark { Landmark = landmark });
            // The colony is null and the filter accepts only the value "shop", so only the
            // landmark beside the tracked shop should remain.
            shops.FilterLandmarks(chunk, null, ref plausible, (colony, shop) => shop == "shop");
            Assert.Equal(1, plausible.Count);
            // Converting the kept location back gives (4, 5, 8) + (16, 0, 32) = (20, 5, 40), the
            // shop's position.
            Assert.Equal(new Vector3Int(20, 5, 40), plausible.GetValueAtIndex(0).Landmark.Location.ToWorld(chunk));
        }
        finally
        {
            // The native list is not released by the garbage collector, so it is disposed in
            // finally even when an assert fails.
            plausible.Dispose();
        }
    }
}

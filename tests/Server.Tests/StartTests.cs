/*
 * Runs the built server as its own dotnet process inside a throwaway copy of gamedata, then checks
 * what it logs, saves and sends. MakeWorkFolder builds that copy and picks a port. Run starts the
 * process and reads stdout until the listening line, runs an optional callback, optionally sends
 * SIGTERM, and then gathers the remaining stdout and stderr and asserts a clean exit. ReadSave
 * opens the world and chunk databases so runs can be compared, and WriteFrame/ReadFrame give the
 * client test length-prefixed framing. Each test deletes its work folder in finally.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;
using Saving;
using Welremex;
using Xunit;

/// <summary>
/// Runs the server program as a user does: `Server <world> [seed]` from a folder holding gamedata/, then SIGTERM.
/// </summary>
[Collection("server runs")]
public class StartTests
{
    internal static string MakeWorkFolder() => MakeWorkFolder(out _);

    internal static string MakeWorkFolder(out int port)
    {
        string root = AppContext.BaseDirectory;
        // Climbs up from the test output folder, one parent at a time, until it reaches the folder
        // holding Server.sln, whose gamedata is copied below.
        while (!File.Exists(Path.Combine(root, "Server.sln")))
            root = Path.GetDirectoryName(root);
        string work = Path.Combine(Path.GetTempPath(), "servertest-" + Guid.NewGuid().ToString("N"));
        foreach (string file in Directory.GetFiles(Path.Combine(root, "gamedata"), "*", SearchOption.AllDirectories))
        {
            string relative = Path.GetRelativePath(root, file);
            // This is a substring test on the relative path, so any file under a savegames folder
            // is left out and every run starts with no saved worlds.
            if (relative.Contains("savegames"))
                continue;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(work, relative)));
            File.Copy(file, Path.Combine(work, relative));
        }
        // Port 0 makes the OS pick a free loopback port. The listener is stopped again so the
        // server can bind that port once it reads it from hostingsettings.json.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        File.WriteAllText(Path.Combine(work, "gamedata/settings/hostingsettings.json"), "{ \"Port\": " + port + " }");
        return work;
    }

    static string RunUntilListening(string work, params string[] args) => RunWhileListening(work, null, args);

    static string RunWhileListening(string work, Action whileListening, params string[] args) => Run(work, whileListening, true, args);

    /// <summary>
    /// Starts the server; once it listens runs whileListening, then sends SIGTERM when stop, else waits for it to quit by itself.
    /// </summary>
    internal static string Run(string work, Action whileListening, bool stop, params string[] args)
    {
        // The working directory is the work folder, so the server's relative gamedata paths
        // resolve to the copy and not the repository.
        var info = new ProcessStartInfo("dotnet") { WorkingDirectory = work, RedirectStandardOutput = true, RedirectStandardError = true };
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Server.dll"));
        foreach (string arg in args)
            info.ArgumentList.Add(arg);
        using (Process server = Process.Start(info))
        {
            var errors = new System.Text.StringBuilder();
            // Stderr is read asynchronously on another thread, so the builder is locked both here
            // and where it is appended to the log.
            server.ErrorDataReceived += (s, e) => { lock (errors) errors.AppendLine(e.Data); };
            server.BeginErrorReadLine();
            var log = new System.Text.StringBuilder();
            string line;
            // A null line means stdout closed before the listening line appeared. The callback and
            // SIGTERM are then skipped, and the assertion below fails with the log gathered so
            // far.
            while ((line = server.StandardOutput.ReadLine()) != null)
            {
                log.AppendLine(line);
                if (line.Contains("Listening for LocalHost connections"))
                    break;
            }
            if (line != null)
            {
                try
                {
                    whileListening?.Invoke();
                }
                finally
                {
                    // This sits in finally so the server is still sent SIGTERM when the callback
                    // throws, and the process does not keep running.
                    if (stop)
                        Process.Start("kill", "-TERM " + server.Id).WaitForExit();
                }
                // ReadToEnd returns only once the server closes stdout. With stop false, the
                // server must quit by itself, as the probe mod does with QueueKill.
                log.Append(server.StandardOutput.ReadToEnd());
            }
            // After 60 s the process is killed. exited then stays false, so the assertion fails
            // and does not hang.
            bool exited = server.WaitForExit(60000);
            if (!exited)
                server.Kill();
            server.WaitForExit();
            lock (errors) log.Append(errors);
            // One assertion covers all three ways to fail: no listening line, no exit within the
            // wait, and a non-zero exit code. The full log is the failure message.
            Assert.True(line != null && exited && server.ExitCode == 0, log.ToString());
            return log.ToString();
        }
    }

    /// <summary>
    /// Returns the saved "world" settings and the raw bytes of the chunk holding spawnPosition.
    /// Runs are compared through these bytes, and each missing record fails an assertion.
    /// </summary>
    static (JObject world, byte[] spawnChunk) ReadSave(string work, string world)
    {
        string folder = Path.Combine(work, "gamedata/savegames", world);
        JObject settings;
        using (var db = new WorldDB(Path.Combine(folder, "world.sqlite3")))
        {
            Assert.True(db.TryGetWorldKeyValue("world", out JToken token));
            settings = (JObject)token;
        }
        var spawn = settings["spawnPosition"];
        var chunk = new Vector3Int((int)spawn["x"], (int)spawn["y"], (int)spawn["z"]).ToChunk();
        using (var chunks = new ChunksDB(Path.Combine(folder, "chunks.sqlite3")))
        {
            Assert.True(chunks.TryLoad(chunk, out ByteBuilder bytes, out _));
            return (settings, bytes.ToArray());
        }
    }

    [Fact]
    public void NewWorldIsSavedAndLoadedOnTheNextStartAndItsSeedMakesItAgain()
    {
        string work = MakeWorkFolder();
        try
        {
            string first = RunUntilListening(work, "testworld", "42");
            Assert.Contains("Making world named [testworld]", first);
            var (world, blocks) = ReadSave(work, "testworld");
            Assert.Equal(42, (int)world["seed"]);

            // another seed: a world that exists is loaded, not made anew
            string second = RunUntilListening(work, "testworld", "7");
            Assert.Contains("Trying to load the found world", second);
            var (worldAgain, blocksAgain) = ReadSave(work, "testworld");
            Assert.Equal(world["spawnPosition"].ToString(), worldAgain["spawnPosition"].ToString());
            Assert.Equal(42, (int)worldAgain["seed"]);
            Assert.Equal(blocks, blocksAgain);

            // the same seed makes the same world under another name
            RunUntilListening(work, "twinworld", "42");
            var (twin, twinBlocks) = ReadSave(work, "twinworld");
            Assert.Equal(world["spawnPosition"].ToString(), twin["spawnPosition"].ToString());
            Assert.Equal(blocks, twinBlocks);
        }
        finally
        {
            Directory.Delete(work, true);
        }
    }

    internal static void WriteFrame(Stream stream, ByteBuilder message)
    {
        // The length prefix is the 4-byte int in BitConverter's machine byte order. ReadFrame
        // decodes it the same way.
        byte[] length = BitConverter.GetBytes(message.Length);
        stream.Write(length, 0, 4);
        stream.Write(message.ToArray(), 0, message.Length);
    }

    internal static ByteReader ReadFrame(Stream stream)
    {
        byte[] length = new byte[4];
        // ReadExactly throws if the stream ends before the length or the payload is filled, so a
        // truncated frame fails the test.
        stream.ReadExactly(length, 0, 4);
        byte[] data = new byte[BitConverter.ToInt32(length, 0)];
        stream.ReadExactly(data, 0, data.Length);
        return ByteReader.Get(data, 0, data.Length);
    }

    [Fact]
    public void ClientGetsTheWorldAndItsChat()
    {
        string work = MakeWorkFolder(out int port);
        try
        {
            string log = RunWhileListening(work, () =>
            {
                using (var client = new TcpClient("127.0.0.1", port))
                {
                    NetworkStream stream = client.GetStream();
                    // With a 20 s read timeout, a server that never sends WorldData or Chat makes
                    // ReadFrame throw instead of blocking the test.
                    stream.ReadTimeout = 20000;
                    using (var b = ByteBuilder.Get())
                    {
                        b.Write(Shared.Networking.ServerMessageType.SetName);
                        b.Write("Alice");
                        WriteFrame(stream, b);
                    }
                    using (var b = ByteBuilder.Get())
                    {
                        b.Write(Shared.Networking.ServerMessageType.RequestWorld);
                        WriteFrame(stream, b);
                    }
                    using (var b = ByteBuilder.Get())
                    {
                        b.Write(Shared.Networking.ServerMessageType.Chat);
                        b.Write("hello");
                        WriteFrame(stream, b);
                    }
                    var seen = new System.Collections.Generic.List<Shared.Networking.ClientMessageType>();
                    // Reading goes on until both WorldData and Chat have arrived, in any order.
                    // Other message types are recorded and ignored.
                    while (!seen.Contains(Shared.Networking.ClientMessageType.WorldData) || !seen.Contains(Shared.Networking.ClientMessageType.Chat))
                    {
                        using (ByteReader r = ReadFrame(stream))
                            seen.Add(r.ReadClientMessageType());
                    }
                }
                // The pause after the client closes gives the server time to log "Disconnected
                // player" before Run sends SIGTERM.
                System.Threading.Thread.Sleep(500);
            }, "networld", "1");
            Assert.Contains("[Alice]: hello", log);
            Assert.Contains("Disconnected player", log);
        }
        finally
        {
            Directory.Delete(work, true);
        }
    }
}

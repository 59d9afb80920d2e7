using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Saving;
using Shared.Networking;
using SQLitePCL;
using Welremex;

/// <summary>
/// The files clients fetch (textures, meshes, icons, audio, scripts, packages): each gets a FileID and a content hash,
/// clients get the table and then ask for the files they lack. Hashes of unchanged files come from a cache database.
/// </summary>
public class FileTable
{
    public struct FileID
    {
        public int value;

        public FileID(int value)
        {
            this.value = value;
        }
    }

    public class ContentHash
    {
        public string Path;
        public readonly HashSet<ECachedFileType> FileUses = new HashSet<ECachedFileType>();
        public (ulong, ulong) Hash;
        byte[] content;
        internal Task Loading;

        public byte[] Content
        {
            get
            {
                Loading?.Wait();
                return content ??= ReadFile(Path);
            }
        }

        internal void SetContent(byte[] data)
        {
            content = data;
            Hash = HashOf(data);
        }

        public void GetContent(ByteBuilder builder)
        {
            byte[] data = Content;
            builder.AsStream.Write(data, 0, data.Length);
        }
    }

    readonly List<ContentHash> files = new List<ContentHash>();
    readonly Dictionary<string, FileID> byPath = new Dictionary<string, FileID>();
    readonly Dictionary<(ulong, ulong), FileID> binaries = new Dictionary<(ulong, ulong), FileID>();
    readonly FileTableDB cache;

    public FileTable()
    {
        Batteries_V2.Init();
        cache = new FileTableDB("gamedata/savegames/filetablecache.sqlite3");
        Application.OnQuit(90000, cache.Dispose, "Closing file table cache");
    }

    public IEnumerable<ContentHash> AllFiles => files;

    /// <summary>
    /// Registers a file by path (once per path) and starts hashing it.
    /// </summary>
    public FileID StartLoading(string path, ECachedFileType type)
    {
        path ??= "";
        lock (files)
        {
            if (!byPath.TryGetValue(path, out FileID id))
            {
                id = Add(new ContentHash { Path = path });
                byPath[path] = id;
                ContentHash entry = files[id.value];
                entry.Loading = Task.Run(() => entry.Hash = HashFile(path));
            }
            files[id.value].FileUses.Add(type);
            return id;
        }
    }

    public FileID RegisterBinary(string text) => RegisterBinary(Encoding.UTF8.GetBytes(text));

    /// <summary>
    /// Registers content made in memory; the same bytes get the same FileID.
    /// </summary>
    public FileID RegisterBinary(byte[] data)
    {
        var entry = new ContentHash();
        entry.SetContent(data);
        entry.FileUses.Add(ECachedFileType.Binary);
        lock (files)
        {
            if (!binaries.TryGetValue(entry.Hash, out FileID id))
            {
                id = Add(entry);
                binaries[entry.Hash] = id;
            }
            return id;
        }
    }

    public ContentHash GetContent(FileID id) => files[id.value];

    public bool TryGetFileID(string path, out FileID id)
    {
        lock (files)
            return byPath.TryGetValue(path, out id);
    }

    /// <summary>
    /// FileTable packet: the file count, then per file its content hash and uses (FileID = position in the list).
    /// </summary>
    public void SendTable(Players.Player player)
    {
        using (ByteBuilder builder = ByteBuilder.Get())
        {
            builder.Write(ClientMessageType.FileTable);
            lock (files)
            {
                builder.WriteVariable(files.Count);
                foreach (ContentHash file in files)
                {
                    file.Loading?.Wait();
                    builder.Write(file.Hash.Item1);
                    builder.Write(file.Hash.Item2);
                    builder.Write((byte)file.FileUses.Count);
                    foreach (ECachedFileType use in file.FileUses)
                        builder.Write((byte)use);
                }
            }
            NetworkWrapper.Send(builder, player);
        }
    }

    /// <summary>
    /// Reads the FileIDs the client lacks (a count, then the ids) and sends each as a FileTableContent packet.
    /// </summary>
    public void StartSendingDifference(Players.Player player, ByteReader data)
    {
        int count = data.ReadVariableInt();
        for (int i = 0; i < count; i++)
        {
            int id = data.ReadVariableInt();
            if ((uint)id >= (uint)files.Count)
            {
                Log.WriteWarning("Player {0} asked for unknown file {1}", player.Name, id);
                continue;
            }
            using (ByteBuilder content = ByteBuilder.Get())
            using (ByteBuilder builder = ByteBuilder.Get())
            {
                files[id].GetContent(content);
                builder.Write(ClientMessageType.FileTableContent);
                builder.WriteVariable(id);
                builder.WriteCompressed(content);
                NetworkWrapper.Send(builder, player);
            }
        }
    }

    FileID Add(ContentHash entry)
    {
        files.Add(entry);
        return new FileID(files.Count - 1);
    }

    /// <summary>
    /// The content hash of a file, from the cache when its path, size and write time are unchanged.
    /// </summary>
    (ulong, ulong) HashFile(string path)
    {
        if (!File.Exists(path))
            return HashOf(ReadFile(path));
        var info = new FileInfo(path);
        (ulong, ulong) key = HashOf(Encoding.UTF8.GetBytes(path + "|" + info.Length + "|" + info.LastWriteTimeUtc.Ticks));
        lock (cache)
        {
            if (cache.TryGetEntry(key, out var hash))
                return hash;
        }
        (ulong, ulong) result = HashOf(ReadFile(path));
        lock (cache)
            cache.AddEntry(key, result);
        return result;
    }

    static byte[] ReadFile(string path)
    {
        if (path != null && File.Exists(path))
            return File.ReadAllBytes(path);
        Log.WriteWarning("File {0} for the file table is missing", path);
        return Array.Empty<byte>();
    }

    static (ulong, ulong) HashOf(byte[] data)
    {
        byte[] hash = MD5.HashData(data);
        return (BitConverter.ToUInt64(hash, 0), BitConverter.ToUInt64(hash, 8));
    }
}

/*
 * Schedules chunk loading in two queues. The priority queue holds player requests, and the misc
 * queue holds startup and banner areas with duplicates blocked by a set. Update takes up to 32
 * positions each frame, priority first. It loads them from the save or generates them through
 * Prepare, adds them to the world with Insert, then sends the requested ones to their players.
 * Initial loading counts as complete once MarkInitialLoadStarting has been called and the misc
 * queue is empty.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Shared.Networking;
using Welremex;

/// <summary>
/// Loads or generates chunks: the startup area, banner boxes, and players' chunk requests (answered with ChunkData packets).
/// </summary>
public class ChunkQueue
{
    const int ChunksPerFrame = 32;
    const int StartupRadius = 3, StartupHeight = 2;

    readonly Queue<Vector3Int> miscQueue = new Queue<Vector3Int>();
    /// <summary>
    /// Holds the same positions as miscQueue so a position is queued only once; every dequeue must
    /// remove it here too.
    /// </summary>
    readonly HashSet<Vector3Int> miscQueued = new HashSet<Vector3Int>();
    readonly Queue<(Players.Player player, Vector3Int chunk)> priorityQueue = new Queue<(Players.Player, Vector3Int)>();
    bool initialLoadStarted;

    public bool CompletedInitialLoad { get; private set; }

    public int CalculatePriorityQueueSize() => priorityQueue.Count;

    public int CalculateMiscQueueSize() => miscQueue.Count;

    public void QueueChunk(Vector3Int chunkPosition)
    {
        if (miscQueued.Add(chunkPosition))
            miscQueue.Enqueue(chunkPosition);
    }

    /// <summary>
    /// Queues the chunks from minChunk up to (not including) maxChunk.
    /// </summary>
    public void QueueBannerBox(Vector3Int minChunk, Vector3Int maxChunk)
    {
        // Positions are world coordinates of chunk corners, so each step is one chunk width, and
        // the max corner is excluded.
        for (int x = minChunk.x; x < maxChunk.x; x += Chunk.WidthX)
            for (int y = minChunk.y; y < maxChunk.y; y += Chunk.WidthY)
                for (int z = minChunk.z; z < maxChunk.z; z += Chunk.WidthZ)
                    QueueChunk(new Vector3Int(x, y, z));
    }

    public void QueueStartup(Vector3Int spawn)
    {
        Vector3Int center = spawn.ToChunk();
        // With radius 3 and height 2, x and z cover 7 chunks and y covers 5, so 245 chunks are
        // queued around the spawn chunk.
        QueueBannerBox(center + new Vector3Int(-StartupRadius, -StartupHeight, -StartupRadius) * 16, center + new Vector3Int(StartupRadius + 1, StartupHeight + 1, StartupRadius + 1) * 16);
    }

    /// <summary>
    /// Reads a chunk request: a count, then that many chunk positions.
    /// </summary>
    public void QueuePlayerNetworkRequest(Players.Player player, ByteReader data)
    {
        int count = data.ReadVariableInt();
        int max = ServerManager.ServerSettings.ChunkQueue?.MaxQueueSize ?? 0;
        for (int i = 0; i < count; i++)
        {
            Vector3Int chunk = data.ReadVariableVector3Int().ToChunk();
            // A max of zero or below, including when no settings are set, means no limit. Requests
            // past the limit are read and then dropped.
            if (max <= 0 || priorityQueue.Count < max)
                priorityQueue.Enqueue((player, chunk));
        }
    }

    public void MarkInitialLoadStarting()
    {
        initialLoadStarted = true;
    }

    /// <summary>
    /// Reads or generates the chunks (off the main thread is fine); World.AddChunk is left to Insert.
    /// </summary>
    public static List<(Chunk chunk, Dictionary<ushort, byte[]> records)> Prepare(List<Vector3Int> positions)
    {
        var result = new List<(Chunk, Dictionary<ushort, byte[]>)>();
        var generate = new List<Chunk>();
        foreach (Vector3Int position in positions)
        {
            // Chunks already in the world are skipped, so the result can hold fewer entries than
            // positions were given.
            if (World.GetChunk(position) != null)
                continue;
            var chunk = new Chunk(position);
            if (ServerManager.SaveManager.TryLoadChunk(chunk, out var records))
            {
                result.Add((chunk, records));
            }
            else
            {
                generate.Add(chunk);
                result.Add((chunk, null));
            }
        }
        Parallel.ForEach(generate, chunk =>
        {
            ServerManager.TerrainGenerator.GenerateChunk(chunk);
            // Generated chunks are marked dirty because, unlike loaded ones, they are not in the
            // save yet.
            chunk.IsDirty = true;
        });
        return result;
    }

    public static void Insert(List<(Chunk chunk, Dictionary<ushort, byte[]> records)> loaded)
    {
        // All chunks are added before any load callback runs, so a callback that reads across a
        // chunk edge finds the other chunks of the batch.
        foreach (var (chunk, _) in loaded)
        {
            if (World.GetChunk(chunk.Position) == null)
                World.AddChunk(chunk);
        }
        foreach (var (chunk, records) in loaded)
        {
            // A chunk that lost its place, for example a second copy from a position requested
            // twice, gets no callbacks.
            if (World.GetChunk(chunk.Position) == chunk)
                chunk.TriggerLoadCallbacks(records);
        }
    }

    public List<Vector3Int> TakeMiscQueue()
    {
        var positions = new List<Vector3Int>(miscQueue);
        miscQueue.Clear();
        // The set is cleared with the queue so the same positions can be queued again.
        miscQueued.Clear();
        return positions;
    }

    public void Update()
    {
        var requests = new List<(Players.Player player, Vector3Int chunk)>();
        var positions = new List<Vector3Int>();
        // Player requests fill the batch first. For example, 10 requests leave room for 22 misc
        // chunks, while 40 requests take all 32 slots and leave 8 for the next frame.
        while (priorityQueue.Count > 0 && requests.Count < ChunksPerFrame)
        {
            var request = priorityQueue.Dequeue();
            requests.Add(request);
            positions.Add(request.chunk);
        }
        while (miscQueue.Count > 0 && positions.Count < ChunksPerFrame)
        {
            Vector3Int position = miscQueue.Dequeue();
            miscQueued.Remove(position);
            positions.Add(position);
        }
        if (positions.Count > 0)
            Insert(Prepare(positions));
        foreach (var (player, position) in requests)
        {
            // This runs after Insert, so chunks loaded in this batch can be found. A chunk that
            // was already loaded is skipped by Prepare but still sent.
            Chunk chunk = World.GetChunk(position);
            if (chunk != null && player.IsConnectionReady)
                SendChunk(player, chunk);
        }
        // This fires once, on the first frame that finds the misc queue empty after
        // MarkInitialLoadStarting.
        if (initialLoadStarted && !CompletedInitialLoad && miscQueue.Count == 0)
        {
            CompletedInitialLoad = true;
            Log.Write("Initial chunk load completed ({0} chunks)", World.ChunkCount);
        }
    }

    /// <summary>
    /// ChunkData: the chunk position, then its block runs compressed.
    /// </summary>
    public static void SendChunk(Players.Player player, Chunk chunk)
    {
        // The blocks are built in their own buffer so they can be written compressed after the
        // uncompressed header.
        using (ByteBuilder builder = ByteBuilder.Get())
        using (ByteBuilder blocks = ByteBuilder.Get())
        {
            chunk.WriteBlocks(blocks);
            builder.Write(ClientMessageType.ChunkData);
            builder.WriteVariable(chunk.Position);
            builder.WriteCompressed(blocks);
            NetworkWrapper.Send(builder, player);
        }
    }
}

using System.Collections.Generic;
using System.Threading.Tasks;
using BlockEntities;
using Saving;
using SQLitePCL;
using Welremex;

/// <summary>
/// What the savers need of the save manager.
/// </summary>
public interface ISaveManager
{
	WorldDB WorldDataBase { get; }
}

/// <summary>
/// Owns the world's databases (gamedata/savegames/&lt;world&gt;/): chunks.sqlite3 and world.sqlite3, and loads and saves chunks.
/// </summary>
public class SaveManager : ISaveManager
{
	public struct SaveJob
	{
		public Vector3Int position;
		public object storage;
		public ESerializeEntityResult entityWriteType;
	}

	public ChunksDB ChunksDataBase;
	public WorldDB WorldDataBase { get; private set; }
	Task<List<(Chunk, Dictionary<ushort, byte[]>)>> startupLoad;

	static string Folder => "gamedata/savegames/" + ServerManager.WorldName + "/";

	public void LoadChunksDatabase() {
		Batteries_V2.Init();
		ChunksDataBase = new ChunksDB(Folder + "chunks.sqlite3");
		Application.OnQuit(90000, Close, "Closing world databases");
	}

	public void LoadWorldDatabase() {
		WorldDataBase = new WorldDB(Folder + "world.sqlite3");
	}

	/// <summary>
	/// Queues the chunks flagged to load on start and the area around the spawn, and starts reading/generating them.
	/// </summary>
	public void StartLoadingIndex() {
		ChunkQueue queue = ServerManager.ChunkQueue = new ChunkQueue();
		ChunksDataBase.ForeachLoadOnStartChunkPosition(queue.QueueChunk);
		queue.QueueStartup(ServerManager.GetSpawnPoint().Position);
		List<Vector3Int> positions = queue.TakeMiscQueue();
		Log.Write("Loading {0} startup chunks", positions.Count);
		startupLoad = Task.Run(() => ChunkQueue.Prepare(positions));
	}

	/// <summary>
	/// Waits for the startup chunks and adds them to the world.
	/// </summary>
	public void FinishLoadingIndex() {
		ChunkQueue.Insert(startupLoad.Result);
		startupLoad = null;
	}

	public bool TryLoadChunk(Chunk chunk, out Dictionary<ushort, byte[]> records) {
		ByteBuilder bytes;
		lock (ChunksDataBase) {
			if (!ChunksDataBase.TryLoad(chunk.Position, out bytes, out bool _)) {
				records = null;
				return false;
			}
		}
		using (bytes)
		using (ByteReader reader = ByteReader.Get(bytes.Array, 0, bytes.Length)) {
			records = chunk.Deserialize(reader);
		}
		return true;
	}

	public void SaveChunk(Chunk chunk) {
		using (ByteBuilder bytes = ByteBuilder.Get()) {
			var job = new SaveJob { position = chunk.Position };
			job.entityWriteType = chunk.Serialize(bytes);
			job.storage = bytes.ToArray();
			lock (ChunksDataBase) {
				ChunksDataBase.Save(job);
			}
		}
		chunk.IsDirty = false;
	}

	public void BeginChunkTransaction() {
		lock (ChunksDataBase) {
			ChunksDataBase.BeginTransaction();
		}
	}

	public void CommitChunkTransaction() {
		lock (ChunksDataBase) {
			ChunksDataBase.CommitTransaction();
		}
	}

	public void SaveDirtyChunks() {
		int saved = 0;
		BeginChunkTransaction();
		foreach (Chunk chunk in World.Chunks) {
			if (chunk.IsDirty) {
				// a chunk that fails to save stays dirty for the next save; the others are saved
				try {
					SaveChunk(chunk);
					saved++;
				} catch (System.InvalidOperationException e) {
					Log.WriteException("Saving chunk " + chunk.Position + " failed:", e);
				}
			}
		}
		CommitChunkTransaction();
		if (ServerManager.ServerSettings.Saving?.LogAutosaves == true)
			Log.Write("Saved {0} chunks", saved);
	}

	void Close() {
		ChunksDataBase?.Dispose();
		WorldDataBase?.Dispose();
		ChunksDataBase = null;
		WorldDataBase = null;
	}
}

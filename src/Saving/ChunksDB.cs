using System;
using SQLitePCL;
using Welremex;
using Welremex.JSON;
using BlockEntities;

namespace Saving
{
	public class ChunksDB : IDisposable
	{
		/// <summary>
		/// One row of the chunks table: position, raw blob, and whether the LoadChunkOnStartup bit
		/// was set.
		/// </summary>
		public struct ChunkData
		{
			public Vector3Int position;
			public byte[] data;
			public bool loadOnStart;
			/// <summary>
			/// The storage object must really be a byte[]; any other type makes the cast throw
			/// InvalidCastException.
			/// </summary>
			public ChunkData(SaveManager.SaveJob job) {
				position = job.position;
				data = (byte[])job.storage;
				// True whenever the LoadChunkOnStartup bit is set, whatever other result bits
				// accompany it.
				loadOnStart = (job.entityWriteType & ESerializeEntityResult.LoadChunkOnStartup) != 0;
			}

			public ChunkData(Vector3Int position, byte[] bytes, ESerializeEntityResult entityWriteType) {
				this.position = position;
				this.data = bytes;
				this.loadOnStart = (entityWriteType & ESerializeEntityResult.LoadChunkOnStartup) != 0;
			}
		}

		public readonly SQLitePCL.sqlite3 DataBase;
		public readonly SQLitePCL.sqlite3_stmt insert_or_update_chunk;
		public readonly SQLitePCL.sqlite3_stmt begin_transaction;
		public readonly SQLitePCL.sqlite3_stmt commit_transaction;
		public readonly SQLitePCL.sqlite3_stmt select_start_load_chunks;
		public readonly SQLitePCL.sqlite3_stmt find_chunk;
		/// <summary>
		/// If the quick check fails, the connection is disposed and the constructor returns early,
		/// leaving every statement field null.
		/// </summary>
		public ChunksDB(string path) {
			CheckResult(raw.sqlite3_open(path, out DataBase));

			if(!QuickCheck(DataBase)) {
				Dispose();
				return;
			}

			// Turns off triggers and views for this connection only; the out values are discarded.
			CheckResult(raw.sqlite3_db_config(DataBase, raw.SQLITE_DBCONFIG_ENABLE_TRIGGER, 0, out int ignored1));
			CheckResult(raw.sqlite3_db_config(DataBase, raw.SQLITE_DBCONFIG_ENABLE_VIEW, 0, out int ignored2));
			// WAL journaling with synchronous=1 (NORMAL); cache_size is negative, so it means
			// kibibytes, about 20000 KiB of page cache.
			CheckResult(raw.sqlite3_exec(DataBase, "PRAGMA journal_mode=WAL"));
			CheckResult(raw.sqlite3_exec(DataBase, "PRAGMA synchronous=1"));
			CheckResult(raw.sqlite3_exec(DataBase, "PRAGMA cell_size_check=ON"));
			CheckResult(raw.sqlite3_exec(DataBase, "PRAGMA cache_size=-20000"));

			//setup table(s)
			CheckResult(raw.sqlite3_exec(DataBase, "CREATE TABLE IF NOT EXISTS \"chunks\" (\"x\" INTEGER NOT NULL,\"y\" INTEGER NOT NULL,\"z\" INTEGER NOT NULL,\"loadonstart\" INTEGER,\"data\" BLOB,PRIMARY KEY(\"x\", \"y\", \"z\"))"));

			//setup queries
			CheckResult(raw.sqlite3_prepare_v2(DataBase, "BEGIN", out begin_transaction));
			CheckResult(raw.sqlite3_prepare_v2(DataBase, "COMMIT", out commit_transaction));
			// Upsert: a second save at the same x, y, z replaces both the flag and the blob
			// instead of failing on the primary key.
			CheckResult(raw.sqlite3_prepare_v2(DataBase, "INSERT INTO chunks (x, y, z, loadonstart, data) VALUES (?, ?, ?, ?, ?) ON CONFLICT (x, y, z) DO UPDATE SET loadonstart=excluded.loadonstart, data=excluded.data", out insert_or_update_chunk));
			CheckResult(raw.sqlite3_prepare_v2(DataBase, "SELECT x, y, z FROM chunks WHERE loadonstart=1", out select_start_load_chunks));
			CheckResult(raw.sqlite3_prepare_v2(DataBase, "SELECT loadonstart, data FROM chunks WHERE x=? AND y=? AND z=?", out find_chunk));
		}

		/// <summary>
		/// Parameters 1 to 5 follow the column order of the insert statement; the flag is stored as
		/// 0 or 1 so the startup query can match loadonstart=1.
		/// </summary>
		public void Save(ChunkData chunk) {
			CheckResult(raw.sqlite3_bind_int(insert_or_update_chunk, 1, chunk.position.x));
			CheckResult(raw.sqlite3_bind_int(insert_or_update_chunk, 2, chunk.position.y));
			CheckResult(raw.sqlite3_bind_int(insert_or_update_chunk, 3, chunk.position.z));
			CheckResult(raw.sqlite3_bind_int(insert_or_update_chunk, 4, chunk.loadOnStart ? 1 : 0));
			CheckResult(raw.sqlite3_bind_blob(insert_or_update_chunk, 5, chunk.data));
			int result = raw.sqlite3_step(insert_or_update_chunk);
			// Reset happens before the result check, so the statement is reusable even when this
			// method throws.
			CheckResult(raw.sqlite3_reset(insert_or_update_chunk));
			if(result != raw.SQLITE_DONE) {
				throw new InvalidOperationException($"SQLiteChunksDB failed to save chunk at {chunk.position}: {result}");
			}
		}

		public void Save(SaveManager.SaveJob chunk) {
			Save(new ChunkData(chunk));
		}

		/// <summary>
		/// Returns false with null bytes when no row exists. Any other step result is logged and
		/// then handled as the not-found case through goto.
		/// </summary>
		public bool TryLoad(Vector3Int chunk, out ByteBuilder bytes, out bool isLoadOnStart) {
			CheckResult(raw.sqlite3_bind_int(find_chunk, 1, chunk.x));
			CheckResult(raw.sqlite3_bind_int(find_chunk, 2, chunk.y));
			CheckResult(raw.sqlite3_bind_int(find_chunk, 3, chunk.z));
			int result = raw.sqlite3_step(find_chunk);
			switch(result) {
				case raw.SQLITE_ROW:
					isLoadOnStart = raw.sqlite3_column_int(find_chunk, 0) != 0;
					// The blob is read before the reset, because SQLite column data stays valid
					// only until the statement is reset or stepped again.
					bytes = SQLiteHelper.ReadColumnBlob(find_chunk, 1);
					CheckResult(raw.sqlite3_reset(find_chunk));
					return true;
				case raw.SQLITE_DONE:
					bytes = null;
					isLoadOnStart = false;
					CheckResult(raw.sqlite3_reset(find_chunk));
					return false;
				default:
					Log.WriteError($"SQLiteChunksDB unexpected result type: {result}");
					goto case raw.SQLITE_DONE;
			}
		}

		public void BeginTransaction() {
			CheckResult(raw.sqlite3_step(begin_transaction));
			CheckResult(raw.sqlite3_reset(begin_transaction));
		}

		public void CommitTransaction() {
			CheckResult(raw.sqlite3_step(commit_transaction));
			CheckResult(raw.sqlite3_reset(commit_transaction));
		}

		/// <summary>
		/// Runs the scan inside an explicit transaction so that every row is read from one
		/// consistent state. An exception thrown by the action is logged for that position and the
		/// scan moves on to the next row.
		/// </summary>
		public void ForeachLoadOnStartChunkPosition(Action<Vector3Int> action) {
			BeginTransaction();
			int result;
			while((result = raw.sqlite3_step(select_start_load_chunks)) == raw.SQLITE_ROW) {
				Vector3Int chunkPos = new Vector3Int(
					raw.sqlite3_column_int(select_start_load_chunks, 0),
					raw.sqlite3_column_int(select_start_load_chunks, 1),
					raw.sqlite3_column_int(select_start_load_chunks, 2)
				);
				try {
					action(chunkPos);
				} catch(Exception e) {
					Log.WriteException("Exception in startup-chunk-position-handler: ", e);
				}
			}
			if(result != raw.SQLITE_DONE) {
				Log.WriteError($"Unexpected SQLite result: {result}");
			}
			// The reset result is not passed to CheckResult, unlike the other resets.
			raw.sqlite3_reset(select_start_load_chunks);
			CommitTransaction();
		}

		/// <summary>
		/// VACUUM runs first, while the connection is still open, and rebuilds the database file.
		/// </summary>
		public void Dispose() {
			CheckResult(raw.sqlite3_exec(DataBase, "VACUUM"));

			insert_or_update_chunk?.Dispose();
			begin_transaction?.Dispose();
			commit_transaction?.Dispose();
			select_start_load_chunks?.Dispose();
			find_chunk?.Dispose();
			DataBase.Dispose();
		}

		/// <summary>
		/// OK, ROW and DONE count as success; any other code is only logged, and the caller carries
		/// on.
		/// </summary>
		static void CheckResult(int val) {
			if(val != raw.SQLITE_OK && val != raw.SQLITE_ROW && val != raw.SQLITE_DONE) {
				Log.WriteError($"SQLiteChunksDB unexpected result type: {val}");
			}
		}

		/// <summary>
		/// quick_check yields a single "ok" row when it finds no problems, otherwise one row per
		/// problem. Returns true at the first "ok" row, logs every other row as a warning, and
		/// returns false once the rows run out. The finally block disposes the statement on both
		/// paths.
		/// </summary>
		public static bool QuickCheck(SQLitePCL.sqlite3 db) {
			CheckResult(raw.sqlite3_prepare_v2(db, "PRAGMA quick_check", out var stmt));
			try {
				int result;
				while((result = raw.sqlite3_step(stmt)) == raw.SQLITE_ROW) {
					var checkResult = raw.sqlite3_column_text(stmt, 0).utf8_to_string();
					if(checkResult == "ok") {
						return true;
					} else {
						Log.WriteWarning("quick_check result: " + checkResult);
					}
				}
				if(result != raw.SQLITE_DONE) {
					CheckResult(result);
				}
			} finally {
				stmt?.Dispose();
			}
			return false;
		}
	}
}

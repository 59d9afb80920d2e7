using Welremex;
using SQLitePCL;
using System;
using System.Linq;
using System.Reflection;

namespace Saving
{
	public class FileTableDB : IDisposable
	{
		private readonly sqlite3 DataBase;
		private readonly sqlite3_stmt begin_transaction;
		private readonly sqlite3_stmt commit_transaction;
		private readonly sqlite3_stmt insert_or_update_mapping;
		private readonly sqlite3_stmt try_extract_mapping;
		public FileTableDB(string path) {
			// Creates any missing parent folders so that sqlite3_open can create the file.
			System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
			CheckResult(raw.sqlite3_open(path, out DataBase));

			// On a failed check the connection is disposed and the statements stay null; Dispose
			// tolerates null statements.
			if(!ChunksDB.QuickCheck(DataBase)) {
				Dispose();
				return;
			}

			CheckResult(raw.sqlite3_exec(DataBase, "PRAGMA journal_mode=WAL"));
			CheckResult(raw.sqlite3_exec(DataBase, "PRAGMA cell_size_check=ON"));
			CheckResult(raw.sqlite3_exec(DataBase, "PRAGMA synchronous=1"));
			CheckResult(raw.sqlite3_exec(DataBase, "PRAGMA cache_size=-20000"));

			//setup table(s)
			CheckResult(raw.sqlite3_exec(DataBase, "CREATE TABLE IF NOT EXISTS \"files\" (\"hash0\" INTEGER NOT NULL,\"hash1\" INTEGER NOT NULL,\"content0\" INTEGER NOT NULL,\"content1\" INTEGER NOT NULL,PRIMARY KEY(\"hash0\", \"hash1\"))"));

			//setup queries
			CheckResult(raw.sqlite3_prepare_v2(DataBase, "INSERT INTO files (hash0, hash1, content0, content1) VALUES (?, ?, ?, ?) ON CONFLICT (hash0, hash1) DO UPDATE SET content0=excluded.content0, content1=excluded.content1", out insert_or_update_mapping));
			CheckResult(raw.sqlite3_prepare_v2(DataBase, "SELECT content0, content1 FROM files WHERE hash0=? AND hash1=?", out try_extract_mapping));
			CheckResult(raw.sqlite3_prepare_v2(DataBase, "BEGIN", out begin_transaction));
			CheckResult(raw.sqlite3_prepare_v2(DataBase, "COMMIT", out commit_transaction));
		}

		public void BeginTransaction() {
			CheckResult(raw.sqlite3_step(begin_transaction));
			CheckResult(raw.sqlite3_reset(begin_transaction));
		}

		public void CommitTransaction() {
			CheckResult(raw.sqlite3_step(commit_transaction));
			CheckResult(raw.sqlite3_reset(commit_transaction));
		}

		static void CheckResult(int val) {
			if(val != raw.SQLITE_OK && val != raw.SQLITE_ROW && val != raw.SQLITE_DONE) {
				Log.WriteError($"FileTableDB unexpected result type: {val}");
			}
		}

		/// <summary>
		/// A missing key returns false with hashResult set to (0, 0); unexpected step results are
		/// logged and treated as missing.
		/// </summary>
		public bool TryGetEntry((ulong hash0, ulong hash1) hashKey, out (ulong hash0, ulong hash1) hashResult) {
			CheckResult(raw.sqlite3_bind_int64(try_extract_mapping, 1, (long)hashKey.hash0));
			CheckResult(raw.sqlite3_bind_int64(try_extract_mapping, 2, (long)hashKey.hash1));
			int result = raw.sqlite3_step(try_extract_mapping);
			switch(result) {
				case raw.SQLITE_ROW:
					hashResult = ((ulong)raw.sqlite3_column_int64(try_extract_mapping, 0), (ulong)raw.sqlite3_column_int64(try_extract_mapping, 1));
					CheckResult(raw.sqlite3_reset(try_extract_mapping));
					return true;
				case raw.SQLITE_DONE:
					hashResult = default;
					CheckResult(raw.sqlite3_reset(try_extract_mapping));
					return false;
				default:
					Log.WriteError($"FileTable unexpected result type: {result}");
					goto case raw.SQLITE_DONE;
			}
		}

		/// <summary>
		/// Upsert keyed by both hash halves: an existing key gets its value replaced. Any step
		/// failure is only logged.
		/// </summary>
		public void AddEntry((ulong hash0, ulong hash1) hashKey, (ulong hash0, ulong hash1) hashValue) {
			CheckResult(raw.sqlite3_bind_int64(insert_or_update_mapping, 1, (long)hashKey.hash0));
			CheckResult(raw.sqlite3_bind_int64(insert_or_update_mapping, 2, (long)hashKey.hash1));
			CheckResult(raw.sqlite3_bind_int64(insert_or_update_mapping, 3, (long)hashValue.hash0));
			CheckResult(raw.sqlite3_bind_int64(insert_or_update_mapping, 4, (long)hashValue.hash1));
			CheckResult(raw.sqlite3_step(insert_or_update_mapping));
			CheckResult(raw.sqlite3_reset(insert_or_update_mapping));
		}

		public void Dispose() {
			// Gathers the statements by reflection, so a further private sqlite3_stmt field is
			// released here without being listed.
			foreach(var stmt in GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance).Where(field => field.FieldType == typeof(sqlite3_stmt)).Select(field => field.GetValue(this) as sqlite3_stmt)) {
				stmt?.Dispose();
			}
			DataBase.Dispose();
		}
	}
}

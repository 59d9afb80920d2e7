/*
 * Wraps one SQLite connection to world.sqlite3, which holds the world's item and area-type
 * mappings, key/values, players, area jobs, blueprints and monsters. The constructor opens the
 * file, runs a quick integrity check, sets WAL journaling and creates any missing tables. Every
 * public method goes through Execute or Query, which prepare each SQL text once, cache the
 * statement, bind values with SQLiteHelper.Bind, step it and reset it. CheckResult logs result
 * codes instead of throwing them, so a failed call returns with whatever was read.
 */
using System;
using System.Collections.Generic;
using Blueprints;
using Jobs;
using Newtonsoft.Json.Linq;
using SQLitePCL;
using UnityEngine;
using Welremex;

namespace Saving
{
	/// <summary>
	/// The world database (world.sqlite3): item mapping, world key/values, players, area jobs, blueprints and monsters.
	/// </summary>
	public class WorldDB : IDisposable
	{
		/// <summary>
		/// One row of the monsters table; SaveMonsters writes these and LoadMonsters reads them
		/// back.
		/// </summary>
		public struct MonsterData
		{
			public ushort NpcType;
			public int GoalColonyID;
			public int NpcID;
			public int PosX, PosY, PosZ;
			public double LastValidGoalTime;
			public float Health;
			public JToken Misc;
		}

		readonly sqlite3 DataBase;
		/// <summary>
		/// Prepared statements keyed by their exact SQL text; they live until Dispose.
		/// </summary>
		readonly Dictionary<string, sqlite3_stmt> statements = new Dictionary<string, sqlite3_stmt>();

		public WorldDB(string path) {
			// The SQLitePCL provider must be initialised before any raw call.
			Batteries_V2.Init();
			CheckResult(raw.sqlite3_open(path, out DataBase));
			// A file that fails the check is logged and still used.
			if (!ChunksDB.QuickCheck(DataBase)) {
				Log.WriteError($"World database {path} failed its integrity check");
			}
			CheckResult(raw.sqlite3_exec(DataBase, "PRAGMA journal_mode=WAL"));
			// synchronous=1 is SQLite's NORMAL level, which under WAL syncs at checkpoints rather
			// than at each commit.
			CheckResult(raw.sqlite3_exec(DataBase, "PRAGMA synchronous=1"));
			// IF NOT EXISTS keeps the data of an existing save; an existing table is not changed
			// to match these columns.
			CheckResult(raw.sqlite3_exec(DataBase,
				"CREATE TABLE IF NOT EXISTS itemmapping (name TEXT PRIMARY KEY, idx INTEGER NOT NULL);" +
				"CREATE TABLE IF NOT EXISTS keyvalues (key TEXT PRIMARY KEY, value TEXT);" +
				"CREATE TABLE IF NOT EXISTS players (id INTEGER PRIMARY KEY, steamid INTEGER, name TEXT, health REAL, px REAL, py REAL, pz REAL, rx REAL, ry REAL, rz REAL, rw REAL, misc TEXT);" +
				"CREATE TABLE IF NOT EXISTS areajobs (id INTEGER PRIMARY KEY, type INTEGER, colony INTEGER, minx INTEGER, miny INTEGER, minz INTEGER, maxx INTEGER, maxy INTEGER, maxz INTEGER, npc INTEGER, misc TEXT);" +
				"CREATE TABLE IF NOT EXISTS areatypes (identifier TEXT PRIMARY KEY, idx INTEGER NOT NULL);" +
				"CREATE TABLE IF NOT EXISTS blueprints (id INTEGER PRIMARY KEY, data BLOB);" +
				"CREATE TABLE IF NOT EXISTS monsters (npcid INTEGER PRIMARY KEY, type INTEGER, colony INTEGER, x INTEGER, y INTEGER, z INTEGER, goaltime REAL, health REAL, misc TEXT);"));
		}

		/// <summary>
		/// SQLite transactions don't nest, so a BEGIN while one is open fails and is only logged;
		/// SaveMonsters opens its own.
		/// </summary>
		public void BeginTransaction() => Execute("BEGIN");

		public void CommitTransaction() => Execute("COMMIT");

		public void InsertItemMapping(string name, ushort index) {
			// Bind accepts only int, long, double, string, byte[] and null, so ushort, float and
			// ulong values are cast before binding throughout this class.
			Execute("INSERT OR REPLACE INTO itemmapping (name, idx) VALUES (?, ?)", name, (int)index);
		}

		public Dictionary<string, int> ExtractItemMapping() {
			var result = new Dictionary<string, int>();
			foreach (var (name, index) in Query("SELECT name, idx FROM itemmapping", s => (Text(s, 0), raw.sqlite3_column_int(s, 1)))) {
				result[name] = index;
			}
			return result;
		}

		public void SetWorldKeyValue(string key, JToken value) {
			Execute("INSERT OR REPLACE INTO keyvalues (key, value) VALUES (?, ?)", key, JSONHelper.SerializeTokenToString(value));
		}

		public bool TryGetWorldKeyValue(string key, out JToken value) {
			var rows = Query("SELECT value FROM keyvalues WHERE key=?", s => Text(s, 0), key);
			// A key with no row gives false and a null value; a stored value is parsed as JSON.
			value = rows.Count > 0 ? JToken.Parse(rows[0]) : null;
			return value != null;
		}

		public void SavePlayer(Players.Player player) {
			Vector3 p = player.PositionStanding;
			Quaternion r = player.Rotation;
			// The ulong SteamID is stored as a long with the same bits, and LoadPlayers casts it
			// back.
			Execute("INSERT OR REPLACE INTO players (id, steamid, name, health, px, py, pz, rx, ry, rz, rw, misc) VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)",
				player.ID.ID.ID, (long)player.ID.SteamID.m_SteamID, player.Name, (double)player.Health,
				(double)p.x, (double)p.y, (double)p.z, (double)r.x, (double)r.y, (double)r.z, (double)r.w,
				JSONHelper.SerializeTokenToString(player.GetJSON()));
		}

		/// <summary>
		/// Because this is an iterator, nothing is read until enumeration starts; then all rows are
		/// read before the first player is built.
		/// </summary>
		public IEnumerable<Players.Player> LoadPlayers() {
			var rows = Query("SELECT id, steamid, name, health, px, py, pz, rx, ry, rz, rw, misc FROM players", s => (
				id: raw.sqlite3_column_int(s, 0), steam: (ulong)raw.sqlite3_column_int64(s, 1), name: Text(s, 2), health: (float)raw.sqlite3_column_double(s, 3),
				pos: new Vector3((float)raw.sqlite3_column_double(s, 4), (float)raw.sqlite3_column_double(s, 5), (float)raw.sqlite3_column_double(s, 6)),
				rot: new Quaternion((float)raw.sqlite3_column_double(s, 7), (float)raw.sqlite3_column_double(s, 8), (float)raw.sqlite3_column_double(s, 9), (float)raw.sqlite3_column_double(s, 10)),
				misc: Text(s, 11)));
			foreach (var row in rows) {
				// A misc value that isn't a JSON object becomes an empty object.
				yield return new Players.Player(row.id, row.steam, row.name, row.health, row.pos, row.rot, JToken.Parse(row.misc) as JObject ?? new JObject());
			}
		}

		public bool TryGetPlayerID(ulong steamID, out int playerID) {
			var rows = Query("SELECT id FROM players WHERE steamid=?", s => raw.sqlite3_column_int(s, 0), (long)steamID);
			// steamid isn't unique in the table, so with several matches the first row returned
			// wins; no match gives 0 and false.
			playerID = rows.Count > 0 ? rows[0] : 0;
			return rows.Count > 0;
		}

		public void SetSteamIDForPlayerID(int playerID, ulong steamID) {
			Execute("UPDATE players SET steamid=? WHERE id=?", (long)steamID, playerID);
		}

		public void SaveAreaJob(IAreaJob job) {
			// A job with no owner saves colony 0, and a job with no NPC saves npc 0, which
			// LoadAreaJobs reads back as no NPC.
			Execute("INSERT OR REPLACE INTO areajobs (id, type, colony, minx, miny, minz, maxx, maxy, maxz, npc, misc) VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)",
				job.AreaJobIndex.Value, job.Definition.IdentifierIndex.Value, job.Owner?.ColonyID.Value ?? 0,
				job.Minimum.x, job.Minimum.y, job.Minimum.z, job.Maximum.x, job.Maximum.y, job.Maximum.z,
				job.NPC?.ID.id ?? 0, JSONHelper.SerializeTokenToString(job.GetMiscSaveData()));
		}

		public IEnumerable<IAreaJob> LoadAreaJobs() {
			var rows = Query("SELECT id, type, colony, minx, miny, minz, maxx, maxy, maxz, npc, misc FROM areajobs", s => (
				id: raw.sqlite3_column_int(s, 0), type: raw.sqlite3_column_int(s, 1), colony: raw.sqlite3_column_int(s, 2),
				min: new Vector3Int(raw.sqlite3_column_int(s, 3), raw.sqlite3_column_int(s, 4), raw.sqlite3_column_int(s, 5)),
				max: new Vector3Int(raw.sqlite3_column_int(s, 6), raw.sqlite3_column_int(s, 7), raw.sqlite3_column_int(s, 8)),
				npc: raw.sqlite3_column_int(s, 9), misc: Text(s, 10)));
			foreach (var row in rows) {
				// A row whose type index isn't registered, or whose colony isn't tracked, is
				// skipped with a warning and stays in the table.
				if (!AreaJobTracker.jobDefinitionsByIndex.TryGetValue(row.type, out IAreaJobDefinition definition)
					|| !ServerManager.ColonyTracker.TryGet(new ColonyID(row.colony), out Colony colony)) {
					Log.WriteWarning($"Skipping saved area job {row.id}: unknown area type {row.type} or colony {row.colony}");
					continue;
				}
				// A null from LoadAreaJob drops the job without a message; a loaded job gets its
				// saved row id back as its index.
				IAreaJob job = definition.LoadAreaJob(colony, row.min, row.max, row.npc > 0 ? new NPC.NPCID(row.npc) : null, JToken.Parse(row.misc) as JObject);
				if (job != null) {
					job.AreaJobIndex = new AreaJobIndex(row.id);
					yield return job;
				}
			}
		}

		public void DeleteAreaJob(AreaJobIndex index) {
			Execute("DELETE FROM areajobs WHERE id=?", index.Value);
		}

		public void ExtractAreaTypeMapping(Dictionary<string, int> mapping) {
			// Entries go into the caller's dictionary, replacing any value under the same
			// identifier.
			foreach (var (identifier, index) in Query("SELECT identifier, idx FROM areatypes", s => (Text(s, 0), raw.sqlite3_column_int(s, 1)))) {
				mapping[identifier] = index;
			}
		}

		public void InsertAreaTypeMapping(string identifier, AreaJobDefinitionIndex index) {
			Execute("INSERT OR REPLACE INTO areatypes (identifier, idx) VALUES (?, ?)", identifier, index.Value);
		}

		public void UpdateBlueprint(Blueprint blueprint) {
			using (ByteBuilder builder = ByteBuilder.Get()) {
				blueprint.SerialiseToSavegame(builder);
				Execute("INSERT OR REPLACE INTO blueprints (id, data) VALUES (?, ?)", blueprint.ID.Value, builder.ToArray());
			}
		}

		public void RemoveBlueprint(BlueprintID id) {
			Execute("DELETE FROM blueprints WHERE id=?", id.Value);
		}

		public IEnumerable<Blueprint> ExtractBlueprints() {
			// The blob is copied out at once, because the span SQLite returns is valid only until
			// the statement steps again.
			var rows = Query("SELECT id, data FROM blueprints", s => (id: raw.sqlite3_column_int(s, 0), data: raw.sqlite3_column_blob(s, 1).ToArray()));
			foreach (var row in rows) {
				Blueprint blueprint;
				using (ByteReader reader = ByteReader.Get(row.data, 0, row.data.Length)) {
					// An unreadable blob is logged and skipped; its row remains in the table.
					if (!Blueprint.TryDeserialiseFromSavegame(reader, new BlueprintID(row.id), out blueprint)) {
						Log.WriteWarning($"Could not load saved blueprint {row.id}");
						continue;
					}
				}
				yield return blueprint;
			}
		}

		/// <summary>
		/// Replaces the saved monsters with the living ones.
		/// </summary>
		public void SaveMonsters() {
			// The delete and all the inserts are committed together in one transaction.
			BeginTransaction();
			Execute("DELETE FROM monsters");
			foreach (MonsterData m in Monsters.MonsterTracker.GetMonsterSaveData()) {
				Execute("INSERT OR REPLACE INTO monsters (npcid, type, colony, x, y, z, goaltime, health, misc) VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?)",
					m.NpcID, (int)m.NpcType, m.GoalColonyID, m.PosX, m.PosY, m.PosZ, m.LastValidGoalTime, (double)m.Health, JSONHelper.SerializeTokenToString(m.Misc));
			}
			CommitTransaction();
		}

		public List<MonsterData> LoadMonsters() {
			// Unlike the iterators, this reads and parses every row at the time of the call.
			return Query("SELECT npcid, type, colony, x, y, z, goaltime, health, misc FROM monsters", s => new MonsterData {
				NpcID = raw.sqlite3_column_int(s, 0), NpcType = (ushort)raw.sqlite3_column_int(s, 1), GoalColonyID = raw.sqlite3_column_int(s, 2),
				PosX = raw.sqlite3_column_int(s, 3), PosY = raw.sqlite3_column_int(s, 4), PosZ = raw.sqlite3_column_int(s, 5),
				LastValidGoalTime = raw.sqlite3_column_double(s, 6), Health = (float)raw.sqlite3_column_double(s, 7), Misc = JToken.Parse(Text(s, 8))
			});
		}

		public void Dispose() {
			// Statements are finalised before the connection is closed, because SQLite doesn't
			// fully close a connection that still has live statements.
			foreach (sqlite3_stmt stmt in statements.Values) {
				stmt.Dispose();
			}
			statements.Clear();
			DataBase.Dispose();
		}

		sqlite3_stmt Prepare(string sql, object[] values) {
			// The same SQL text always reuses one statement, so the values given must fill all of
			// its ? parameters.
			if (!statements.TryGetValue(sql, out sqlite3_stmt stmt)) {
				CheckResult(raw.sqlite3_prepare_v2(DataBase, sql, out stmt));
				statements[sql] = stmt;
			}
			SQLiteHelper.Bind(stmt, values);
			return stmt;
		}

		void Execute(string sql, params object[] values) {
			sqlite3_stmt stmt = Prepare(sql, values);
			CheckResult(raw.sqlite3_step(stmt));
			// Reset returns the cached statement to its start, so the next call can rebind and run
			// it.
			CheckResult(raw.sqlite3_reset(stmt));
		}

		/// <summary>
		/// Reads all rows before returning, so callers may use the database while handling them.
		/// </summary>
		List<T> Query<T>(string sql, Func<sqlite3_stmt, T> read, params object[] values) {
			sqlite3_stmt stmt = Prepare(sql, values);
			var rows = new List<T>();
			int result;
			// Stepping stops at the first result that isn't a row, normally SQLITE_DONE, which is
			// then checked.
			while ((result = raw.sqlite3_step(stmt)) == raw.SQLITE_ROW) {
				rows.Add(read(stmt));
			}
			CheckResult(result);
			CheckResult(raw.sqlite3_reset(stmt));
			return rows;
		}

		static string Text(sqlite3_stmt stmt, int column) => raw.sqlite3_column_text(stmt, column).utf8_to_string();

		static void CheckResult(int val) {
			// ROW and DONE are normal step results, so only other codes are logged.
			if (val != raw.SQLITE_OK && val != raw.SQLITE_ROW && val != raw.SQLITE_DONE) {
				Log.WriteError($"WorldDB unexpected result type: {val}");
			}
		}
	}
}

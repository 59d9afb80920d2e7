using System;
using SQLitePCL;
using Welremex;

namespace Saving
{
	/// <summary>
	/// Small helpers over the raw SQLite API.
	/// </summary>
	public static class SQLiteHelper
	{
		/// <summary>
		/// Copies a blob column into a pooled ByteBuilder (dispose it).
		/// </summary>
		public static ByteBuilder ReadColumnBlob(sqlite3_stmt stmt, int column) {
			ReadOnlySpan<byte> blob = raw.sqlite3_column_blob(stmt, column);
			ByteBuilder builder = ByteBuilder.Get();
			builder.SetLength(blob.Length);
			blob.CopyTo(builder.Array);
			return builder;
		}

		/// <summary>
		/// Binds values to the ? parameters in order: null, int, long, double, string or byte[].
		/// </summary>
		public static void Bind(sqlite3_stmt stmt, object[] values) {
			for (int i = 0; i < values.Length; i++) {
				switch (values[i]) {
					case null: raw.sqlite3_bind_null(stmt, i + 1); break;
					case int v: raw.sqlite3_bind_int(stmt, i + 1, v); break;
					case long v: raw.sqlite3_bind_int64(stmt, i + 1, v); break;
					case double v: raw.sqlite3_bind_double(stmt, i + 1, v); break;
					case string v: raw.sqlite3_bind_text(stmt, i + 1, v); break;
					case byte[] v: raw.sqlite3_bind_blob(stmt, i + 1, v); break;
					default: throw new ArgumentException("Cannot bind " + values[i].GetType());
				}
			}
		}
	}
}

namespace Shared.WorldConverting.Internals
{
	/// <summary>
	/// The world database as the converters open it, outside a running server.
	/// </summary>
	public class WorldDB : Saving.WorldDB
	{
		public WorldDB(string path) : base(path) { }
	}
}

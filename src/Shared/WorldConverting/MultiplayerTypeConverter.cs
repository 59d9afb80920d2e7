using Newtonsoft.Json.Linq;
using Welremex;
using Shared;
using Shared.WorldConverting.Internals;
using Steamworks;

namespace Shared.WorldConverting
{
	/// <summary>
	/// Handles conversion between multiplayer and single player game types.
	/// 
	/// Note that this is not to be used while the game is running.
	/// </summary>
	public class MultiplayerTypeConverter
	{
		private const string MAGIC_SP_ID_KEY = "singleplayer_playerid";

		private readonly string worldPath;

		/// <summary>
		/// Builds the path relative to the working directory from a save name only.
		/// </summary>
		public MultiplayerTypeConverter(string worldName)
		{
			this.worldPath = "gamedata/savegames/" + worldName;
		}
		/// <summary>
		/// The int argument is ignored and only makes this overload's signature differ from the
		/// save-name one.
		/// </summary>
		public MultiplayerTypeConverter(string fullPath, int trash)
		{
			this.worldPath = fullPath;
		}

		/// <summary>
		/// Run this if you want to keep using the save in single player mode. 
		///
		/// Saves should be versioned upon use in case the format changes and partial support is offered.
		/// </summary>
		public void PlayMultiplayerAsSingleplayer(Steamworks.CSteamID playerSteamID)
		{
			JToken worldConfig = JSONHelper.DeserializeToToken($"{worldPath}/worldconfig.json");

			// allow for some error tolerance
			int worldType = WorldConfigFile.WorldTypeSingleplayer;
			if(worldConfig is JObject configObject && configObject.TryGetValue("WorldType", out var worldTypeToken)) {
				worldType = worldTypeToken.Value<int>();
			}

			if(worldType == WorldConfigFile.WorldTypeSingleplayer) {
				return; // nothing needs to be done, saves by default are compatible with sp
			}

			using(var database = new WorldDB($"{worldPath}/world.sqlite3")) {

				// The player ID is recorded inside a transaction so
				// ConvertSinglePlayerToMultiplayer can map it back to a Steam ID later.
				database.BeginTransaction();
				if(database.TryGetPlayerID(playerSteamID.m_SteamID, out int playerID)) {
					database.SetWorldKeyValue(MAGIC_SP_ID_KEY, playerID);
				}
				database.CommitTransaction();
			}
		}

		/// <summary>
		/// Run this if you want to keep using a single player save in multiplayer mode. 
		/// 
		/// Note the world type will be converted to <see cref="WorldConfigFile.WorldTypeMultiplayer"/> to save the user from shooting themselves in the foot.
		/// </summary>
		public void ConvertSinglePlayerToMultiplayer(Steamworks.CSteamID playerSteamID)
		{

			using(var database = new WorldDB($"{worldPath}/world.sqlite3")) {

				database.BeginTransaction();
				// Reverses PlayMultiplayerAsSingleplayer by giving the stored player row the new
				// Steam ID, so that player keeps their progress.
				if(database.TryGetWorldKeyValue(MAGIC_SP_ID_KEY, out var keyToken)) {
					int oldID = keyToken.Value<int>();
					Log.Write($"[Converter] Found singleplayer ID {oldID}, setting it to use steamID {playerSteamID.m_SteamID}");
					database.SetSteamIDForPlayerID(oldID, playerSteamID.m_SteamID);
				}else {
					Log.Write("[Converter] Found no singleplayer ID; so we'll let the game generate new IDs");
				}
				database.CommitTransaction();
			}

			var worldConfig = JSONHelper.DeserializeToToken($"{worldPath}/worldconfig.json");

			if(worldConfig is JObject configObject) {
				// Without a WorldType the config counts as Either and is left as it is; only
				// single-player configs are changed.
				int worldType = WorldConfigFile.WorldTypeEither;
				if(configObject.TryGetValue("WorldType", out var worldTypeToken)) {
					worldType = worldTypeToken.Value<int>();
				}

				Log.Write($"[Converter] Current worldconfig type: {worldType}");
				
				if(worldType == WorldConfigFile.WorldTypeSingleplayer) {
					configObject["WorldType"] = WorldConfigFile.WorldTypeMultiplayer;
					JSONHelper.SerializeToken($"{worldPath}/worldconfig.json", worldConfig);
				}
			}
		}
	}
}

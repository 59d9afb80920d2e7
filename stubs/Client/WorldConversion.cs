// Stands in for the game client's world conversion between its single player and multiplayer game types:
// `Client convert <world folder> <singleplayer|multiplayer> <steam id>` runs MultiplayerTypeConverter on a saved world
// that no server is running, and prints what the conversion reads and changes before and after: the world type in
// worldconfig.json, the world key singleplayer_playerid and the player that holds the steam id.
using System;
using Newtonsoft.Json.Linq;
using Shared.WorldConverting;
using Steamworks;
using Welremex;

public static class WorldConversion
{
    public const string Usage = "       Client convert <world folder> <singleplayer|multiplayer> <steam id>   (with no server running the world)";

    public static int Run(string[] args)
    {
        if (args.Length != 4 || (args[2] != "singleplayer" && args[2] != "multiplayer") || !ulong.TryParse(args[3], out ulong steamID))
        {
            Console.Error.WriteLine(Usage);
            return 2;
        }
        string folder = args[1].TrimEnd('/');
        Print("before", folder, steamID);
        var converter = new MultiplayerTypeConverter(folder, 0);
        if (args[2] == "singleplayer")
            converter.PlayMultiplayerAsSingleplayer(new CSteamID(steamID));
        else
            converter.ConvertSinglePlayerToMultiplayer(new CSteamID(steamID));
        Print("after", folder, steamID);
        return 0;
    }

    static void Print(string when, string folder, ulong steamID)
    {
        JToken config = JSONHelper.DeserializeToToken(folder + "/worldconfig.json", null);
        using (var database = new Saving.WorldDB(folder + "/world.sqlite3"))
        {
            string singleplayerID = database.TryGetWorldKeyValue("singleplayer_playerid", out JToken id) ? id.ToString() : "none";
            string holder = database.TryGetPlayerID(steamID, out int playerID) ? playerID.ToString() : "none";
            Console.WriteLine("{0}: WorldType {1}, singleplayer_playerid {2}, player with steam id {3}: {4}", when, config?["WorldType"]?.ToString() ?? "none", singleplayerID, steamID, holder);
        }
    }
}

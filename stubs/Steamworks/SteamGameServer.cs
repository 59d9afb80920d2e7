// Stands in for Steam's game server interface: Steam is absent, so nothing is sent and calls report failure.
namespace Steamworks
{
    public static class SteamGameServer
    {
        public static bool BUpdateUserData(CSteamID steamIDUser, string playerName, uint score) => false;
    }
}

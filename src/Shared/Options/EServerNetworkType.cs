/*
 * Server networking modes; Invalid, listed first, is the default value.
 */
namespace Shared.Options
{
    public enum EServerNetworkType
    {
        Invalid,
        Singleplayer,
        LocalHost,
        SteamOnline,
        SteamNonPublic,
        SteamListen,
        SteamDebugDedicatedServer,
        SteamDebugServer
    }
}

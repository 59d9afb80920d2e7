using Shared.Options;
using Welremex;

// Steam sign-in and hosting. Steam is not available here: it never initializes.
public static class SteamManager
{
    public static bool IsInitialized => false;

    public static void Initialize(EServerNetworkType type)
    {
        Log.WriteError("Cannot start networking type {0}: Steam is not available", type);
    }

    public static void StartLinuxDedicatedServerWorkaround()
    {
        Log.WriteWarning("Steam is not available; no dedicated server workaround started");
    }
}

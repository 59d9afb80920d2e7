/// <summary>
/// The effects consumer the server fetches from the mod loader (ServerManager.Effects).
/// </summary>
public class EffectsTracker : ModLoaderInterfaces.IModCallbackConsumer
{
}

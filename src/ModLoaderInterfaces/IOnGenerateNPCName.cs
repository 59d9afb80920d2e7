namespace ModLoaderInterfaces
{
    /// <summary>Called when an NPC name is made.</summary>
    public interface IOnGenerateNPCName : IModCallbackConsumer
    {
        void OnGenerateNPCName(NPC.NPCNames.NamingContext context);
    }
}

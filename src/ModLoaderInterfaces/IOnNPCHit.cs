namespace ModLoaderInterfaces
{
    /// <summary>Called when an NPC is hit; may change the result.</summary>
    public interface IOnNPCHit : IModCallbackConsumer
    {
        void OnNPCHit(NPC.NPCBase npc, ModLoader.OnHitData hit);
    }
}

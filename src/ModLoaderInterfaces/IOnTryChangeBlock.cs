namespace ModLoaderInterfaces
{
    /// <summary>Called before a block changes; may cancel, consume or rewrite the change.</summary>
    public interface IOnTryChangeBlock : IModCallbackConsumer
    {
        void OnTryChangeBlock(ModLoader.OnTryChangeBlockData data);
    }
}

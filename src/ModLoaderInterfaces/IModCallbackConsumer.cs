namespace ModLoaderInterfaces
{
    /// <summary>Marks a class the mod loader instantiates once and registers for each callback interface it implements.</summary>
    public interface IModCallbackConsumer
    {
    }
}

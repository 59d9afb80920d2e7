/*
 * Job that keeps a settable crafting config index and exposes its owning colony.
 */
namespace Jobs
{
    public interface IJobCraftingConfigIndexProvider
    {
        ushort CraftingConfigIndex { get; set; }
        Colony Owner { get; }
    }
}

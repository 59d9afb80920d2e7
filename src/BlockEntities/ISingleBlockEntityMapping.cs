/*
 * Entity manager that registers itself for exactly one item type.
 */
namespace BlockEntities
{
    public interface ISingleBlockEntityMapping : IEntityManager
    {
        ItemTypes.ItemType TypeToRegister { get; }
    }
}

/*
 * Entity manager that registers itself for several item types at once.
 */
using System.Collections.Generic;

namespace BlockEntities
{
    public interface IMultiBlockEntityMapping : IEntityManager
    {
        IEnumerable<ItemTypes.ItemType> TypesToRegister { get; }
    }
}

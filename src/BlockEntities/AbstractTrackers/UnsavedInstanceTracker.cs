/*
 * Abstract base for trackers that hold one T instance per block position in an InstanceTracker<T>,
 * filtered by a Types array. Subclasses implement the change, load and unload handlers, and the
 * load and unload handlers receive the raw ushort type id.
 */
using System.Collections.Generic;
using BlockEntities.Helpers;
using Welremex;

namespace BlockEntities.AbstractTrackers
{
    public abstract class UnsavedInstanceTracker<T> : ILoadedByPositionType, IChangedWithType, IUnloadedByPositionType,
        IMultiBlockEntityMapping, IEntityManager
    {
        public InstanceTracker<T> Positions { get; protected set; }
        protected ItemTypes.ItemType[] Types;
        public abstract void OnChangedWithType(Chunk chunk, BlockChangeRequestOrigin origin, Vector3Int blockPosition,
            ItemTypes.ItemType typeOld, ItemTypes.ItemType typeNew);

        public abstract void OnLoadedPositionType(Chunk chunk, Vector3Int blockPosition, ushort type);

        public abstract void OnUnloadedPositionType(Chunk chunk, Vector3Int blockPosition, ushort type);
        
        public virtual IEnumerable<ItemTypes.ItemType> TypesToRegister => Types;
        
        /// <summary>
        /// regionSizePow goes straight to InstanceTracker, with the same default of 7 that
        /// BasicPositionTracker uses.
        /// </summary>
        protected UnsavedInstanceTracker(int regionSizePow = 7)
        {
            Positions = new InstanceTracker<T>(regionSizePow);
        }
    }
}

/*
 * Declares a class-level marker attribute that carries a float sort key, which defaults to 0, and
 * a struct that describes one neighbour of a changed block, where the neighbour's absolute
 * position is derived from the change position plus an offset.
 */
using System;
using Welremex;

namespace BlockEntities
{
    ///   Automatically registers a block calls back
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public class BlockEntityAutoLoaderAttribute : Attribute
    {
        public float CallbackSortIndex { get; }

        public BlockEntityAutoLoaderAttribute()
        {
            CallbackSortIndex = 0;
        }

        public BlockEntityAutoLoaderAttribute(float callbackSortIndex)
        {
            CallbackSortIndex = callbackSortIndex;
        }
    }

    public struct AdjacentUpdateData
    {
        public BlockChangeRequestOrigin RequestOrigin;
        public ItemTypes.ItemType OldType;
        public ItemTypes.ItemType NewType;
        public Vector3Int ChangePosition;
        public Vector3Int UpdatePositionOffset;
        public ItemTypes.ItemType UpdatePositionType;
        /// <summary>
        /// Example: a change at (5,10,5) with an offset of (0,1,0) gives an update position of
        /// (5,11,5).
        /// </summary>
        public Vector3Int UpdatePosition => ChangePosition + UpdatePositionOffset;
    }
}

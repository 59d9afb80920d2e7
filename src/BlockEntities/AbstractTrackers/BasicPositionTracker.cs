/*
 * Keeps a set of block positions whose type is in Types, adding a position when such a block is
 * placed or its chunk loads and removing it when the block is broken or its chunk unloads.
 * OnChangedWithType checks the old and new types and calls OnAdded or OnRemoved only when
 * membership in Types changes. TryGetClosestInColony searches the tracked positions for the
 * nearest one that lies near one of the colony's banners and passes a standing check.
 */
using System.Collections.Generic;
using BlockEntities.Helpers;
using BlockEntities.Implementations;
using Welremex;
using Welremex.Collections;

namespace BlockEntities.AbstractTrackers
{
    public abstract class BasicPositionTracker : ILoadedByPosition, IChangedWithType, IUnloadedByPosition,
        IMultiBlockEntityMapping, IEntityManager
    {
        public PositionTracker Positions { get; protected set; }
        protected ItemTypes.ItemType[] Types;
        public virtual IEnumerable<ItemTypes.ItemType> TypesToRegister => Types;

        protected BasicPositionTracker(int regionSizePow = 7)
        {
            Positions = new PositionTracker(regionSizePow);
        }

        public virtual void OnChangedWithType(Chunk chunk, BlockChangeRequestOrigin origin, Vector3Int blockPosition,
            ItemTypes.ItemType typeOld, ItemTypes.ItemType typeNew)
        {
            // Membership is tested by reference, so each entry in Types must be the same ItemType
            // object that the world reports.
            bool wasAssigner = Types.ContainsByReference(typeOld);
            bool isAssigner = Types.ContainsByReference(typeNew);
            // Both in Types or both outside it: replacing one tracked type with another keeps the
            // position, and untracked-to-untracked changes are ignored.
            if (wasAssigner == isAssigner)
            {
                return;
            }

            if (wasAssigner)
            {
                OnRemoved(chunk, blockPosition);
            }
            else
            {
                OnAdded(chunk, blockPosition);
            }
        }

        public virtual void OnAdded(Chunk chunk, Vector3Int blockPosition)
        {
            Positions.TryAdd(blockPosition);
        }

        public virtual void OnRemoved(Chunk chunk, Vector3Int blockPosition)
        {
            Positions.TryRemove(blockPosition);
        }

        public virtual void OnLoadedPosition(Chunk chunk, Vector3Int blockPosition)
        {
            Positions.TryAdd(blockPosition);
        }

        public virtual void OnUnloadedPosition(Chunk chunk, Vector3Int blockPosition)
        {
            Positions.TryRemove(blockPosition);
        }


        public virtual bool TryGetClosestInColony(Colony colony, Vector3Int source, out Vector3Int found)
        {
            // The colony's exclusive radius is used twice: as the search limit and as the allowed
            // distance from a banner.
            int excluze = ServerManager.ServerSettings.Colony.ExclusiveRadius;
            (StructList<BannerTracker.Banner> banners, int exclRadius) data = (colony.Banners, excluze);
            return Positions.TryGetClosestWhere(source, CanStandNearAndNearBanner, ref data, out found, excluze);
        }

        /// <summary>
        /// Filter for TryGetClosestWhere; the tuple is passed by ref so no closure is needed.
        /// </summary>
        private static bool CanStandNearAndNearBanner(Vector3Int pos, ref (StructList<BannerTracker.Banner> banners, int exclRadius) data)
        {
            if (!data.banners.HasWithinRange(pos, data.exclRadius))
            {
                return false;
            }

            // When the pathing check cannot answer, the position is still accepted, so only a
            // definite "cannot stand" rejects it.
            if (AI.PathingManager.TryCanStandNear(pos, out bool result, out _))
            {
                return result;
            }

            return true;
        }
    }
}

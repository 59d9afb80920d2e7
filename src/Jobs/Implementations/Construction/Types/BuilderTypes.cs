using System;
using Blueprints;
using NPC;
using Welremex;

namespace Jobs.Implementations.Construction.Types
{
    // Builds a blueprint (rotated, optionally mirrored) in the area.
    public class BlueprintBuilder : IConstructionType
    {
        public Blueprint Blueprint;
        public VoxelSide Rotation;
        public bool FlipX, FlipZ;

        public BlueprintBuilder(Blueprint blueprint, VoxelSide rotation, bool flipX, bool flipZ)
        {
            Blueprint = blueprint;
            Rotation = rotation;
            FlipX = flipX;
            FlipZ = flipZ;
        }

        public int OnStockpileNewItemCount { get { return 0; } }

        public void DoJob(IIterationType iterationType, IAreaJob areaJob, ConstructionJobInstance job, ref NPCBase.NPCState state)
        {
            throw new NotImplementedException("builder step: place the blueprint's block for the iterator's position (taken from the stockpile), retry attachments later, remove the area when done");
        }
    }

    // Replaces every block of one type in the area by another type.
    public class BuilderReplace : IConstructionType
    {
        public ItemTypes.ItemType From, To;

        public BuilderReplace(ItemTypes.ItemType from, ItemTypes.ItemType to)
        {
            From = from;
            To = to;
        }

        public int OnStockpileNewItemCount { get { return 0; } }

        public void DoJob(IIterationType iterationType, IAreaJob areaJob, ConstructionJobInstance job, ref NPCBase.NPCState state)
        {
            throw new NotImplementedException("replace step: at the iterator's position swap From for To (To taken from the stockpile, From's drops gathered), remove the area when the iterator ends");
        }
    }
}

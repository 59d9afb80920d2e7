/*
 * Holds the per-block state of a researcher job and saves and loads it: a target bookcase, a
 * chosen recipe with its progress, a bookcase power value, a crafting config index and tool-use
 * data. SetupLoad and SerializeToBytes use the same field order after the base entity data. A
 * leading float marker says which layout follows. Bookcase searches go through the nested
 * BookcaseFinderJob: it is set up on the calling thread, run by the pathing manager, and read back
 * through GetResults. Pathing problems and the client tool set are handed to the job's settings
 * object.
 */
using System;
using Welremex;
using NPC;
using UnityEngine;
using Unity.Mathematics;
using Shared;
using AI;
using Welremex.JSON;
using static TimeCycle;
using Recipes;
using Welremex.Threading;

namespace Jobs.Implementations.Researcher
{
    public class ResearcherInstance : BlockJobInstance, IJobCraftingConfigIndexProvider, IJobInstanceToolsUser
    {
        public EResearcherTarget TargetState = EResearcherTarget.Default;
        public TargetBookcase Target = default;

        /// <summary>
        /// Returned by reference from GetJobInstanceTools, so callers change this stored field
        /// itself. It is written last by SerializeToBytes and read only in the MAGIC_2 layout.
        /// </summary>
        private JobInstanceTools ToolUseData = new();

        public Recipe SelectedRecipe;
        public float SelectedRecipeProgress;
        public int BookcasePower;

        public Chunk ParentChunk;

        /// <summary>
        /// Created once and kept for the life of the instance; each search calls Setup again, which
        /// clears the previous results.
        /// </summary>
        public readonly BookcaseFinderJob TargetFinder = new BookcaseFinderJob();

        public virtual ref JobInstanceTools GetJobInstanceTools()
        {
            return ref ToolUseData;
        }

        public ushort CraftingConfigIndex { get; set; }

        public override ENPCJobPathingProblemResult OnNPCJobPathingProblem(ENPCJobPathingProblemDescription problem)
        {
            return (Settings as ResearcherSettings)?.OnNPCJobPathingProblem(this, problem) ?? ENPCJobPathingProblemResult.ShowPathError;
        }

        public override void SetupLoad(IBlockJobSettings settings, Chunk chunk, Welremex.Vector3Int position, ItemTypes.ItemType type, ByteReader reader)
        {
            // Assigned before the base setup, and kept even when the base marks the instance
            // invalid and the saved data is skipped.
            ParentChunk = chunk;

            base.SetupLoad(settings, chunk, position, type, reader);

            if (!IsValid)
                return;

            if (reader != null)
            {
                // A null reader means there is no saved data. Otherwise the first float is a
                // layout marker, compared against MAGIC_2 and then MAGIC_1.
                var a = reader.ReadF32();

                if (a == MAGIC_2)
                {
                    CraftingConfigIndex = reader.ReadVariableUShort();
                    BookcasePower = reader.ReadVariableInt();

                    var recipeKey = reader.ReadVariableUInt();
                    // A key of 0 means no recipe, and then no progress float follows, which
                    // matches what SerializeToBytes writes.
                    if (recipeKey > 0)
                    {
                        var recipeProg = reader.ReadF32();

                        SelectedRecipe = new RecipeKey(recipeKey).Recipe;
                        SelectedRecipeProgress = recipeProg;
                    }

                    // Only the MAGIC_2 layout carries tool data; after a MAGIC_1 load it keeps its
                    // initial value.
                    ToolUseData.Deserialize(reader);
                }

                else if (a == MAGIC_1)
                {
                    CraftingConfigIndex = reader.ReadVariableUShort();
                    BookcasePower = reader.ReadVariableInt();

                    var recipeKey = reader.ReadVariableUInt();
                    if (recipeKey > 0)
                    {
                        var recipeProg = reader.ReadF32();

                        SelectedRecipe = new RecipeKey(recipeKey).Recipe;
                        SelectedRecipeProgress = recipeProg;
                    }
                }

                else
                {
                    // For an unrecognised marker, two more floats are read and thrown away, and
                    // every field keeps its default.
                    reader.ReadF32();
                    reader.ReadF32();
                }
            }
        }
        public override void SetupCreate(IBlockJobSettings settings, Chunk chunk, Welremex.Vector3Int position, ItemTypes.ItemType type, Colony colony)
        {
            ParentChunk = chunk;

            base.SetupCreate(settings, chunk, position, type, colony);
        }

        public override BlockEntities.ESerializeEntityResult SerializeToBytes(Chunk chunk, Welremex.Vector3Byte blockPosition, ByteBuilder builder)
        {
            var result = base.SerializeToBytes(chunk, blockPosition, builder);
            // Always writes the MAGIC_2 layout, so data written here loads through the first
            // branch of SetupLoad.
            builder.Write(MAGIC_2);
            builder.WriteVariable(CraftingConfigIndex);
            builder.WriteVariable(BookcasePower);

            // The recipe is saved only when its progress is positive. A selected recipe at zero
            // progress is written as key 0 and loads back as no recipe.
            if (SelectedRecipeProgress > 0)
            {
                builder.WriteVariable(SelectedRecipe.Key.Index);
                builder.Write(SelectedRecipeProgress);
            }
            else
            {
                builder.WriteVariable((uint)0);
            }
            ToolUseData.Serialize(builder);
            return result;
        }

        public ToolSet GetClientShownToolSet()
        {
            if (Settings is IBlockJobSettingToolSets iSettings)
            {

                return iSettings.GetClientShownToolSet(this);
            }

            // If the settings lack the tool-set interface, a warning is logged and an empty
            // ToolSet is returned instead of failing.
            Log.WriteWarning("ResearcherInstance requires settings that implement IBlockJobSettingToolSets");
            return new ToolSet();
        }

        const float MAGIC_1 = -10f;
        const float MAGIC_2 = -16f;

        public class BookcaseFinderJob : PathingManager.IPathingThreadAction
        {
            Welremex.Vector3Int startPosition;
            BoundsIntBurst searchBounds;

            ColonyGroup owner;

            ResearcherSettings settings;

            Path foundPath;
            TargetBookcase? foundTarget;

            public void Setup(ResearcherInstance instance, ResearcherSettings settings)
            {
                owner = instance.Owner.ColonyGroup;
                startPosition = instance.NPC.Position;

                // The box is centred on the job block, not on the NPC position where the path
                // starts. It reaches RoughMaxMovementCost blocks out, and the upper corner adds
                // one more block.
                searchBounds = new BoundsIntBurst((int3)(instance.Position - ResearcherSettings.RoughMaxMovementCost),
                                                  (int3)(instance.Position + ResearcherSettings.RoughMaxMovementCost + 1));

                this.settings = settings;

                // Clearing both results stops the reused finder from reporting an earlier target
                // before its next run.
                foundTarget = null;
                foundPath = null;
            }

            public void PathingThreadAction(PathingManager.PathingContext context)
            {
                // Runs on the pathing thread. Only a Success result records a target; every other
                // result leaves foundTarget null.
                switch (context.Pathing.TryFindClosestLandmark(ref context, ref settings.BookPathingSettings,
                    startPosition, settings.BookcaseLandmark,
                    settings.BookcaseFilter, owner,
                    out var blockPosition, out var standPosition, out foundPath,
                    searchBounds))
                {
                    case AI.PathFinder.ELandmarkPathFindingResult.Success:
                        foundTarget = new TargetBookcase { StandPosition = standPosition, BlockPosition = blockPosition };
                        break;
                }
            }

            public (Path, TargetBookcase)? GetResults()
            {
                // Returns the path together with the bookcase only when a target was found,
                // otherwise null.
                return foundTarget != null ? (foundPath, (TargetBookcase)foundTarget) : null;
            }
        }
    }
}

/*
 * Runs the researcher block job. The NPC crafts recipes at its block while BookcasePower is
 * positive, and each finished recipe spends one unit of power. When power runs out, a path search
 * for a grown bookcase is queued. The NPC then walks to the bookcase and consumes its growth to
 * regain one unit. TargetState moves from Default to Searching to Found and back to Default.
 * Recipes taking longer than 15 tooled seconds are crafted in 8–12 second chunks tracked by
 * SelectedRecipeProgress. Results collect in the NPC inventory until OnNPCAtStockpile dumps them.
 */
using System.Collections.Generic;
using System.Linq;
using AI;
using static BlockEntities.Implementations.Bookcases;
using NPC;
using Recipes;
using Shared;

namespace Jobs.Implementations.Researcher {
  public class ResearcherSettings : BlockJobSettingsSpawnableDefault<ResearcherInstance>, IBlockJobSettingToolSets {
    /// <summary>
    /// This caps the movement cost of the bookcase search path set up in the constructor.
    /// </summary>
    public static int RoughMaxMovementCost = 70;

    /// <summary>
    /// A scratch list shared by all instances that is cleared before each use. The crafted-recipe
    /// callback may change it before the results are added.
    /// </summary>
    protected static List<RecipeResult> craftingResults = new List<RecipeResult>();

    public LandmarkType BookcaseLandmark;
    public BookcaseFilter BookcaseFilter;
    public string OnCraftedAudio;
    public ToolSet Tools;
    public ItemTypes.ItemType MissingBookcaseItemType;
    public PathFinder.PathingSettings BookPathingSettings;
    /// <summary>
    /// This maps each rotated block type to the direction the NPC faces while working or idling at
    /// it.
    /// </summary>
    public Dictionary<ItemTypes.ItemType, UnityEngine.Vector3> Directions;

    public ResearcherSettings(string bookCaseLandmarkType, ItemTypes.ItemType mainJobType, string jobName,
      string onCraftedAudio, ToolSet tools, ItemTypes.ItemType missingBookcaseItemType) {
      BookPathingSettings = PathFinder.PathingSettings.DefaultNPC.WithMaxMovementCost(RoughMaxMovementCost);
      MissingBookcaseItemType = missingBookcaseItemType;
      Tools = tools;
      OnCraftedAudio = onCraftedAudio;
      BookcaseFilter = new BookcaseFilter();
      // On failure only a warning is logged and BookcaseLandmark keeps whatever value
      // TryGetLandmarkType left in it.
      if (!ServerManager.PathingManager.LandmarkManager.TryGetLandmarkType(bookCaseLandmarkType, out BookcaseLandmark)) {
        Welremex.Log.WriteWarning("Researcher couldn't find " + bookCaseLandmarkType + " landmarktype");
      }

      if (mainJobType.IsRotatable) {
        BlockTypes = new[] {
          ItemTypes.GetType(mainJobType.RotatedXMinus),
          ItemTypes.GetType(mainJobType.RotatedXPlus),
          ItemTypes.GetType(mainJobType.RotatedZMinus),
          ItemTypes.GetType(mainJobType.RotatedZPlus),
          mainJobType
        };
      } else {
        BlockTypes = new[] { mainJobType };
      }

      // Only types whose parent is rotatable get an entry. Each vector points from the stand spot
      // set by GetJobLocation back toward the block. For example, RotatedXPlus stands at x+1 and
      // looks along -x.
      Directions = BlockTypes
        .Where(type => type.ParentItemType?.IsRotatable ?? false)
        .ToDictionary(type => type, type => {
          var parent = type.ParentItemType;
          if (parent.RotatedXPlus == type.Name) return new UnityEngine.Vector3(-1f, 0f, 0f);
          if (parent.RotatedXMinus == type.Name) return new UnityEngine.Vector3(1f, 0f, 0f);
          if (parent.RotatedZPlus == type.Name) return new UnityEngine.Vector3(0f, 0f, -1f);
          if (parent.RotatedZMinus == type.Name) return new UnityEngine.Vector3(0f, 0f, 1f);
          // A type whose name matches none of the parent's rotations maps to the zero vector.
          return default(UnityEngine.Vector3);
        });
      NPCType = NPC.NPCType.GetByKeyNameOrDefault(jobName);
    }

    public AvailableRecipesEnumerator GetPossibleRecipes(IJob job) {
      return job.Owner.ColonyGroup.RecipeData.GetAvailableRecipes(NPCType);
    }

    /// <summary>
    /// Three cases apply here. A non-researcher instance stands near its own position. A Found
    /// target uses the bookcase's exact stand position. Otherwise the NPC stands one block beside
    /// the job block on the side named by its rotation.
    /// </summary>
    public override JobLocation GetJobLocation(BlockJobInstance instance) {
      if (!(instance is ResearcherInstance researcher)) {
        return new JobLocation { Location = instance.Position, AllowStandingAtOffset = true };
      }

      if (researcher.TargetState == EResearcherTarget.Found) {
        return new JobLocation { Location = researcher.Target.StandPosition, AllowStandingAtOffset = false };
      }

      var blockType = instance.BlockType;
      var location = researcher.Position;
      // Rotated variants are recognised by having a parent type, and an unrotated block keeps its
      // own position with offset standing allowed.
      var isRotated = blockType.ParentType != null;
      if (isRotated) {
        var parent = blockType.ParentItemType;
        if (parent.RotatedXMinus == blockType.Name) {
          location.x--;
        } else if (parent.RotatedXPlus == blockType.Name) {
          location.x++;
        } else if (parent.RotatedZMinus == blockType.Name) {
          location.z--;
        } else if (parent.RotatedZPlus == blockType.Name) {
          location.z++;
        }
      }

      return new JobLocation { AllowStandingAtOffset = !isRotated, Location = location };
    }

    /// <summary>
    /// The branch taken depends on TargetState: Searching reads the path result, Default crafts or
    /// starts a search, and Found (the last branch) takes growth from the reached bookcase.
    /// </summary>
    public override void OnNPCAtJob(BlockJobInstance blockJobInstance, ref NPCBase.NPCState state) {
      if (!(blockJobInstance is ResearcherInstance researcher)) {
        state.SetCooldown(8d, 12d);
        return;
      }

      if (researcher.TargetState == EResearcherTarget.Searching) {
        state.JobIsDone = true;
        // These are the results of the finder queued by StartSearchingNearbyBookcase.
        var result = researcher.TargetFinder.GetResults();
        if (result.HasValue) {
          var (path, target) = result.Value;
          researcher.TargetState = EResearcherTarget.Found;
          researcher.Target = target;
          if (researcher.NPC.ActiveGoal is GoalJob goalJob) {
            // The found path is handed to the active job goal so the NPC walks to the stand
            // position. The short cooldown lets it start moving almost at once.
            goalJob.SetPath(target.BlockPosition, target.StandPosition, path);
          }

          state.SetCooldown(0.1, 0.3);
          return;
        }

        // No bookcase was found, so the NPC idles 8–12 seconds with a missing-item indicator and
        // the idle time is recorded.
        researcher.TargetState = EResearcherTarget.Default;
        var idleTime = Welremex.Random.NextFloat(8f, 12f);
        state.SetIndicator(IndicatorState.NewMissingItemIndicator(idleTime, MissingBookcaseItemType.ItemIndex), true);
        researcher.Owner.Statistics.RecordNPCIdleTime(NPCType, idleTime);
        if (Directions.TryGetValue(researcher.BlockType, out var searchDirection)) {
          researcher.NPC.LookAt(researcher.NPC.Position.Vector + searchDirection);
        }

        return;
      }

      if (researcher.TargetState == EResearcherTarget.Default) {
        // Without bookcase power no recipe is started, and a search is queued instead.
        if (researcher.BookcasePower <= 0) {
          StartSearchingNearbyBookcase(researcher);
          state.SetCooldown(0.3, 0.6);
          return;
        }

        if (Directions.TryGetValue(researcher.BlockType, out var workDirection)) {
          researcher.NPC.LookAt(researcher.NPC.Position.Vector + workDirection);
        }

        // Setting up a recipe moves its requirements into the NPC inventory. When setup fails,
        // TrySetupRecipe has already set an idle indicator.
        if (researcher.SelectedRecipe == null && !TrySetupRecipe(researcher, ref state)) {
          return;
        }

        var owner = researcher.Owner;
        ref var tools = ref researcher.GetJobInstanceTools();
        tools.PrepareUse(owner, ref Tools, ref state.ShouldMoveToToolShop);
        researcher.ParentChunk.SetDirty();

        // This resumes a partly crafted recipe. For example, with Cooldown 40 and progress 25,
        // remaining is 15. If the tooled remaining time is 10, it is below 15 and the recipe
        // finishes now.
        if (researcher.SelectedRecipeProgress > 0f) {
          var remaining = researcher.SelectedRecipe.Cooldown - researcher.SelectedRecipeProgress;
          tools.GetTooledCooldown(remaining, out var tooledRemaining);
          if (tooledRemaining < 15f) {
            tools.RecordUse(ref owner.Statistics, tooledRemaining);
            tools.ConsumeToolTime(tooledRemaining);
            craftingResults.Clear();
            Welremex.Extensions.Add(craftingResults, researcher.SelectedRecipe.Results);
            // The callback may change craftingResults. If it empties the list, only an item
            // indicator with type 0 is shown.
            ModLoader.Callbacks.OnNPCCraftedRecipe.Invoke(researcher, researcher.SelectedRecipe, craftingResults);
            if (craftingResults.Count > 0) {
              state.Inventory.Add((IList<RecipeResult>) craftingResults);
              ShowCrafting(ref state, researcher.SelectedRecipeProgress, researcher.SelectedRecipe.Cooldown, remaining,
                tooledRemaining, craftingResults);
            } else {
              state.SetIndicator(IndicatorState.NewItemIndicator(tooledRemaining, (ushort) 0), true);
            }

            researcher.SelectedRecipeProgress = 0f;
            researcher.SelectedRecipe = null;
            // A finished recipe sends the NPC to the stockpile and spends one unit of power.
            researcher.ShouldTakeItems = true;
            researcher.BookcasePower--;
            state.JobIsDone = true;
          } else {
            var duration = Welremex.Random.NextFloat(8f, 12f);
            // Progress is kept in untooled seconds so it stays comparable with Cooldown. For
            // example, with a duration of 10, tooledRemaining of 30 and remaining of 20, progress
            // grows by about 6.67.
            var progressed = duration / tooledRemaining * remaining;
            tools.RecordUse(ref owner.Statistics, duration);
            tools.ConsumeToolTime(duration);
            ShowCrafting(ref state, researcher.SelectedRecipeProgress, researcher.SelectedRecipe.Cooldown, progressed,
              duration, researcher.SelectedRecipe.Results);
            researcher.SelectedRecipeProgress += progressed;
          }

          if (OnCraftedAudio != null) {
            AudioManager.SendAudio(researcher.Position.Vector, OnCraftedAudio);
          }

          return;
        }

        // Only a fresh recipe reaches this point, and it is checked against the NPC inventory and
        // the job config group before crafting.
        var group = ServerManager.JobConfigManager.GetGroup(new JobConfigKey(owner.ColonyGroup.ColonyGroupID, NPCType,
          researcher.CraftingConfigIndex));
        if (!researcher.SelectedRecipe.IsPossible(researcher.Owner, state.Inventory, group)) {
          researcher.SelectedRecipe = null;
          researcher.SelectedRecipeProgress = 0f;
          state.JobIsDone = true;
          return;
        }

        // Requirements leave the inventory only when crafting starts, so resumed chunks do not
        // take them again.
        state.Inventory.Remove((IList<InventoryItem>) researcher.SelectedRecipe.Requirements);
        var cooldown = researcher.SelectedRecipe.Cooldown;
        tools.GetTooledCooldown(cooldown, out var tooledCooldown);
        // A tooled cooldown of exactly 15 finishes in one step here. When resuming, the split
        // happens at 15 or more instead.
        if (tooledCooldown > 15f) {
          var duration = Welremex.Random.NextFloat(8f, 12f);
          var progressed = duration / tooledCooldown * cooldown;
          tools.RecordUse(ref owner.Statistics, duration);
          tools.ConsumeToolTime(duration);
          researcher.SelectedRecipeProgress = progressed;
          ShowCrafting(ref state, 0f, researcher.SelectedRecipe.Cooldown, progressed, duration,
            researcher.SelectedRecipe.Results);
          state.JobIsDone = false;
        } else {
          tools.RecordUse(ref owner.Statistics, tooledCooldown);
          tools.ConsumeToolTime(tooledCooldown);
          craftingResults.Clear();
          Welremex.Extensions.Add(craftingResults, researcher.SelectedRecipe.Results);
          ModLoader.Callbacks.OnNPCCraftedRecipe.Invoke(researcher, researcher.SelectedRecipe, craftingResults);
          if (craftingResults.Count > 0) {
            state.Inventory.Add((IList<RecipeResult>) craftingResults);
          }

          // Start, used and total are all tooledCooldown, so the indicator shows the whole bar
          // completing in one step.
          ShowCrafting(ref state, 0f, tooledCooldown, tooledCooldown, tooledCooldown, craftingResults);
          researcher.SelectedRecipeProgress = 0f;
          researcher.SelectedRecipe = null;
          researcher.ShouldTakeItems = true;
          researcher.BookcasePower--;
          state.JobIsDone = true;
        }

        if (OnCraftedAudio != null) {
          AudioManager.SendAudio(researcher.Position.Vector, OnCraftedAudio);
        }

        return;
      }

      // The Found state means the NPC has arrived for the bookcase target.
      state.JobIsDone = true;
      // If the NPC is not exactly on the stand position, the target is dropped and the Default
      // branch will search again.
      if (researcher.NPC.Position != researcher.Target.StandPosition) {
        researcher.Target = default(TargetBookcase);
        researcher.TargetState = EResearcherTarget.Default;
        state.SetCooldown(3d, 4d);
        return;
      }

      var bookcasePosition = researcher.Target.BlockPosition;
      var chunkPosition = bookcasePosition.ToChunk();
      if (!World.TryGetChunk(chunkPosition, out var chunk)) {
        state.SetCooldown(8d, 12d);
        return;
      }

      // If the bookcase entity has gone, the target is reset and a shorter cooldown is set.
      if (!chunk.TryGetEntities(out var entities) ||
          !entities.TryGet<BookcaseEntity>(bookcasePosition.ToChunkLocal(), out var bookcase)) {
        researcher.Target = default(TargetBookcase);
        researcher.TargetState = EResearcherTarget.Default;
        state.SetCooldown(0.8, 1.2);
        return;
      }

      // take from the highest grown part of the same stacked bookcase
      var upperPosition = default(Welremex.Vector3Int);
      Chunk upperChunk = null;
      BookcaseEntity upperBookcase = null;
      // Up to four blocks above are checked. The scan stops at the first block that is not a
      // bookcase with the same Tracker, and each grown match overwrites the previous one, so the
      // highest remains. For example, with +1 at stage 2, +2 at stage 0 and +3 on another tracker,
      // +1 is used.
      for (var offset = 1; offset <= 4; offset++) {
        var abovePosition = bookcasePosition.Add(0, offset, 0);
        var aboveChunkPosition = abovePosition.ToChunk();
        // A position in the same chunk reuses its entities, and a position across a chunk boundary
        // is looked up in the world.
        if (aboveChunkPosition == chunkPosition) {
          if (!entities.TryGet<BookcaseEntity>(abovePosition.ToChunkLocal(), out var sameChunkBookcase) ||
              !ReferenceEquals(sameChunkBookcase.Tracker, bookcase.Tracker)) {
            break;
          }

          if (sameChunkBookcase.Stage.Index > 0) {
            upperBookcase = sameChunkBookcase;
            upperPosition = abovePosition;
            upperChunk = chunk;
          }
        } else {
          if (!World.TryGetChunk(aboveChunkPosition, out var aboveChunk) ||
              !aboveChunk.TryGetEntities(out var aboveEntities) ||
              !aboveEntities.TryGet<BookcaseEntity>(abovePosition.ToChunkLocal(), out var otherChunkBookcase) ||
              !ReferenceEquals(otherChunkBookcase.Tracker, bookcase.Tracker)) {
            break;
          }

          if (otherChunkBookcase.Stage.Index > 0) {
            upperBookcase = otherChunkBookcase;
            upperPosition = abovePosition;
            upperChunk = aboveChunk;
          }
        }
      }

      if (upperBookcase != null) {
        chunk = upperChunk;
        bookcase = upperBookcase;
        bookcasePosition = upperPosition;
      }

      // If no growth can be taken, a new search starts at once instead of returning to Default.
      if (!bookcase.TryConsumeGrowth(bookcasePosition, chunk)) {
        state.JobIsDone = false;
        StartSearchingNearbyBookcase(researcher);
        state.SetCooldown(0.1, 0.4);
        return;
      }

      var targetPosition = researcher.Target.BlockPosition;
      var standPosition = researcher.Target.StandPosition;
      // The NPC turns only when the bookcase is horizontally offset. If the bookcase is straight
      // above or below, it does not turn.
      if (targetPosition.x != standPosition.x || targetPosition.z != standPosition.z) {
        researcher.NPC.LookAt(targetPosition.Vector);
      }

      state.SetCooldown(1.5, 3d);
      // One consumed growth gives one unit of power, which pays for one finished recipe.
      researcher.BookcasePower++;
      researcher.Target = default(TargetBookcase);
      researcher.TargetState = EResearcherTarget.Default;
    }

    /// <summary>
    /// A weighted random result is shown, and the indicator duration is jittered by ±3%.
    /// </summary>
    private void ShowCrafting(ref NPCBase.NPCState state, float cdStart, float cdTotal, float cdUsed, float duration,
      List<RecipeResult> results) {
      var shownResult = RecipeResult.GetWeightedRandom(results);
      state.SetIndicator(IndicatorState.NewItemIndicator(
        ServerTimeSpan.FromSeconds(duration * Welremex.Random.NextFloat(0.97f, 1.03f)), shownResult.Type, cdStart, cdUsed,
        cdTotal), true);
    }

    public bool TrySetupRecipe(ResearcherInstance researcher, ref NPCBase.NPCState state) {
      var colonyGroup = researcher.Owner.ColonyGroup;
      var group = ServerManager.JobConfigManager.GetGroup(new JobConfigKey(colonyGroup.ColonyGroupID, NPCType,
        researcher.CraftingConfigIndex));
      // The match result decides between showing a missing item, idling, or selecting a craftable
      // recipe.
      var match = Recipe.MatchRecipe(GetPossibleRecipes(researcher), colonyGroup, group);
      switch (match.MatchType) {
        case Recipe.RecipeMatchType.FoundMissingRequirements: {
          var idleTime = Welremex.Random.NextFloat(8f, 16f);
          state.SetIndicator(
            IndicatorState.NewMissingItemIndicator(idleTime, match.FoundRecipe.FindMissingType(colonyGroup.Stockpile)),
            true);
          researcher.Owner.Statistics.RecordNPCIdleTime(NPCType, idleTime);
          return false;
        }
        case Recipe.RecipeMatchType.AllDone: {
          var idleTime = Welremex.Random.NextFloat(8f, 16f);
          state.SetIndicator(IndicatorState.NewIdleIndicator(idleTime), true);
          researcher.Owner.Statistics.RecordNPCIdleTime(NPCType, idleTime);
          return false;
        }
        case Recipe.RecipeMatchType.FoundCraftable: {
          researcher.SelectedRecipe = match.FoundRecipe;
          researcher.SelectedRecipeProgress = 0f;
          var requirements = researcher.SelectedRecipe.Requirements;
          // Each requirement is added to the NPC inventory and removed from the colony stockpile.
          for (var i = 0; i < requirements.Count; i++) {
            state.Inventory.Add(requirements[i]);
            colonyGroup.Stockpile.TryRemove(requirements[i]);
          }

          return true;
        }
        default:
          return false;
      }
    }

    private void StartSearchingNearbyBookcase(ResearcherInstance researcherInstance) {
      researcherInstance.Target = default(TargetBookcase);
      researcherInstance.TargetState = EResearcherTarget.Searching;
      // The finder is queued on the pathing manager, and its result is read in the Searching
      // branch of OnNPCAtJob.
      researcherInstance.TargetFinder.Setup(researcherInstance, this);
      ServerManager.PathingManager.QueueAction(researcherInstance.TargetFinder);
    }

    /// <summary>
    /// The whole inventory is dumped, including crafted results, and ShouldTakeItems is cleared
    /// until the next finished recipe.
    /// </summary>
    public override void OnNPCAtStockpile(BlockJobInstance blockJobInstance, ref NPCBase.NPCState state) {
      blockJobInstance.ShouldTakeItems = false;
      state.Inventory.Dump(blockJobInstance.Owner);
      state.SetCooldown(0.2, 0.4);
      state.JobIsDone = true;
    }

    public ENPCJobPathingProblemResult OnNPCJobPathingProblem(ResearcherInstance researcherInstance,
      ENPCJobPathingProblemDescription problem) {
      // A pathing problem toward a found bookcase drops the target so the next attempt starts from
      // Default. Other problems show a path error.
      if (researcherInstance.TargetState == EResearcherTarget.Found) {
        researcherInstance.Target = default(TargetBookcase);
        researcherInstance.TargetState = EResearcherTarget.Default;
        return ENPCJobPathingProblemResult.QuickRetryNewLocation;
      }

      return ENPCJobPathingProblemResult.ShowPathError;
    }

    public ToolSet GetClientShownToolSet(BlockJobInstance instance) {
      return Tools;
    }
  }
}

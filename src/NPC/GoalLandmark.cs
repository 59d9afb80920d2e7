/*
 * Walks an NPC to a landmark chosen by a pathing thread, then moves it along the returned path one
 * step per NPC update. QueuePathThreadActionSearchMesh records the start, colony and search
 * bounds, sets pathingThreadResult to IsQueued and queues this object. PathingThreadAction fills
 * in the goal fields, pathToGoal and a result. OnNPCUpdate waits while the result is IsQueued,
 * handles any other result exactly once, and otherwise checks for arrival, recalculation or the
 * next step. Subclasses supply the landmark type, the filter, the error icon, whether a banner may
 * stand in, and what happens on arrival.
 */
using AI;
using static AI.PathFinder;

using BlockEntities;
using BlockEntities.Implementations;

using BlockTypes;

using static ItemTypes;

using Welremex;
using Welremex.Collections.Native;

using Recipes;

using Shared;

namespace NPC
{
	public abstract class GoalLandmark : GoalBase, PathingManager.IPathingThreadAction
	{
		/// <summary>
		/// Position of the landmark block itself. It is null until a search succeeds and is cleared
		/// again on failure or reset.
		/// </summary>
		public Vector3Int? goalLocation;
		/// <summary>
		/// Tile the NPC must stand on to reach the landmark; arrival is tested against this. When
		/// either goal field is null, the next update queues a new search.
		/// </summary>
		public Vector3Int? goalLocationStanding;
		public NPCBase.NPCPath pathToGoal;

		public bool succeeded;

		/// <summary>
		/// Colony captured when the search is queued, so the pathing thread reads it instead of the
		/// NPC; Clear drops the reference.
		/// </summary>
		public Colony pathingThreadContext;

		/// <summary>
		/// Start tile for the search, captured at queue time; HandleStartNotFound may replace it,
		/// and an AdjustPosition result then moves the NPC there.
		/// </summary>
		public Vector3Int pathingThreadPathStart;

		/// <summary>
		/// Hand-off between the threads: IsQueued while the search is pending, None when nothing is
		/// waiting, and any other value is a result for OnNPCUpdate to consume.
		/// </summary>
		public EPathResult pathingThreadResult;

		/// <summary>
		/// Search area: the loaded block bounds of the banner closest to the NPC, or the full int
		/// range when the colony has no banner.
		/// </summary>
		public BoundsIntBurst pathingSearchBounds;

		public static readonly BackupBannerFilter BackupBannerFilterInstance = new BackupBannerFilter();

		public abstract bool AllowBannerFallback { get; }

		public abstract ushort ErrorIconType { get; }

		public abstract ILandmarkFilter LandmarkFilter { get; }

		public abstract LandmarkType LandmarkType { get; }

		public abstract void OnReachedGoal(NPCBase npc);

		public override void Clear()
		{
			pathToGoal.Clear();

			pathingThreadContext = null;
			base.Clear();
		}

		/// <summary>
		/// Reports the standing tile first, then the landmark, and defers to the base only when
		/// neither is set.
		/// </summary>
		public override bool TryGetGoalLocationDebug(out Vector3Int goalLocation)
		{
			if (goalLocationStanding.HasValue)
			{
				goalLocation = goalLocationStanding.Value;
				return true;
			}
			if (this.goalLocation.HasValue)
			{
				goalLocation = this.goalLocation.Value;
				return true;
			}
            return base.TryGetGoalLocationDebug(out goalLocation);
		}

		public override void OnNPCUpdate(NPCBase npc)
		{
			switch (pathingThreadResult)
			{
			case EPathResult.None:
				break;
			case EPathResult.IsQueued:
				return;
			default:
				// The result is copied and reset to None before it is handled, so the same result
				// is never acted on twice.
				EPathResult pathResult = pathingThreadResult;
				pathingThreadResult = EPathResult.None;
				switch (pathResult)
				{
				case EPathResult.Success:
					break;
				case EPathResult.AdjustPosition:
				{
					// The pathing thread moved the start tile. The NPC is placed there and given a
					// walking cooldown along the offset; the next update queues from the new
					// position.
					Vector3Int toMove = pathingThreadPathStart - npc.Position;

					npc.SetPosition(pathingThreadPathStart);
					npc.state.SetCooldownWalking(npc.oneOverSpeed, toMove);

					return;
				}
				case EPathResult.NotFoundViaNavMesh:
				case EPathResult.NotFoundPath:
					// OnFailGoal clears both goal fields, so a later update starts a fresh search.
					this.OnFailGoal(npc);
					return;
				case EPathResult.WaitUnloaded:
					// The goal area is not loaded. The NPC backs off with a longer cooldown, and
					// the goal fields are kept.
					npc.state.SetCooldown(3D, 6D);
					return;
				}
				// Success and None continue to the checks below, which use the goal and path
				// written by the pathing thread.
				break;
			}

			//if we don't have an already maintained goal point, put it into the queue for pathing thread to select one and start pathing to it
			//also search for a new goal point/mesh if the goal location/path failed
			if (!goalLocation.HasValue || !goalLocationStanding.HasValue)
			{
				this.QueuePathThreadActionSearchMesh(npc);
				return;
			}

			//if we have reached the goal, call end behaviour
			if (npc.Position == goalLocationStanding.Value)
			{
				this.OnReachedGoal(npc);
				return;
			}

			//if the goal has failed to some reason (block broken), figure out a suitable path/goal again
			if (pathToGoal.NeedsRecalculation(goalLocationStanding.Value))
			{
				this.OnResetPath(npc);
				return;
			}

			this.OnTryMovePath(npc);
		}

		/// <summary>
		/// Takes one step along pathToGoal and faces the NPC toward it. The step cost (impact)
		/// selects a movement speed, and the walking cooldown is (1 / speed) * oneOverSpeed; for
		/// example, speed 2 and oneOverSpeed 0.5 give 0.25.
		/// </summary>
		private void OnTryMovePath(NPCBase npc)
		{
			Vector3Int tryMoveResult;
			PathingImpactValue impact;

			switch (pathToGoal.TryMoveOne(out tryMoveResult, out impact))
			{
			case NPCBase.NPCPath.EMoveResult.PathInvalid:
				//if the current path is somehow messed up, forget about what to do and move on to finding a new goal point
				this.OnResetPath(npc);
				return;
			case NPCBase.NPCPath.EMoveResult.NotLoaded:
				// Next tile not loaded yet: nothing moves and no cooldown is set, so the step is
				// retried on the next update.
				return;
			}

			Vector3Int direction = tryMoveResult - npc.Position;

			npc.SetDirection(direction.Vector);

			float movementSpeed = PathingSettings.DefaultNPC.movementSpeeds.GetMovementSpeed(impact);
			float timeToMove = (1f / movementSpeed) * npc.oneOverSpeed;
			npc.SetPosition(tryMoveResult, movementSpeed);
			npc.state.SetCooldownWalking(timeToMove, direction);
		}

		/// <summary>
		/// Shows a missing-item indicator with ErrorIconType for a random 12 to 18 and clears the
		/// standing tile. With resetGoalPrimary set to false the landmark is kept.
		/// </summary>
		private void OnFailGoal(NPCBase npc, bool resetGoalPrimary = true)
		{
			npc.SetIndicatorState(IndicatorState.NewMissingItemIndicator(Random.NextFloat(12f, 18f), ErrorIconType), true);
			this.goalLocationStanding = null;
			if (resetGoalPrimary)
			{
				this.goalLocation = null;
			}
		}

		/// <summary>
		/// Drops the path and both goals, then sets a short cooldown; the next update finds the
		/// goals missing and queues a new search.
		/// </summary>
		private void OnResetPath(NPCBase npc)
		{
			this.pathToGoal.Clear();
			this.goalLocationStanding = null;
			this.goalLocation = null;
			npc.state.SetCooldown(0.1, 0.4);
		}

		/// <summary>
		/// All fields the pathing thread reads are written before QueueAction, because the action
		/// may run as soon as it is queued.
		/// </summary>
		private void QueuePathThreadActionSearchMesh(NPCBase npc)
		{
			this.goalLocation = null;
			this.goalLocationStanding = null;
			this.pathingThreadPathStart = npc.Position;
			this.pathingThreadContext = npc.Colony;
			this.pathingThreadResult = EPathResult.IsQueued;
			this.pathingSearchBounds = npc.Colony.GetClosestBanner(npc.Position)?.GetLoadedBlockBounds() ?? new BoundsIntBurst(int.MinValue, int.MaxValue);
			ServerManager.PathingManager.QueueAction(this);
			npc.state.SetCooldown(0.5, 1.5);
		}

		/// <summary>
		/// Runs on the pathing thread. Without a landmark, it looks for the nearest landmark of
		/// LandmarkType that passes LandmarkFilter; if that fails and AllowBannerFallback is set,
		/// it tries banners. With a landmark already set, it searches only a new path to the
		/// standing tile.
		/// </summary>
		public virtual void PathingThreadAction(PathingManager.PathingContext context)
		{
			if (!this.goalLocation.HasValue)
			{
				Vector3Int landmarkLocation;
				Path foundPath;
				Vector3Int foundStandPosition;
				switch (this.GetLandmarkResult(ref context, out landmarkLocation, out foundPath, out foundStandPosition))
				{
				case ELandmarkPathFindingResult.Success:
					goalLocation = landmarkLocation;
					goalLocationStanding = foundStandPosition;
					pathingThreadResult = EPathResult.Success;
					pathToGoal.SetPath(foundPath);
					return;
				case ELandmarkPathFindingResult.StartNotFound:
					HandleStartNotFound(ref context, ref pathingThreadPathStart, ref pathingThreadResult);
					return;
				}

				if (!AllowBannerFallback)
				{
					pathingThreadResult = EPathResult.NotFoundViaNavMesh;
					return;
				}

				switch (this.GetLandmarkResultBannerBackup(ref context, out landmarkLocation, out foundPath, out foundStandPosition))
				{
				case ELandmarkPathFindingResult.Success:
					goalLocation = landmarkLocation;
					goalLocationStanding = foundStandPosition;
					pathingThreadResult = EPathResult.Success;
					pathToGoal.SetPath(foundPath);
					return;
				case ELandmarkPathFindingResult.StartNotFound:
					HandleStartNotFound(ref context, ref pathingThreadPathStart, ref pathingThreadResult);
					return;
				}

				pathingThreadResult = EPathResult.NotFoundViaNavMesh;
				return;
			}

			// Maps direct path results: Fail, OutOfRange, IterationLimit and FailNotConnected
			// become NotFoundPath; NotFoundGoal becomes WaitUnloaded; any unlisted result becomes
			// None.
			PathingSettings settings = PathingSettings.DefaultNPC;
			switch (context.Pathing.TryFindPath(ref context, pathingThreadPathStart, this.goalLocationStanding.Value, out Path foundPath2, ref settings))
			{
			case EPathFindingResult.Success:
				pathingThreadResult = EPathResult.Success;
				pathToGoal.SetPath(foundPath2);
				return;
			case EPathFindingResult.Fail:
			case EPathFindingResult.OutOfRange:
			case EPathFindingResult.IterationLimit:
			case EPathFindingResult.FailNotConnected:
				pathingThreadResult = EPathResult.NotFoundPath;
				return;
			case EPathFindingResult.NotFoundStart:
				HandleStartNotFound(ref context, ref pathingThreadPathStart, ref pathingThreadResult);
				return;
			case EPathFindingResult.NotFoundGoal:
				pathingThreadResult = EPathResult.WaitUnloaded;
				return;
			}
			pathingThreadResult = EPathResult.None;
		}

		private ELandmarkPathFindingResult GetLandmarkResult(ref PathingManager.PathingContext context, out Vector3Int foundLandmark, out Path foundPath, out Vector3Int foundStandPosition)
		{
			return context.Pathing.TryFindClosestLandmark(ref context, ref PathingSettings.DefaultNPC, pathingThreadPathStart, LandmarkType, LandmarkFilter, pathingThreadContext, out foundLandmark, out foundStandPosition, out foundPath, pathingSearchBounds);
		}

		/// <summary>
		/// First searches banner landmarks through BackupBannerFilter inside the search bounds.
		/// Failing that, it paths straight to the colony's closest banner with a 3,000-node cap and
		/// uses the banner tile as both landmark and standing spot. A missing banner and a failed
		/// path both return IterationLimit, which the caller turns into NotFoundViaNavMesh.
		/// </summary>
		private ELandmarkPathFindingResult GetLandmarkResultBannerBackup(ref PathingManager.PathingContext context, out Vector3Int foundLandmark, out Path foundPath, out Vector3Int foundStandPosition)
		{
			ELandmarkPathFindingResult forwardBannerResult = context.Pathing.TryFindClosestLandmark(ref context, ref PathingSettings.DefaultNPC, pathingThreadPathStart, LandmarkManager.BannerType, BackupBannerFilterInstance, pathingThreadContext, out foundLandmark, out foundStandPosition, out foundPath, pathingSearchBounds);
			if (forwardBannerResult == ELandmarkPathFindingResult.Success)
			{
				return forwardBannerResult;
			}

			//if all fails, just get closest reachable banner by first-come-first-serve sorting
			BannerTracker.Banner banner = pathingThreadContext.GetClosestBanner(pathingThreadPathStart);
			if (banner == null)
			{
				//no banner in colony fail
				return ELandmarkPathFindingResult.IterationLimit;
			}

			PathingSettings bannerSettings = PathingSettings.DefaultNPC;
			bannerSettings.nodeIterationLimit = 3_000;
			if (context.Pathing.TryFindPath(ref context, pathingThreadPathStart, banner.Position, out foundPath, ref bannerSettings) == EPathFindingResult.Success)
			{
				foundLandmark = banner.Position;
				foundStandPosition = banner.Position;
				return ELandmarkPathFindingResult.Success;
			}
			return ELandmarkPathFindingResult.IterationLimit;
		}

		/// <summary>
		/// Narrows a chunk's plausible landmarks to the colony's banners through BannerTracker. Any
		/// context that is not a Colony empties the list, so nothing matches.
		/// </summary>
		public class BackupBannerFilter : ILandmarkFilter
		{
			public void CheckLandmarks(Unity.Mathematics.int3 chunkPosition, object context, ref Welremex.Collections.Native.UnsafeNativeSortedList<ushort, PlausibleLandmark, LandmarkSorter, Welremex.Collections.Native.UnsafePersistentAllocator> plausibleLandmarks)
			{
            	if (!(context is Colony colony))
				{
					plausibleLandmarks.Clear();
					return;
				}

				ServerManager.BlockEntityTracker.BannerTracker.FilterLandmarks((Welremex.Vector3Int)chunkPosition, colony, ref plausibleLandmarks);
			}
		}
	}
}

/*
 * Finds a voxel path between two int3 positions with an A*-style search that starts at the goal
 * and expands over per-chunk navmesh nodes until it reaches the start. Its heuristics come from a
 * coarser search over navmesh portals. TryFindPathInternal rejects trivial or invalid requests and
 * seeds two rough searches: a mesh-level one from the goal mesh and a portal-level one from the
 * start mesh. It then expands precise nodes, computing per-mesh portal heuristics lazily as the
 * search enters new meshes or needs a larger step budget. Rough results are memoized in
 * RoughPathingData, and every routine draws on one iteration budget passed by reference.
 * _ReferenceTryFindPathInternal is a simpler variant that uses plain walk distance as its
 * heuristic.
 */
using Welremex;
using Welremex.Collections.Native;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;
using Unity.Burst;
using Unity.Burst.CompilerServices;

namespace AI {
	[BurstCompile(OptimizeFor = OptimizeFor.Performance, FloatMode = FloatMode.Fast)]
	public static partial class PathfinderGeneric<TDebugger> where TDebugger : struct, PathFinder.IPathfinderDebugger {

		/// <summary>
		/// Returns a ref that aliases address zero, so any read or write through the result
		/// dereferences null.
		/// </summary>
		static unsafe ref T ProduceNullRef<T>() where T : unmanaged {
			return ref UnsafeUtility.AsRef<T>(null);
		}

		/// <summary>
		/// Searches from goal to start: each expanded position stores a back pointer toward the
		/// goal, so walking those pointers from start yields the path in start-to-goal order. The
		/// search fills pathFinderContext.Path only on Success, and TDebugger receives callbacks
		/// for every seen and expanded node.
		/// </summary>
		[BurstCompile]
		public static PathFinder.EPathFindingResult TryFindPathInternal(
			ref PathFinder.PathingSettings pathingSettings,
			ref NavWorld pathWorldContext, //set of all navmeshes
			ref PathFinder.PathFinderNativeContext pathFinderContext,
			ref TDebugger debugger
		) {
			// Padding by 10% sets the pruning bound for candidates: with a setting of 100, any
			// node whose key reaches 110 is dropped.
			float maxMovementCost = pathingSettings.maxMovementCost * 1.1f;

			int3 start = pathFinderContext.Start;
			int3 goal = pathFinderContext.Goal;
			int iter_count = pathingSettings.nodeIterationLimit;

			// Settings of 1e9 or more count as unlimited and skip the range test; otherwise the
			// straight estimate is compared with the padded bound.
			if(pathingSettings.maxMovementCost < 1e9f && PathFinder.EstimatedWalkDistance(start, goal) > maxMovementCost) {
				return PathFinder.EPathFindingResult.OutOfRange;
			}

			// A start equal to the goal yields a one-position path; PrepareAddNoResize relies on
			// the positions list already having capacity for it.
			if(math.all(start == goal)) {
				pathFinderContext.Path.Reset(start, goal);
				pathFinderContext.Path.positions.PrepareAddNoResize() = start;
				return PathFinder.EPathFindingResult.Success;
			}

			// Positions at or below y = 0 fail before any mesh lookup.
			if((start.y <= 0) || (goal.y <= 0)) {
				return PathFinder.EPathFindingResult.Fail;
			}

			/* Collect the NavMesh data for the start and goal */
			if(!pathWorldContext.TryGetAssociatedList(goal, out NavMeshPointer goalMesh)) {
				// The goal is looked up first, so when neither position has a mesh the result is
				// NotFoundGoal.
				return PathFinder.EPathFindingResult.NotFoundGoal;
			}

			if(!pathWorldContext.TryGetAssociatedList(start, out NavMeshPointer startMesh)) {
				return PathFinder.EPathFindingResult.NotFoundStart;
			}

			ref NavMesh meshGoal = ref goalMesh.GetRef();
			ref NavMesh meshStart = ref startMesh.GetRef();

			/* If the goal and start are in different graphs, they are in different parts of the world. */
			if(meshGoal.GraphID != meshStart.GraphID) {
				// Meshes with different graph IDs cannot be linked, so the search returns
				// FailNotConnected without expanding anything.
				return PathFinder.EPathFindingResult.FailNotConnected;
			}

			// nodes is the open heap; backPointers is both the closed set and the link table used
			// to rebuild the path.
			pathFinderContext.PreciseData2.Reset();
			ref var precise_nodes = ref pathFinderContext.PreciseData2.nodes;
			ref var precise_back_pointers = ref pathFinderContext.PreciseData2.backPointers;

			ref var roughPath = ref pathFinderContext.RoughData;
			// The rough state keeps start, goal and both aggression factors, which the rough
			// routines below read from it.
			roughPath.ResetDirect(
				start, goal,
				pathingSettings.heuristicAggressionPortal,
				pathingSettings.heuristicAggressionMesh
			);

			// Seeds the mesh-level search from the goal mesh. It must run before the next call,
			// which asks for mesh heuristics of the start mesh's neighbours.
			PrecomputeMeshHeuristicsForRoughPathing(
				ref pathingSettings.movementCosts,
				ref roughPath,
				ref debugger,
				ref meshGoal
			);
			
			// Seeds the portal queue with one node per neighbour of the start mesh and returns the
			// lowest unweighted start-to-goal estimate among them.
			float initialNodeHeuristic = PrecomputeNodeHeuristicsForRoughPathing(
				ref pathingSettings.movementCosts,
				ref iter_count,
				ref roughPath,
				ref debugger,
				maxMovementCost,
				ref meshStart
			);

			// The goal node has zero steps and a zero LastStep, so its back pointer is itself;
			// that self-link ends path reconstruction.
			precise_nodes.Add(float.MaxValue, new PathFinder.PrecisePathingData2.Node(
				goalMesh, 0, initialNodeHeuristic, goal, default(Vector3Byte)
			));

			ref var metaContexts = ref pathFinderContext.PreciseData2.meshContexts;
			// The goal mesh uses the widening variant, so that at least one of its portals
			// resolves when any can be reached within the extra 45 steps it tries.
			var goalMetaContext = GetNavMeshPortalHeuristics_Increase2(
				ref pathingSettings.movementCosts,
				goalMesh,
				ref pathFinderContext.PreciseData2,
				initialNodeHeuristic,
				maxMovementCost,
				ref iter_count,
				ref roughPath,
				ref debugger
			);

			// metaContext caches the context for metaContextMesh so that consecutive nodes in the
			// same mesh skip the lookup.
			int metaContextIndex = metaContexts.InsertReturnIndex(goalMesh, goalMetaContext);
			ref var metaContext = ref metaContexts._Entries.GetRef(metaContextIndex).Value;
			NavMeshPointer metaContextMesh = goalMesh;

			// Each extraction consumes one unit of iter_count. The rough routines decrement the
			// same counter, so costly heuristic work shortens the precise search.
			while(precise_nodes.TryExtractMax(out var pair)) {
				// Post-decrement: a limit of 3 lets 3 extractions through and breaks on the
				// fourth. Rough calls may already have driven the counter to zero or below.
				if(iter_count-- <= 0) {
					break;
				}
				
				var node = pair.value;

				/* Skip if the node has already expanded */
				if(!precise_back_pointers.TryInsertNew(node.Current, node.Current - node.LastStep.Int3)) {
					continue;
				}

				debugger.OnExpandedNode(node);

				/* Reconstruct the path if we are done expanding */
				if(Hint.Unlikely(math.all(node.Current == start))) {
					ref PathNative path = ref pathFinderContext.Path;
					
					path.Reset(start, goal);
					path.positions.Add(start);
					// Steps is the cost accumulated from the goal to the start.
					path.movementCost = node.Steps;

					var iter = start;
					// Following the pointers ends at the goal's self-link, or earlier if a
					// position has no entry.
					while(precise_back_pointers.TryGetValue(iter, out var next)) {
						if(math.all(iter == next)) {
							break;
						}
						path.positions.Add(next);
						iter = next;
					}

					return PathFinder.EPathFindingResult.Success;
				}

				/* Recompute the heuristics if our sources change */
				if(node.Mesh != metaContextMesh) {
					if(!metaContexts.TryFindInternalEntryIndex(node.Mesh, out metaContextIndex)) {
						var newMetaContext = GetNavMeshPortalHeuristics_Increase(
							ref pathingSettings.movementCosts,
							node.Mesh,
							ref pathFinderContext.PreciseData2,
							node.StepsLeftEstimate,
							maxMovementCost,
							ref iter_count,
							ref roughPath,
							ref debugger
						);
						metaContextIndex = metaContexts.InsertReturnIndex(node.Mesh, newMetaContext);
					}
					// Rebinds the ref local, because insertion may relocate entries and the index
					// may refer to a different slot.
					metaContext = ref metaContexts._Entries.GetRef(metaContextIndex).Value;
					metaContextMesh = node.Mesh;
				}

				// A node whose remaining estimate exceeds the budget the portal heuristics were
				// computed with triggers a retry of the unresolved (-1) portals with the larger
				// budget.
				if(node.StepsLeftEstimate > metaContext.UsedStepsLeftMax) {
					PrecomputeNavMeshPortalHeuristics_Increase(
						ref pathingSettings.movementCosts,
						node.Mesh,
						node.StepsLeftEstimate,
						maxMovementCost,
						ref iter_count,
						ref roughPath,
						ref debugger,
						ref metaContext
					);
				}

				ref NavMesh mesh = ref node.Mesh.GetRef();
				// Every internal move in this mesh is scaled by one multiplier looked up from the
				// mesh's pathing impact.
				float movementCost = pathingSettings.movementCosts.GetMovementCost(mesh.NavMeshPathingImpact);

				// Packs the low four bits of x, y and z into a 12-bit index into the chunk's
				// nodes.
				ushort localIndex = GetLocalIndex(node.Current);
				// Connection bits are filtered by the step that led here before any neighbour is
				// generated.
				NavMeshNode meshNode = AllowEnemyConnections(mesh.GetNode(localIndex), node.LastStep);

				var enumerator = new NodeOffsetsEnumerator(meshNode.ConnectionsInternal);
				/* Iterate over local mesh intractions */
				while(enumerator.MoveNext(out var offset)) {
					int3 neighbour = node.Current + offset.Int3;
					// Only expanded positions are skipped; a position that is merely queued may be
					// queued again with another cost.
					if(precise_back_pointers.HasKey(neighbour)) {
						continue;
					}

					// g-cost: for example, 10 steps plus a cost of 1.5 times a step distance of 2
					// gives 13.
					float new_steps = node.Steps + movementCost * PathFinder.EstimatedStepDistance(offset);
					float cool_new_heuristic;
					// In the start mesh the straight walk distance to the start is the estimate.
					// Elsewhere the best portal estimate is used, and neighbours with no resolved
					// portal are dropped.
					if(node.Mesh == startMesh) {
						cool_new_heuristic = PathFinder.EstimatedWalkDistance(neighbour, start) * movementCost;
					} else if(!TryGetCurrentBestPortalHeuristic(
						ref mesh, neighbour, out cool_new_heuristic, ref metaContext, movementCost
					)) {
						continue;
					}

					// f = g + aggression·h; with g 13, h 20 and aggression 1.5 the key is 43, and
					// it is pruned when it reaches the padded maximum.
					float decideHowIntoTheHeapIPutThisThingGoddamnWorstgameever = new_steps + pathingSettings.heuristicAggressionPrecise * cool_new_heuristic;
					if(decideHowIntoTheHeapIPutThisThingGoddamnWorstgameever >= maxMovementCost) {
						continue;
					}

					// The offset becomes LastStep, which sets this node's back pointer and drives
					// AllowEnemyConnections when it is expanded.
					var newNode = new PathFinder.PrecisePathingData2.Node(
						node.Mesh,
						new_steps,
						cool_new_heuristic,
						neighbour,
						offset
					);
					debugger.OnSeenNode(newNode);
					precise_nodes.Add(decideHowIntoTheHeapIPutThisThingGoddamnWorstgameever, newNode);
				}

				/* Iterate over external mesh interactions */
				if(meshNode.ConnectionsExternal != 0) {
					// Every connection of the mesh is scanned; only those starting at this node's
					// local index with a resolved neighbour index go on.
					for(int i = 0; i < mesh.Connections.Length; ++i) {
						ref var connection = ref mesh.Connections.GetRef(i);
						if(connection.startIndex != localIndex || connection.CachedNeighbourIndex < 0) {
							continue;
						}

						int3 neighbour = connection.end.ToWorld(mesh.ChunkPosition);
						// The step to the portal end must map to a direction that survived the
						// filtering in ConnectionsExternal.
						if((NavWorld.TryTranslateToEnum(neighbour - node.Current) & meshNode.ConnectionsExternal) == 0) {
							continue;
						}

						if(precise_back_pointers.HasKey(neighbour)) {
							continue;
						}

						// CachedNeighbourIndex selects the neighbour mesh across this connection
						// and the slot of its portal heuristic.
						NavMeshPointer otherNavMesh = mesh.Neighbours[(int)connection.CachedNeighbourIndex].Pointer;
						ref NavMesh otherMesh = ref otherNavMesh.GetRef();
						float otherNavMeshMovementCost = pathingSettings.movementCosts.GetMovementCost(otherMesh.NavMeshPathingImpact);

						float cool_new_heuristic;
						if(otherNavMesh == startMesh) {
							cool_new_heuristic = PathFinder.EstimatedWalkDistance(neighbour, start) * otherNavMeshMovementCost;
						} else {
							// A mesh first reached through a portal gets the non-widening context,
							// built with the current node's remaining estimate.
							if(!metaContexts.TryFindInternalEntryIndex(otherNavMesh, out metaContextIndex)) {
								var newMetaContext = GetNavMeshPortalHeuristics_Increase(
									ref pathingSettings.movementCosts,
									otherNavMesh,
									ref pathFinderContext.PreciseData2,
									node.StepsLeftEstimate,
									maxMovementCost,
									ref iter_count,
									ref roughPath,
									ref debugger
								);
								metaContextIndex = metaContexts.InsertReturnIndex(otherNavMesh, newMetaContext);
								// The insert may have moved the entries, so the current mesh's ref is fetched again.
								metaContexts.TryFindInternalEntryIndex(metaContextMesh, out int currentIndex);
								metaContext = ref metaContexts._Entries.GetRef(currentIndex).Value;
							}

							ref var otherMetaContext = ref metaContexts._Entries.GetRef(metaContextIndex).Value;
							
							// The neighbour's context is widened with the same rule applied to the
							// current mesh.
							if(node.StepsLeftEstimate > otherMetaContext.UsedStepsLeftMax) {
								PrecomputeNavMeshPortalHeuristics_Increase(
									ref pathingSettings.movementCosts,
									otherNavMesh,
									node.StepsLeftEstimate,
									maxMovementCost,
									ref iter_count,
									ref roughPath,
									ref debugger,
									ref otherMetaContext
								);
							}

							// A neighbour position with no resolved portal in its mesh is not
							// queued.
							if(!TryGetCurrentBestPortalHeuristic(
								ref otherMesh, neighbour, out cool_new_heuristic, ref otherMetaContext, otherNavMeshMovementCost
							)) {
								continue;
							}
						}

						// Crossing cost uses the neighbour mesh's multiplier on the connection's
						// InternalDistance.
						float new_steps = node.Steps + otherNavMeshMovementCost * connection.InternalDistance;
						float decideHowIntoTheHeapIPutThisThingGoddamnWorstgameever = new_steps + pathingSettings.heuristicAggressionPrecise * cool_new_heuristic;
						if(decideHowIntoTheHeapIPutThisThingGoddamnWorstgameever >= maxMovementCost) {
							continue;
						}

						var new_node = new PathFinder.PrecisePathingData2.Node(
							otherNavMesh,
							new_steps,
							cool_new_heuristic,
							neighbour,
							new Vector3Byte(neighbour - node.Current)
						);
						debugger.OnSeenNode(new_node);
						precise_nodes.Add(decideHowIntoTheHeapIPutThisThingGoddamnWorstgameever, new_node);
					}
				}
			}

			// Reached when the heap empties or the iteration budget runs out before the start is
			// expanded.
			return PathFinder.EPathFindingResult.Fail;
		}

		/// <summary>
		/// Same goal-to-start search without rough pathing. Its heuristic is the unscaled walk
		/// distance to start, it applies no AllowEnemyConnections filter and no direction test on
		/// external links, and it returns Fail rather than FailNotConnected for separate graphs.
		/// Its range test uses the unpadded maximum.
		/// </summary>
		[BurstCompile]
		public static PathFinder.EPathFindingResult _ReferenceTryFindPathInternal(
			ref PathFinder.PathingSettings pathingSettings,
			ref NavWorld pathWorldContext, //set of all navmeshes
			ref PathFinder.PathFinderNativeContext pathFinderContext,
			ref TDebugger debugger
		) {
			ushort GetLocalIndex(int3 worldPosition) {
				// Same packing as the static GetLocalIndex below.
				return (ushort)math.dot(worldPosition & 15, new int3(1 << 8, 1 << 4, 1 << 0));
			}

			int3 start = pathFinderContext.Start;
			int3 goal = pathFinderContext.Goal;
			int iter_count = pathingSettings.nodeIterationLimit;

			if(pathingSettings.maxMovementCost < 1e9f && PathFinder.EstimatedWalkDistance(start, goal) > pathingSettings.maxMovementCost) {
				return PathFinder.EPathFindingResult.OutOfRange;
			}

			if(math.all(start == goal)) {
				pathFinderContext.Path.Reset(start, goal);
				pathFinderContext.Path.positions.PrepareAddNoResize() = start;
				return PathFinder.EPathFindingResult.Success;
			}

			if((start.y <= 0) || (goal.y <= 0)) {
				return PathFinder.EPathFindingResult.Fail;
			}

			/* Collect the NavMesh data for the start and goal */
			if(!pathWorldContext.TryGetAssociatedList(goal, out NavMeshPointer goalMesh)) {
				return PathFinder.EPathFindingResult.NotFoundGoal;
			}

			if(!pathWorldContext.TryGetAssociatedList(start, out NavMeshPointer startMesh)) {
				return PathFinder.EPathFindingResult.NotFoundStart;
			}

			ref NavMesh meshGoal = ref goalMesh.GetRef();
			ref NavMesh meshStart = ref startMesh.GetRef();

			/* If the goal and start are in different graphs, they are in different parts of the world. */
			if(meshGoal.GraphID != meshStart.GraphID) {
				return PathFinder.EPathFindingResult.Fail;
			}

			ref var nodes = ref pathFinderContext.PreciseData2.nodes;
			ref var back_pointers = ref pathFinderContext.PreciseData2.backPointers;
			// Clears the heap and back pointers directly instead of calling PreciseData2.Reset.
			back_pointers.Clear();
			nodes.Clear();

			// The goal node is seeded with key 0 and an estimate of float.MaxValue.
			nodes.Add(0f, new PathFinder.PrecisePathingData2.Node(
				goalMesh, 0, float.MaxValue, goal, default(Vector3Byte)
			));


			while(nodes.TryExtractMaxValue(out var node)) {
				if(iter_count-- <= 0) {
					break;
				}

				/* Skip if the node has already expanded */
				if(!back_pointers.TryInsertNew(node.Current, node.Current - node.LastStep.Int3)) {
					continue;
				}

				debugger.OnExpandedNode(node);

				/* Reconstruct the path if we are done expanding */
				if(Hint.Unlikely(math.all(node.Current == start))) {
					ref PathNative path = ref pathFinderContext.Path;

					path.Reset(start, goal);
					path.positions.Add(start);
					path.movementCost = node.Steps;

					var iter = start;
					while(back_pointers.TryGetValue(iter, out var next)) {
						if(math.all(iter == next)) {
							break;
						}
						path.positions.Add(next);
						iter = next;
					}
					return PathFinder.EPathFindingResult.Success;
				}

				ref NavMesh mesh = ref node.Mesh.GetRef();
				float movementCost = pathingSettings.movementCosts.GetMovementCost(mesh.NavMeshPathingImpact);

				ushort localIndex = GetLocalIndex(node.Current);
				NavMeshNode meshNode = mesh.GetNode(localIndex);

				var enumerator = new NodeOffsetsEnumerator(meshNode.ConnectionsInternal);

				/* Iterate over local mesh intractions */
				while(enumerator.MoveNext(out var offset)) {
					int3 neighbour = node.Current + offset.Int3;
					if(back_pointers.HasKey(neighbour)) {
						continue;
					}

					float steps = node.Steps + PathFinder.EstimatedStepDistance(offset)*movementCost;
					// The estimate is not multiplied by the movement cost, unlike in
					// TryFindPathInternal.
					float heur = PathFinder.EstimatedWalkDistance(neighbour, start);
					float dist = steps + pathingSettings.heuristicAggressionPrecise*heur;

					// The 10% padding is recomputed for every candidate here.
					if(dist >= pathingSettings.maxMovementCost*1.1f) {
						continue;
					}

					var new_node = new PathFinder.PrecisePathingData2.Node(
						node.Mesh,
						steps,
						heur,
						neighbour,
						offset
					);
					debugger.OnSeenNode(new_node);
					nodes.Add(dist, new_node);
				}

				/* Iterate over external mesh interactions */
				if(meshNode.ConnectionsExternal != 0) {
					for(int i = 0; i < mesh.Connections.Length; ++i) {
						ref var connection = ref mesh.Connections.GetRef(i);
						if(connection.startIndex != localIndex || connection.CachedNeighbourIndex < 0) {
							continue;
						}

						int3 neighbour = connection.end.ToWorld(mesh.ChunkPosition);
						if(back_pointers.HasKey(neighbour)) {
							continue;
						}

						NavMeshPointer otherMesh = mesh.Neighbours[(int)connection.CachedNeighbourIndex].Pointer;
						float otherMovementCost = pathingSettings.movementCosts.GetMovementCost(otherMesh.GetRef().NavMeshPathingImpact);

						float steps = node.Steps + connection.InternalDistance*otherMovementCost;
						float heur = PathFinder.EstimatedWalkDistance(neighbour, start);
						float dist = steps + pathingSettings.heuristicAggressionPrecise*heur;

						if(dist >= pathingSettings.maxMovementCost*1.1f) {
							continue;
						}

						var new_node = new PathFinder.PrecisePathingData2.Node(
							otherMesh,
							steps,
							heur,
							neighbour,
							new Vector3Byte(neighbour - node.Current)
						);
						debugger.OnSeenNode(new_node);
						nodes.Add(dist, new_node);
					}
				}
			}

			return PathFinder.EPathFindingResult.Fail;
		}

		/// <summary>
		/// Takes a copy of the node and trims its connections by the direction of the step that
		/// reached it. Moves heading back against that step are removed, and for nodes with no
		/// external links the internal moves are narrowed further to the step's general direction.
		/// </summary>
		static NavMeshNode AllowEnemyConnections(NavMeshNode node, Vector3Byte takenStep) {
			NavMeshNode temp = node;

			// A step that maps to None leaves the node unchanged; this includes the goal node's
			// zero step.
			ENavMeshNodeConnection takenStepEnum = NavWorld.TryTranslateToEnum(takenStep.Int3);
			if(takenStepEnum == ENavMeshNodeConnection.None) {
				return temp;
			}

			ENavMeshNodeConnection removeConnections;
			// Each cardinal family (the Forward, Up and Down variants) removes the opposite axis
			// mask and the two diagonals on the far side. Each diagonal removes both opposite axis
			// masks and the opposite diagonal.
			switch(takenStepEnum) {
			case ENavMeshNodeConnection.ForwardForward:
			case ENavMeshNodeConnection.ForwardUp:
			case ENavMeshNodeConnection.ForwardDown: {
				removeConnections = ENavMeshNodeConnection.BackMaskAny | ENavMeshNodeConnection.DiagonalBackRight | ENavMeshNodeConnection.DiagonalBackLeft;
			} break;
			case ENavMeshNodeConnection.RightForward:
			case ENavMeshNodeConnection.RightUp:
			case ENavMeshNodeConnection.RightDown: {
				removeConnections = ENavMeshNodeConnection.LeftMaskAny | ENavMeshNodeConnection.DiagonalForwardLeft | ENavMeshNodeConnection.DiagonalBackLeft;
			} break;
			case ENavMeshNodeConnection.LeftForward:
			case ENavMeshNodeConnection.LeftUp:
			case ENavMeshNodeConnection.LeftDown: {
				removeConnections = ENavMeshNodeConnection.RightMaskAny | ENavMeshNodeConnection.DiagonalForwardRight | ENavMeshNodeConnection.DiagonalBackRight;
			} break;
			case ENavMeshNodeConnection.BackForward:
			case ENavMeshNodeConnection.BackUp:
			case ENavMeshNodeConnection.BackDown: {
				removeConnections = ENavMeshNodeConnection.ForwardMaskAny | ENavMeshNodeConnection.DiagonalForwardRight | ENavMeshNodeConnection.DiagonalForwardLeft;
			} break;
			case ENavMeshNodeConnection.DiagonalForwardRight: {
				removeConnections = ENavMeshNodeConnection.LeftMaskAny | ENavMeshNodeConnection.BackMaskAny | ENavMeshNodeConnection.DiagonalBackLeft;
			} break;
			case ENavMeshNodeConnection.DiagonalForwardLeft: {
				removeConnections = ENavMeshNodeConnection.RightMaskAny | ENavMeshNodeConnection.BackMaskAny | ENavMeshNodeConnection.DiagonalBackRight;
			} break;
			case ENavMeshNodeConnection.DiagonalBackLeft: {
				removeConnections = ENavMeshNodeConnection.RightMaskAny | ENavMeshNodeConnection.ForwardMaskAny | ENavMeshNodeConnection.DiagonalForwardRight;
			} break;
			case ENavMeshNodeConnection.DiagonalBackRight: {
				removeConnections = ENavMeshNodeConnection.LeftMaskAny | ENavMeshNodeConnection.ForwardMaskAny | ENavMeshNodeConnection.DiagonalForwardLeft;
			} break;
			default: {
				removeConnections = ENavMeshNodeConnection.None;
			} break;
			}
			ref var internalBits = ref temp.ConnectionsInternal;
			// Operates on the raw ushort bits, so any flag set in removeConnections is cleared
			// from the internal connections.
			internalBits = (ENavMeshNodeConnection)((ushort)internalBits & ~(ushort)removeConnections);

			ref var externalBits = ref temp.ConnectionsExternal;
			externalBits = (ENavMeshNodeConnection)((ushort)externalBits & ~(ushort)removeConnections);

			// The test reads the original node's external bits, so any node that had an external
			// link keeps every connection that the removal step left.
			if(node.ConnectionsExternal != 0) {
				return temp;
			}

			// The mask starts with the taken step itself, so continuing straight is always
			// allowed.
			ENavMeshNodeConnection includeConnections = (ENavMeshNodeConnection)((ushort)takenStepEnum);
			switch(takenStepEnum) {
			// A side opens up only when the node lacks the back diagonal on that side. For
			// example, if DiagonalBackLeft is absent, the Left moves and DiagonalForwardLeft are
			// added.
			case ENavMeshNodeConnection.ForwardForward: {
				includeConnections |= ENavMeshNodeConnection.ForwardMaskAny;
				if((node.ConnectionsInternal & ENavMeshNodeConnection.DiagonalBackLeft) == ENavMeshNodeConnection.None) {
					includeConnections |= ENavMeshNodeConnection.LeftMaskAny | ENavMeshNodeConnection.DiagonalForwardLeft;
				}
				if((node.ConnectionsInternal & ENavMeshNodeConnection.DiagonalBackRight) == ENavMeshNodeConnection.None) {
					includeConnections |= ENavMeshNodeConnection.RightMaskAny | ENavMeshNodeConnection.DiagonalForwardRight;
				}
			} break;
			case ENavMeshNodeConnection.RightForward: {
				includeConnections |= ENavMeshNodeConnection.RightMaskAny;
				if((node.ConnectionsInternal & ENavMeshNodeConnection.DiagonalBackLeft) == ENavMeshNodeConnection.None) {
					includeConnections |= ENavMeshNodeConnection.BackMaskAny | ENavMeshNodeConnection.DiagonalBackRight;
				}
				if((node.ConnectionsInternal & ENavMeshNodeConnection.DiagonalForwardLeft) == ENavMeshNodeConnection.None) {
					includeConnections |= ENavMeshNodeConnection.ForwardMaskAny | ENavMeshNodeConnection.DiagonalForwardRight;
				}
			} break;
			case ENavMeshNodeConnection.LeftForward: {
				includeConnections |= ENavMeshNodeConnection.LeftMaskAny;
				if((node.ConnectionsInternal & ENavMeshNodeConnection.DiagonalBackRight) == ENavMeshNodeConnection.None) {
					includeConnections |= ENavMeshNodeConnection.BackMaskAny | ENavMeshNodeConnection.DiagonalBackLeft;
				}
				if((node.ConnectionsInternal & ENavMeshNodeConnection.DiagonalForwardRight) == ENavMeshNodeConnection.None) {
					includeConnections |= ENavMeshNodeConnection.ForwardMaskAny | ENavMeshNodeConnection.DiagonalForwardLeft;
				}
			} break;
			case ENavMeshNodeConnection.BackForward: {
				includeConnections |= ENavMeshNodeConnection.BackMaskAny;
				if((node.ConnectionsInternal & ENavMeshNodeConnection.DiagonalForwardLeft) == ENavMeshNodeConnection.None) {
					includeConnections |= ENavMeshNodeConnection.LeftMaskAny | ENavMeshNodeConnection.DiagonalBackLeft;
				}
				if((node.ConnectionsInternal & ENavMeshNodeConnection.DiagonalForwardRight) == ENavMeshNodeConnection.None) {
					includeConnections |= ENavMeshNodeConnection.RightMaskAny | ENavMeshNodeConnection.DiagonalBackRight;
				}
			} break;
			// A diagonal step allows its own diagonal and both axis families it combines.
			case ENavMeshNodeConnection.DiagonalForwardRight: {
				includeConnections |= ENavMeshNodeConnection.RightMaskAny;
				includeConnections |= ENavMeshNodeConnection.ForwardMaskAny;
			} break;
			case ENavMeshNodeConnection.DiagonalForwardLeft: {
				includeConnections |= ENavMeshNodeConnection.LeftMaskAny;
				includeConnections |= ENavMeshNodeConnection.ForwardMaskAny;
			} break;
			case ENavMeshNodeConnection.DiagonalBackLeft: {
				includeConnections |= ENavMeshNodeConnection.LeftMaskAny;
				includeConnections |= ENavMeshNodeConnection.BackMaskAny;
			} break;
			case ENavMeshNodeConnection.DiagonalBackRight: {
				includeConnections |= ENavMeshNodeConnection.RightMaskAny;
				includeConnections |= ENavMeshNodeConnection.BackMaskAny;
			} break;
			default: {
				// Up and Down variants of the cardinal steps reach this case and keep only the
				// result of the removal step.
				return temp;
			}
			}
			ref var lol = ref temp.ConnectionsInternal;
			// Only the internal bits are narrowed; in this branch the external bits were already
			// zero.
			lol &= includeConnections;

			return temp;
		}

		/// <summary>
		/// Builds a context for a mesh with one heuristic per neighbour portal, each resolved by
		/// the rough portal search under maximumPortalSteps. Unresolved portals are stored as -1,
		/// and UsedStepsLeftMax records the budget used.
		/// </summary>
		static PathFinder.PrecisePathingData2.NavMeshContext GetNavMeshPortalHeuristics_Increase(
			ref ItemTypes.PathingImpactMovementCostLUT movementCosts,
			NavMeshPointer pointer,
			ref PathFinder.PrecisePathingData2 preciseData,
			float maximumPortalSteps,
			float maxMovementCost,
			ref int nodeIterationLimit,
			ref PathFinder.RoughPathingData data,
			ref TDebugger debugger
		) {
			var result = preciseData.GetMeshContext();
			result.UsedStepsLeftMax = maximumPortalSteps;
			ref var mesh = ref pointer.GetRef();
			// SetCountUnsafe leaves entries uninitialized, and the loop below writes every one of
			// them.
			result.Portals.EnsureSpareCapacity(mesh.Neighbours.Count);
			result.Portals.SetCountUnsafe(mesh.Neighbours.Count);

			for(int i = 0; i < mesh.Neighbours.Count; ++i) {
				ref var portal = ref mesh.Neighbours.GetRef(i);
				ref var resultPortal = ref result.Portals.GetRef(i);

				if(GetCurrentPortalHeuristic_CreateRough(
					ref movementCosts,
					ref nodeIterationLimit,
					ref data,
					ref debugger,
					portal.ID,
					maximumPortalSteps,
					maxMovementCost,
					out float hHeur
				)) {
					resultPortal.Heuristic = hHeur;
				} else {
					resultPortal.Heuristic = -1f;
				}
			}
			return result;
		}

		/// <summary>
		/// Like the variant above, but the budget is raised in steps of 5 up to 45 extra until at
		/// least one portal resolves. For a base of 30 it tries 30, 35, …, 75. UsedStepsLeftMax
		/// keeps the base value, not the widened one.
		/// </summary>
		static PathFinder.PrecisePathingData2.NavMeshContext GetNavMeshPortalHeuristics_Increase2(
			ref ItemTypes.PathingImpactMovementCostLUT movementCosts,
			NavMeshPointer pointer,
			ref PathFinder.PrecisePathingData2 preciseData,
			float maximumPortalSteps,
			float maxMovementCost,
			ref int nodeIterationLimit,
			ref PathFinder.RoughPathingData data,
			ref TDebugger debugger
		) {
			var result = preciseData.GetMeshContext();
			result.UsedStepsLeftMax = maximumPortalSteps;
			ref var mesh = ref pointer.GetRef();
			result.Portals.EnsureSpareCapacity(mesh.Neighbours.Count);
			result.Portals.SetCountUnsafe(mesh.Neighbours.Count);

			for(float step = 0f; step < 50f; step += 5f)
			{
				int portalsFound = 0;
				// Portals resolved in an earlier pass come back from the portalHeuristics cache,
				// so a retry re-runs the rough search only for portals not yet resolved.
				float maxStep = maximumPortalSteps + step;
				for(int i = 0; i < mesh.Neighbours.Count; ++i) {
					ref var portal = ref mesh.Neighbours.GetRef(i);
					ref var resultPortal = ref result.Portals.GetRef(i);

					if(GetCurrentPortalHeuristic_CreateRough(
						ref movementCosts,
						ref nodeIterationLimit,
						ref data,
						ref debugger,
						portal.ID,
						maxStep,
						maxMovementCost,
						out float hHeur
					)) {
						resultPortal.Heuristic = hHeur;
						++portalsFound;
					} else {
						resultPortal.Heuristic = -1f;
					}
				}
				if(portalsFound > 0) {
					break;
				}
			}
			
			return result;
		}

		/// <summary>
		/// Raises the context's budget and retries only the portals still marked negative. Those
		/// that fail again keep -1, and resolved values are never overwritten.
		/// </summary>
		static void PrecomputeNavMeshPortalHeuristics_Increase(
			ref ItemTypes.PathingImpactMovementCostLUT movementCosts,
			NavMeshPointer pointer,
			float maximumPortalSteps,
			float maxMovementCost,
			ref int nodeIterationLimit,
			ref PathFinder.RoughPathingData data,
			ref TDebugger debugger,
			ref PathFinder.PrecisePathingData2.NavMeshContext result
		) {
			result.UsedStepsLeftMax = maximumPortalSteps;
			ref var mesh = ref pointer.GetRef();
			for(int i = 0; i < mesh.Neighbours.Count; ++i) {
				ref var resultPortal = ref result.Portals.GetRef(i);
				if(resultPortal.Heuristic >= 0f) {
					continue;
				}
				if(GetCurrentPortalHeuristic_CreateRough(
					ref movementCosts,
					ref nodeIterationLimit,
					ref data,
					ref debugger,
					mesh.Neighbours.GetRef(i).ID,
					maximumPortalSteps,
					maxMovementCost,
					out float hHeur
				)) {
					resultPortal.Heuristic = hHeur;
				}
			}
		}

		/// <summary>
		/// Returns the lowest sum of a portal's rough estimate and the scaled walk distance from
		/// position to that portal's connection start, or false when no connection has a resolved
		/// portal. For example, an estimate of 12 and a walk of 4 with multiplier 1.5 give 18.
		/// </summary>
		static bool TryGetCurrentBestPortalHeuristic(
			ref NavMesh mesh,
			int3 position,
			out float bestHeuristic,
			ref PathFinder.PrecisePathingData2.NavMeshContext meshContext,
			float stepMultiplier
		) {
			bestHeuristic = float.MaxValue;
			// Connection starts are chunk-local, so the position is made relative to the chunk
			// before distances are measured.
			var relativePosition = new Vector3Byte(position - mesh.ChunkPosition);

			// A first pass over every eighth connection sets a bound early, so the skip below can
			// reject more connections in the full pass.
			for(int i = 0; i < mesh.Connections.Length; i += 8) {
				ref var con = ref mesh.Connections.GetRef(i);
				if(con.CachedNeighbourIndex < 0) {
					continue;
				}

				var portalHeur = meshContext.Portals.GetRef(con.CachedNeighbourIndex).Heuristic;
				if(portalHeur < 0f) { //This neighbour has no path to the target
					continue;
				}

				// The walk term added later is a distance times the multiplier, so with a
				// non-negative multiplier a portal already above the best cannot improve it.
				if(portalHeur > bestHeuristic) { //portal distance exceeds previous portals or missing
					continue;
				}

				float walkDistance = PathFinder.EstimatedWalkDistance(relativePosition, new Vector3Byte(con.startIndex));
				float potentialNewHeur = portalHeur + walkDistance*stepMultiplier;

				bestHeuristic = math.min(bestHeuristic, potentialNewHeur);
			}
			// Covers the remaining connections; indices that are multiples of 8 were handled in
			// the first pass.
			for(int i = 0; i < mesh.Connections.Length; ++i) {
				if(i % 8 == 0) { //already did this loop above
					continue;
				}
				ref var con = ref mesh.Connections.GetRef(i);
				if(con.CachedNeighbourIndex < 0) {
					continue;
				}

				var portalHeur = meshContext.Portals.GetRef(con.CachedNeighbourIndex).Heuristic;
				if(portalHeur < 0f) { //This neighbour has no path to the target
					continue;
				}

				if(portalHeur > bestHeuristic) { //portal distance exceeds previous portals or missing
					continue;
				}

				float walkDistance = PathFinder.EstimatedWalkDistance(relativePosition, new Vector3Byte(con.startIndex));
				float potentialNewHeur = portalHeur + walkDistance*stepMultiplier;

				bestHeuristic = math.min(bestHeuristic, potentialNewHeur);
			}
			// float.MaxValue stays only when no connection contributed.
			return bestHeuristic != float.MaxValue;
		}

		/// <summary>
		/// A cached portal estimate is returned whatever the budget; otherwise the rough portal
		/// search runs, bracketed by the debugger's start and end calls.
		/// </summary>
		static bool GetCurrentPortalHeuristic_CreateRough(
			ref ItemTypes.PathingImpactMovementCostLUT movementCosts,
			ref int nodeIterationLimit,
			ref PathFinder.RoughPathingData data,
			ref TDebugger debugger,
			NavMesh.NeighbourPortalID portal,
			float maximumPortalSteps, //constraint - steps already made
			float maxMovementCost, //constraint - max dist when expanding
			out float resultHeuristic
		) {
			if(data.portalHeuristics.TryGetValue(portal, out var portalData)) {
				resultHeuristic = portalData.heuristic;
				return true;
			}

			debugger.StartPortalPathing();
			bool result = CreateAndTraverseRoughPathingData(
				ref movementCosts,
				ref nodeIterationLimit,
				ref data,
				ref debugger,
				portal,
				maximumPortalSteps,
				maxMovementCost,
				out resultHeuristic
			);
			debugger.EndPortalPathing();
			return result;
		}

		/// <summary>
		/// Packs (x &amp; 15) * 256 + (y &amp; 15) * 16 + (z &amp; 15). For (17, 3, 34) the masked
		/// values are (1, 3, 2), giving 256 + 48 + 2 = 306.
		/// </summary>
		static ushort GetLocalIndex(int3 worldPosition) {
			return (ushort)math.dot(worldPosition & 15, new int3(1 << 8, 1 << 4, 1 << 0));
		}

		/// <summary>
		/// For each neighbour of the start mesh it picks the connection with the lowest estimated
		/// cost to the goal and queues it as a portal node. It returns the smallest unweighted
		/// total among them, or float.MaxValue when the mesh has no neighbours.
		/// </summary>
		static float PrecomputeNodeHeuristicsForRoughPathing(
			ref ItemTypes.PathingImpactMovementCostLUT movementCosts,
			ref int nodeIterationLimit,
			ref PathFinder.RoughPathingData data,
			ref TDebugger debugger,
			float maxMovementCost,
			ref NavMesh currentMesh
		) {
			float desiredMinimum = float.MaxValue;

			float meshMovementCost = movementCosts.GetMovementCost(currentMesh.NavMeshPathingImpact);

			for(int i = 0; i < currentMesh.Neighbours.Count; ++i) {
				ref var neighbor = ref currentMesh.Neighbours.GetRef(i);
				int currentNearestPortal = -1;
				float currentNearestHeuristic = float.MaxValue;
				float heurOfTheMoment = float.MaxValue;

				// The neighbour mesh's estimated cost to the goal, along with the point where the
				// mesh-level search entered that mesh.
				float fucktard2 = CreateAndTraverseRoughPathingData_Heuristic(
					ref movementCosts,
					ref nodeIterationLimit,
					ref data,
					ref debugger,
					neighbor.Pointer,
					maxMovementCost,
					out var endPosition
				);

				float bestHeur = float.MaxValue;

				float thisshouldbethere = fucktard2 * data.portalHeuristicAggression;
				float other_mesh_movement_cost = movementCosts.GetMovementCost(
					neighbor.Pointer.GetRef().NavMeshPathingImpact
				);

				/* Try to find the nearest portal on this mesh */
				for(int j = 0; j < currentMesh.Connections.Length; ++j) {
					ref var portal = ref currentMesh.Connections.GetRef(j);
					if(portal.CachedNeighbourIndex != i) {
						continue;
					}

					// The estimate is dist1, the walk from start to the connection; plus dist2,
					// the crossing; plus dist3, the walk to the neighbour's entry point, weighted;
					// plus the weighted mesh estimate. With 4, 1, 6, aggression 1.2 and a mesh
					// estimate of 10 that gives 4 + 1 + 7.2 + 12 = 24.2.
					float dist1 = PathFinder.EstimatedWalkDistance(data.start, portal.GetStart().ToWorld(currentMesh.ChunkPosition)) * meshMovementCost;
					float dist2 = portal.InternalDistance * other_mesh_movement_cost;
					float dist3 = PathFinder.EstimatedWalkDistance(portal.end.ToWorld(currentMesh.ChunkPosition), endPosition) * other_mesh_movement_cost;
					float new_heur = dist1 + dist2 + dist3*data.portalHeuristicAggression + thisshouldbethere;
					// Strict less-than keeps the first connection on ties.
					if(currentNearestPortal == -1 || new_heur < heurOfTheMoment) {
						currentNearestPortal = j;
						// The node carries only the steps actually walked, dist1 + dist2, which is
						// 5 in the example above.
						currentNearestHeuristic = dist1 + dist2;
						bestHeur = dist3;
						heurOfTheMoment = new_heur;
					}
				}


				var bestPortal = currentMesh.Connections.GetRef(currentNearestPortal).ToWorld(currentMesh.ChunkPosition);
				var pnode = new PathFinder.RoughPathingData.PortalNode(
					neighbor.Pointer,
					bestPortal,
					neighbor.ID,
					currentNearestHeuristic
				);

				debugger.OnSeenPortalNode(data.start, pnode);

				// The weighted estimate is the heap key, and the walked steps travel with the
				// node.
				data.portalNodes.Add(
					heurOfTheMoment,
					pnode
				);

				// The unweighted total, 5 + 10 + 6 = 21 in the example, is what becomes the goal
				// node's initial estimate.
				desiredMinimum = math.min(desiredMinimum, currentNearestHeuristic + fucktard2 + bestHeur);
			}

			return desiredMinimum;
		}

		//performs rough pathfinding until the target portal has been expanded
		//assumes start has already been added to portal nodes
		//return true if a route from start to target exists
		static bool CreateAndTraverseRoughPathingData(
			ref ItemTypes.PathingImpactMovementCostLUT movementCosts,
			ref int nodeIterationLimit,
			ref PathFinder.RoughPathingData data,
			ref TDebugger debugger,
			NavMesh.NeighbourPortalID targetPortalID,
			float maximumSteps,
			float maxMovementCost,
			out float resultHeuristic
		) {
			PathFinder.RoughPathingData.PortalNode current;
			while(true) {
				// An empty queue means every reachable portal has been expanded without reaching
				// the target.
				if(!data.portalNodes.TryPeekMaxValue(out current)) {
					resultHeuristic = float.MaxValue;
					return false;
				}

				/* No point in going forward if we reached the step limit already */
				if(current.StepsToPortalEnd > maximumSteps) {
					// Gives up only when both the peeked node's steps and the key at heap index 0
					// exceed the budget.
					if(data.portalNodes.PeekAtIndex(0).key > maximumSteps) {
						resultHeuristic = float.MaxValue;
						return false;
					}
				}
			
				// Checked before removal, so on exhaustion the peeked node stays queued; the < 0
				// test lets the shared counter reach -1.
				if(nodeIterationLimit-- < 0) {
					resultHeuristic = float.MaxValue;
					return false;
				}
				data.portalNodes.RemoveMaximal();

				// The first expansion of a portal records its steps and entry point; duplicates
				// queued later are skipped. Recording happens before the target check, so the
				// target's estimate is cached as well.
				if(!data.portalHeuristics.TryInsertNew(
					current.ID,
					new PathFinder.RoughPathingData.PortalData(
						current.StepsToPortalEnd,
						current.EntryPortal.end
					)
				)) {
					continue;
				}

				debugger.OnExpandedPortalNode(current);

				ref NavMesh mesh = ref current.Mesh.GetRef();
				float meshMovementCost = movementCosts.GetMovementCost(mesh.NavMeshPathingImpact);

				for(int iportal = 0; iportal < mesh.Neighbours.Count; ++iportal) {
					ref var neighbor = ref mesh.Neighbours.GetRef(iportal);
					// Portals already expanded are not queued again.
					if(data.portalHeuristics.HasKey(neighbor.ID)) {
						continue;
					}

					/* Compute the best portal in this mesh to reach our target portal */
					int currentNearestPortal = -1;
					float currentNearestHeuristic = float.MaxValue;
					float currentInternalSteps = float.MaxValue;
					float new_heuristic;

					// The neighbour mesh's estimated cost to the goal, weighted by the portal
					// aggression.
					new_heuristic = data.portalHeuristicAggression * CreateAndTraverseRoughPathingData_Heuristic(
						ref movementCosts,
						ref nodeIterationLimit,
						ref data,
						ref debugger,
						neighbor.Pointer,
						maxMovementCost,
						out var goalSurrounding
					);

					float neighMeshMovementCost = movementCosts.GetMovementCost(neighbor.Pointer.GetRef().NavMeshPathingImpact);

					for(int i = 0; i < mesh.Connections.Length; ++i) {
						ref var connection = ref mesh.Connections.GetRef(i);
						if(connection.CachedNeighbourIndex != iportal) {
							continue;
						}

						// Same estimate as in PrecomputeNodeHeuristicsForRoughPathing, but
						// measured from this portal's entry point instead of the start.
						float distFromEntryToConnectionStart = PathFinder.EstimatedWalkDistance(
							current.EntryPortal.end,
							connection.GetStart().ToWorld(mesh.ChunkPosition)
						) * meshMovementCost;
						float internalDist = connection.InternalDistance * neighMeshMovementCost;
						float endDist = PathFinder.EstimatedWalkDistance(
							connection.end.ToWorld(mesh.ChunkPosition),
							goalSurrounding
						) * neighMeshMovementCost;
						float heuristic = distFromEntryToConnectionStart + internalDist + endDist*data.portalHeuristicAggression;
						if((currentNearestPortal == -1) || (heuristic < currentNearestHeuristic)) {
							currentNearestPortal = i;
							currentNearestHeuristic = heuristic;
							currentInternalSteps = distFromEntryToConnectionStart + internalDist;
						}
					}

					ref var bestPortal = ref mesh.Connections.GetRef(currentNearestPortal);
					// Key = weighted mesh estimate + steps so far + best connection estimate.
					new_heuristic += current.StepsToPortalEnd + currentNearestHeuristic;
					// The maxMovementCost passed in is already padded by 1.1 in
					// TryFindPathInternal, so this prunes at 1.21 times the setting; a setting of
					// 100 cuts at 121.
					if(new_heuristic > maxMovementCost*1.1f) {
						continue;
					}

					var portalNode = new PathFinder.RoughPathingData.PortalNode(
						neighbor.Pointer,
						bestPortal.ToWorld(mesh.ChunkPosition),
						neighbor.ID,
						current.StepsToPortalEnd + currentInternalSteps
					);
					
					debugger.OnSeenPortalNode(current.EntryPortal.end, portalNode);

					data.portalNodes.Add(
						new_heuristic,
						portalNode
					);
				}

				// The target's neighbours are queued before stopping, so later searches continue
				// past it.
				if(Hint.Unlikely(current.ID == targetPortalID)) {
					break;
				}
			}

			// The result is the accumulated cost from the start through the target portal.
			resultHeuristic = current.StepsToPortalEnd;
			return true;
		}

		/// <summary>
		/// Returns the cached mesh estimate and entry point when present; otherwise it delegates to
		/// CreateAndTraverseRoughPathingData_Heuristic_CreateRough between the debugger's start and
		/// end calls.
		/// </summary>
		static float CreateAndTraverseRoughPathingData_Heuristic(
			ref ItemTypes.PathingImpactMovementCostLUT movementCosts,
			ref int nodeIterationLimit,
			ref PathFinder.RoughPathingData data,
			ref TDebugger debugger,
			NavMeshPointer mesh,
			float maxMovementCost,
			out int3 meshEntry
		) {
			if(data.meshHeuristics.TryGetValue(mesh, out var meshHeur)) {
				meshEntry = meshHeur.meshEntry;
				return meshHeur.meshHeuristic;
			}

			debugger.StartMeshPathing();
			float result = CreateAndTraverseRoughPathingData_Heuristic_CreateRough(
				ref movementCosts,
				ref nodeIterationLimit,
				ref data,
				ref debugger,
				mesh,
				maxMovementCost,
				out meshEntry
			);
			debugger.EndMeshPathing();
			return result;
		}

		/// <summary>
		/// Seeds the mesh-level search at the goal mesh and queues one node for each of its
		/// neighbours.
		/// </summary>
		static void PrecomputeMeshHeuristicsForRoughPathing(
			ref ItemTypes.PathingImpactMovementCostLUT movementCosts,
			ref PathFinder.RoughPathingData data,
			ref TDebugger debugger,
			ref NavMesh currentMesh
		) {
			// The goal mesh's own estimate is 0 and its entry point is the goal; an existing entry
			// is not overwritten.
			data.meshHeuristics.TryInsertNew(
				new NavMeshPointer(ref currentMesh),
				new PathFinder.RoughPathingData.MeshData(0f, data.goal)
			);

			float meshMovementCost = movementCosts.GetMovementCost(currentMesh.NavMeshPathingImpact);

			for(int i = 0; i < currentMesh.Neighbours.Count; ++i) {
				ref var currentPortal = ref currentMesh.Neighbours.GetRef(i);

				/* The heuristic then is just the remaining portal path to the goal plus the distance to this portal
				 * (internal distance of the portal doesn't matter as it is always constant) *
				 * as well as the distance from the portal to the origin of our path, since
				 * we can start going through the portals path from anywhere */
				
				float distToPortalThroughMesh = meshMovementCost * PathFinder.EstimatedWalkDistance(data.goal, currentPortal.Connection.start);
				// The crossing is charged at the neighbour mesh's cost. For example, a walk of 8
				// at cost 1 plus a crossing of 2 at cost 1.5 gives 11 steps.
				float internalPortalDist = movementCosts.GetMovementCost(currentPortal.Pointer.GetRef().NavMeshPathingImpact) * currentPortal.Connection.InternalDistance;
				distToPortalThroughMesh += internalPortalDist;

				// The key adds the weighted walk from the portal end to the start; in the example,
				// 20 × 1.1 gives 11 + 22 = 33.
				float currentHeuristic = distToPortalThroughMesh + PathFinder.EstimatedWalkDistance(currentPortal.Connection.end, data.start)*data.meshHeuristicAggression;

				var node = new PathFinder.RoughPathingData.MeshNode(
					currentPortal.Pointer,
					currentPortal.Connection.end,
					distToPortalThroughMesh
				);

				debugger.OnSeenMeshNode(data.goal, node);

				data.meshNodes.Add(
					currentHeuristic,
					node
				);
			}
		}
	}
}

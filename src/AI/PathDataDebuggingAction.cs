/*
 * Collects debug cube draws for navigation data on the pathing thread and renders them with
 * instanced mesh drawing when Queue is called. Each Queue call either redraws the last finished
 * list or, once the previous run is finished, draws the new results, swaps the two draw lists and
 * hands itself back to the pathing manager. PathingThreadAction then clears the fresh list and
 * fills it through DrawCubeWrapper, based on the flags on the PathDataDebugging instance. It can
 * draw nearby meshes, a best-first walk over connected meshes, shop, banner and custom paths, and
 * a flowfield. Path statistics are written back to that instance. Materials are cached per RGB
 * color so draws batch by color.
 */
using Welremex;
using Welremex.Collections;
using Welremex.Helpers;
using System.Collections.Generic;
using Unity.Mathematics;
using UnityEngine;
using static AI.PathFinder;
using Vector3Int = Welremex.Vector3Int;


namespace AI
{
    public class PathDataDebuggingAction : PathingManager.IPathingThreadAction
    {
        /// <summary>
        /// One cached material per packed color, plus the matrices waiting to be drawn with it. The
        /// capacity of 1000 matches the flush threshold in DrawList.
        /// </summary>
        class DrawMaterial
        {
            public Material Material { get; set; } = null;
            public StructList<Matrix4x4> Matrices = new StructList<Matrix4x4>(1000);
        }
        /// <summary>
        /// Keyed by the packed RGB value built in DrawList, with alpha left out. In this class an
        /// entry is only ever added, never removed, so it grows with each distinct color drawn.
        /// </summary>
        Dictionary<int, DrawMaterial> Materials { get; } = new Dictionary<int, DrawMaterial>(10000);

        /// <summary>
        /// Palette cycled by DebugDrawConnectedMeshes, indexed modulo its length so it wraps after
        /// the last entry.
        /// </summary>
        static readonly Color32[] ColorMap = new Color32[] {
            new Color32(255,0,0,255),new Color32(228,228,0,255),new Color32(0,255,0,255),new Color32(0,255,255,255),new Color32(176,176,255,255),new Color32(255,0,255,255),new Color32(228,228,228,255),new Color32(176,0,0,255),
            new Color32(186,186,0,255),new Color32(0,176,0,255),new Color32(0,176,176,255),new Color32(132,132,255,255),new Color32(176,0,176,255),new Color32(186,186,186,255),new Color32(135,0,0,255),new Color32(135,135,0,255),
            new Color32(0,135,0,255),new Color32(0,135,135,255),new Color32(73,73,255,255),new Color32(135,0,135,255),new Color32(135,135,135,255),new Color32(85,0,0,255),new Color32(84,84,0,255),new Color32(0,85,0,255),
            new Color32(0,85,85,255),new Color32(0,0,255,255),new Color32(85,0,85,255),new Color32(84,84,84,255),
        };

        /// <summary>
        /// IsDone starts true, so the first Queue call schedules a pathing-thread run right away
        /// instead of waiting.
        /// </summary>
        public PathDataDebuggingAction(PathDataDebugging instance, Players.Player player)
        {
            Instance = instance;
            Player = player;
            IsDone = true;
        }

        /// <summary>
        /// Called repeatedly by the owner. It keeps the visuals on screen every call and only
        /// schedules new work once the previous run has set IsDone back to true.
        /// </summary>
        public void Queue()
        {
            if (!IsDone)
            {
                // A run is still in flight and is writing into Draws, so the last completed list
                // is drawn again to keep the picture steady.
                DrawList(ref DrawsPrevious);
                return;
            }

            // The run has finished, so Draws holds its fresh results; draw them now before the
            // swap.
            DrawList(ref Draws);

            // Clear IsDone before queueing so later Queue calls take the redraw branch until
            // PathingThreadAction sets it again.
            IsDone = false;
            // After the swap, DrawsPrevious holds the list just drawn, which is redrawn while
            // pending. Draws holds the older list, which PathingThreadAction clears and refills.
            var t = Draws;
            Draws = DrawsPrevious;
            DrawsPrevious = t;
            ServerManager.PathingManager.QueueAction(this);
        }

        /// <summary>
        /// Runs on the pathing thread with the manager's context. Every draw it produces goes
        /// through DrawCubeWrapper into Draws.
        /// </summary>
        public void PathingThreadAction(PathingManager.PathingContext context)
        {
            // Draws still holds the list from two runs ago after the swap in Queue, so it must be
            // emptied before appending.
            Draws.Clear();

            if (Instance.DrawConnectedNavMeshes) DebugDrawConnectedMeshes(context, Player.PositionVoxelStanding);
            if (Instance.DrawNearbyMeshes) DebugDrawNearbyMeshes(context, Player.PositionVoxelStanding);

            // Path debugging needs an active colony and a position the pathing manager reports as
            // standable. If either TryCanStandAt or its result is false, all four path modes are
            // skipped.
            if (Player.ActiveColony is Colony colony && PathingManager.TryCanStandAt(Player.PositionVoxelStanding, out var canStandHere) && canStandHere) {
                if (Instance.DrawShopPath) DebugShopPathFinding(context, Player.PositionVoxelStanding, Player.ActiveColony, Color.cyan);
                // Uses the banner closest to the player as the goal, in magenta.
                if (Instance.DrawBannerPath) DebugBannerPathFinding(context, Player.PositionVoxelStanding, Player.ActiveColony.GetClosestBanner(Player.PositionVoxelStanding).Position, Color.magenta);
                if (Instance.DrawFlowfield) DebugFlowfieldPathFinding(context, Player.PositionVoxelStanding, Player.ActiveColony);
                // Custom paths reuse the banner routine, with start and goal taken from the
                // coordinates stored on the instance.
                if (Instance.DrawCustomPath) DebugBannerPathFinding(context, new Vector3Int(Instance.CustomPathStart_X, Instance.CustomPathStart_Y, Instance.CustomPathStart_Z), new Vector3Int(Instance.CustomPathGoal_X, Instance.CustomPathGoal_Y, Instance.CustomPathGoal_Z), Color.magenta);
            }

            // Set last, after every append to Draws, so the next Queue call draws this list and
            // swaps it out.
            IsDone = true;
        }

        /// <summary>
        /// Builds a flowfield toward the first banner and bakes it. If the bake succeeds, it looks
        /// up a path from the player's voxel and walks every baked heuristic region, computing its
        /// world bounds and a color. The flowfield is disposed in every case.
        /// </summary>
        void DebugFlowfieldPathFinding(PathingManager.PathingContext context, Vector3Int voxelPosition, Colony activeColony)
        {
            // Indexes the first banner directly, so the colony needs at least one banner here.
            var goal = (int3)activeColony.Banners[0].Position;
            // The field's radius follows the server's maximum zombie spawn radius from the banner
            // settings.
            var radius = ServerManager.ServerSettings.Banner.MaximumZombieSpawnRadius;
            var flowfield = PathFinder.Flowfield.New(
                goal,
                radius,
                PathingSettings.DefaultMonster.movementCosts
            );

            var nativeTimer = new Welremex.NativeTimer();
            nativeTimer.Start();
            var result = context.Pathing.TryBakeFlowfield(ref context, ref flowfield);
            nativeTimer.Stop();

            // On any bake result other than Success, nothing else is done here except the dispose
            // at the end.
            if (result == PathFinder.EFlowFieldBakeResult.Success) {
                Path path;

                nativeTimer.Restart();
                var pathResult = context.Pathing.TryFindFlowfieldPath(ref context, ref flowfield, (int3)voxelPosition, out path);
                nativeTimer.Stop();

                // Walks the raw slots of the ChunkHeuristics table. A slot whose _IsSet value is
                // zero is empty and has no valid entry.
                for (int i = 0; i < flowfield.ChunkHeuristics._IsSet.Length; i++) {
                    if (flowfield.ChunkHeuristics._IsSet[i] == 0) {
                        continue;
                    }

                    var chunkEntry = flowfield.ChunkHeuristics._Entries[i];
                    var chunkKey = chunkEntry.Key;
                    var chunkHeuristics = chunkEntry.Value;

                    // A chunk's heuristics occupy the contiguous range IndexStart up to
                    // IndexMaxExclusive in flowfield.Entries.
                    for (int j = chunkHeuristics.IndexStart; j < chunkHeuristics.IndexMaxExclusive; j++) {
                        var heuristic = flowfield.Entries.GetRef(j);

                        // Min and MaxInclusive are relative to the chunk, so adding the chunk key
                        // gives world coordinates.
                        var min = chunkKey + heuristic.Min.Int3;
                        var max = chunkKey + heuristic.MaxInclusive.Int3;

                        // Distance is scaled by 1/100 and wrapped into [0,1), so the ramp repeats
                        // every 100 units. For example, distance 250 gives 2.5, which wraps to
                        // 0.5, and that color is then darkened halfway toward black.
                        var weight = heuristic.Distance / 100f % 1f;
                        var color = Color32.Lerp((Color32)Color.black, ColorRamp.GetColor(weight), 0.5f);

                        ThreadManager.InvokeOnMainThread(() => {
                        });
                    }
                }

                // The found path is handed back to the Path pool on the main thread only for full
                // or partial success. Other results are logged as a warning.
                if (pathResult == PathFinder.EFlowFieldPathResult.Success || pathResult == PathFinder.EFlowFieldPathResult.SuccessPartial) {
                    ThreadManager.InvokeOnMainThread(() => {
                        Path.Return(path);
                    });
                } else {
                    Log.WriteWarning($"Result = {pathResult}");
                }
            }

            flowfield.Dispose();
        }


#region Shared

        /// <summary>
        /// Seeds OpenNodes with one node per neighbour of the start mesh. Each score is the
        /// estimated walk from the player's world position to the portal start, plus the portal's
        /// internal distance. The node enters its mesh at the portal end and remembers the start
        /// mesh as its predecessor.
        /// </summary>
        void PathToNeighboursStartChunk(Vector3Byte startPosition, ref NavMesh startMesh)
        {
            // The chunk-local start position is turned into world space using the mesh's chunk
            // position, to match the world-space connection points.
            var startWorld = (int3)startPosition.ToWorld(startMesh.ChunkPosition);
            for (int neighbourIndex = 0; neighbourIndex < startMesh.Neighbours.Count; neighbourIndex++) {
                ref var hop = ref startMesh.Neighbours.GetRef(neighbourIndex);

                //find out what the connecting node should be
                float fScore = PathFinder.EstimatedWalkDistance(hop.Connection.start, startWorld) + hop.Connection.InternalDistance;

                OpenNodes.Add(fScore,
                    new NavMeshNode(hop.Connection.end,
                        new NavMeshPointer(ref startMesh),
                        hop.Pointer));
            }
        }

        /// <summary>
        /// Search entry for the connected-mesh walk. Entry is where the walk enters Current, and
        /// Previous is used to skip the hop straight back.
        /// </summary>
        struct NavMeshNode
        {
            public int3 Entry;
            public NavMeshPointer Previous;
            public NavMeshPointer Current;

            public NavMeshNode(int3 entry, NavMeshPointer previous, NavMeshPointer current)
            {
                Entry = entry;
                Previous = previous;
                Current = current;
            }
        }

        /// <summary>
        /// Min-heap keyed by score, with capacity 1000. Both collections are reused across calls
        /// and cleared at the start of DebugDrawConnectedMeshes.
        /// </summary>
        Welremex.Collections.BinaryHeap<float, NavMeshNode> OpenNodes { get; } = new Welremex.Collections.BinaryHeap<float, NavMeshNode>(1000);
        HashSet<NavMeshPointer> ClosedNodes { get; } = new HashSet<NavMeshPointer>();

        /// <summary>
        /// Visits chunks in growing cubic shells around the player's chunk, stepping by 16 up to
        /// range 240. It stops once Draws reaches MAX_DRAWS, so nearer shells are drawn first.
        /// </summary>
        void DebugDrawNearbyMeshes(PathingManager.PathingContext context, Vector3Int playerPosition)
        {
            var playerChunkPos = playerPosition.ToChunk();

            for (int range = 0; range < 256; range += 16) {
                for (int cx = -range; cx <= +range; cx += 16) {
                    for (int cy = -range; cy <= +range; cy += 16) {
                        for (int cz = -range; cz <= +range; cz += 16) {
                            // Skips any offset that lies inside on all three axes, leaving only
                            // the shell surface. Range 0 yields just the player's chunk. Range 16
                            // yields 3×3×3 = 27 offsets minus the one interior cell, which leaves
                            // 26.
                            if (cx != -range && cx != +range) {
                                if (cy != -range && cy != +range) {
                                    if (cz != -range && cz != +range) {
                                        continue;
                                    }
                                }
                            }

                            var targetChunkPos = playerChunkPos.Add(cx, cy, cz);
                            if (context.NavWorld.TryGetNavMeshesInChunk(targetChunkPos, out var list)) {
                                for (int i = 0; i < list.Length; i++) {
                                    // Color comes from the graph ID times 0.14, wrapped into
                                    // [0,1), so meshes of one graph share a color. For example, ID
                                    // 3 gives 0.42.
                                    DrawList(ref list[i], ColorRamp.GetColor((list[i].GraphID.ID * 0.14f) % 1f));
                                }
                            }

                            // Checked once per chunk, so the last chunk may push the count
                            // somewhat past MAX_DRAWS.
                            if (Draws.Count >= PathDataDebugging.MAX_DRAWS)
                                return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Best-first walk over meshes linked by portals, starting at the mesh under the player.
        /// Meshes are expanded in score order, each in the next palette color, until the cheapest
        /// remaining score reaches 300 or the draw cap is hit.
        /// </summary>
        void DebugDrawConnectedMeshes(PathingManager.PathingContext context, Vector3Int playerPosition)
        {
            // If the player's position has no associated mesh, nothing is drawn.
            if (!context.NavWorld.TryGetAssociatedList(playerPosition, out var startList))
                return;

            ref var mesh = ref startList.GetRef();

            DrawList(ref mesh, ColorRamp.GetColor(0));

            ClosedNodes.Clear();
            // The start mesh is closed first so no neighbour can walk back into it.
            ClosedNodes.Add(startList);

            OpenNodes.Clear();
            PathToNeighboursStartChunk(playerPosition.ToChunkLocal(), ref mesh);

            int colorIndex = 0;
            while (OpenNodes.TryExtractKeyValueMin(out var newFScore, out var node)) {
                // The heap yields scores in ascending order, so once one reaches 300 every
                // remaining node would too.
                if (newFScore >= 300)
                    break;

                if (Draws.Count >= PathDataDebugging.MAX_DRAWS)
                    return;

                // The same mesh can be queued several times through different portals. HashSet.Add
                // returns false for repeats, so only the cheapest arrival is expanded.
                if (!ClosedNodes.Add(node.Current))
                    continue;

                ref var meshNext = ref node.Current.GetRef();
                // The palette index advances per expanded mesh and wraps modulo the palette
                // length.
                var color = ColorMap[colorIndex++ % ColorMap.Length];
                DrawList(ref meshNext, color);

                for (int neighbourIndex = 0; neighbourIndex < meshNext.Neighbours.Count; neighbourIndex++) {
                    ref var hop = ref meshNext.Neighbours.GetRef(neighbourIndex);

                    // Skips the portal leading back to the mesh this node came from, which saves a
                    // heap push.
                    if (hop.Pointer == node.Previous)
                        continue;

                    if (ClosedNodes.Contains(hop.Pointer))
                        continue;

                    //find out what the connecting node should be
                    float fScore = newFScore +
                        hop.Connection.InternalDistance +
                        PathFinder.EstimatedWalkDistance(hop.Connection.start, node.Entry);

                    // The new score accumulates the popped score, the portal's internal distance,
                    // and the estimated walk from this mesh's entry point to the portal start.
                    OpenNodes.Add(fScore,
                        new NavMeshNode(hop.Connection.end,
                            node.Current,
                            hop.Pointer));
                }
            }
        }

        /// <summary>
        /// Asks the pathfinder for the closest NPC shop landmark reachable from start, limited to
        /// the first banner's loaded block bounds and the shop filter. The found position is not
        /// used here; only the path goes on to ProcessPath.
        /// </summary>
        void DebugShopPathFinding(PathingManager.PathingContext context, Vector3Int start, Colony colony, Color color)
        {
            context.Pathing.TryFindClosestLandmark(
                ref context,
                ref PathingSettings.DefaultNPC,
                start,
                LandmarkManager.NPCShopType,
                NPC.GoalNPCShop.NPCShopFilterInstance,
                colony,
                out Vector3Int position,
                out _,
                out var outPath,
                colony.Banners.GetAt(0).GetLoadedBlockBounds()
            );

            ProcessPath(outPath, color, ref PathingSettings.DefaultNPC.movementCosts);
        }

        /// <summary>
        /// Finds a path between two voxels with settings taken from the instance. It chooses the
        /// reference pathfinder or the main one, and one of three debugger kinds. It records the
        /// node count used and then hands the path to ProcessPath.
        /// </summary>
        void DebugBannerPathFinding(PathingManager.PathingContext context, Vector3Int start, Vector3Int goal, Color color)
        {
            // With InvertPathDirection set, start and goal are exchanged so the search runs from
            // goal to start.
            if (Instance.InvertPathDirection) {
                Helper.Swap(ref start, ref goal);
            }

            Path path;

            var maxNodeIterations = Instance.NodeIterationLimit;

            // Starts from the default NPC settings and overrides the iteration limit, cost cap and
            // the three heuristic aggression values.
            var pathingSettings = PathFinder.PathingSettings.DefaultNPC
                .WithNodeIterationLimit(Instance.NodeIterationLimit)
                .WithMaxMovementCost(Instance.MaxMovementCost)
                .WithHeuristicMesh(Instance.HeuristicAggressionMesh)
                .WithHeuristicPortal(Instance.HeuristicAggressionPortal)
                .WithHeuristicPrecise(Instance.HeuristicAggressionPrecise);

            // Visualisation needs the recording debugger. Profiling alone uses the timing
            // debugger, and otherwise a no-op debugger is passed.
            if (Instance.VisualiseNodes || Instance.VisualiseMeshNodes || Instance.VisualisePortalNodes) {
                var debugger = PathFinder.PathfinderDebugger.New();
                if (Instance.UseReferencePathfinder) {
                    context.Pathing._ReferenceTryFindPath(ref context, start, goal, out path, ref debugger, ref pathingSettings);
                    Instance.UsedNodeCount = Instance.NodeIterationLimit - maxNodeIterations;
                } else {
                    context.Pathing.TryFindPath(ref context, start, goal, out path, ref debugger, ref pathingSettings);
                    // pathingSettings is passed by ref, so the used count is the configured limit
                    // minus the limit left in the settings after the call.
                    Instance.UsedNodeCount = Instance.NodeIterationLimit - pathingSettings.nodeIterationLimit;
                }

                // The recording debugger is captured by this main-thread callback and disposed at
                // its end, so it must not be touched after queueing.
                ThreadManager.InvokeOnMainThread(() => {
                    if (Instance.VisualiseMeshNodes) {
                        PathfinderDebugger.MeshDebug seenNode;
                        var iterator = debugger.SeenMeshNodes.GetEnumerator();
                        // Nodes that were only seen are drawn in the base color darkened halfway
                        // to black, while expanded nodes use the full color.
                        Color overShadow = Color.Lerp(Color.red, Color.black, 0.5f);
                        while (iterator.MoveNext()) {
                            seenNode = iterator.Current.value;
                            // Only entries recorded within VisualiseNodesMaxMilliseconds of the
                            // search start are drawn, so raising the value shows the search
                            // further along.
                            if (Welremex.NativeTimer.MillisecondsSince(seenNode.Time, debugger.TimeStart) < Instance.VisualiseNodesMaxMilliseconds) {
                                bsu(seenNode.Entry, seenNode.Exit, overShadow);
                            }
                        }

                        var list = debugger.ExpandedMeshNodes;
                        for (int i = 0; i < list.Count; i++) {
                            seenNode = list[i];
                            if (Welremex.NativeTimer.MillisecondsSince(seenNode.Time, debugger.TimeStart) < Instance.VisualiseNodesMaxMilliseconds) {
                                bsu(seenNode.Entry, seenNode.Exit, Color.red);
                            }
                        }
                    }

                    if (Instance.VisualisePortalNodes) {
                        PathfinderDebugger.MeshDebugPortal seenNode;
                        var iterator = debugger.SeenPortalNodes.GetEnumerator();
                        Color overShadow = Color.Lerp(Color.yellow, Color.black, 0.5f);
                        while (iterator.MoveNext()) {
                            seenNode = iterator.Current.value;
                            if (Welremex.NativeTimer.MillisecondsSince(seenNode.Time, debugger.TimeStart) < Instance.VisualiseNodesMaxMilliseconds) {
                                bsu(seenNode.Entry, seenNode.PortalStart, overShadow);
                                bsu(seenNode.PortalStart, seenNode.PortalExit, overShadow);
                            }
                        }

                        var list = debugger.ExpandedPortalNodes;
                        for (int i = 0; i < list.Count; i++) {
                            seenNode = list[i];
                            if (Welremex.NativeTimer.MillisecondsSince(seenNode.Time, debugger.TimeStart) < Instance.VisualiseNodesMaxMilliseconds) {
                                bsu(seenNode.Entry, seenNode.PortalStart, Color.yellow);
                                bsu(seenNode.PortalStart, seenNode.PortalExit, Color.yellow);
                            }
                        }
                    }

                    if (Instance.VisualiseNodes) {
                        var iterator = debugger.SeenNodes.GetEnumerator();
                        Color overShadow = Color.Lerp(Color.cyan, Color.black, 0.5f);
                        while (iterator.MoveNext()) {
                            var seenNode = iterator.Current.value.Node;
                            if (Welremex.NativeTimer.MillisecondsSince(iterator.Current.value.Time, debugger.TimeStart) < Instance.VisualiseNodesMaxMilliseconds) {
                                float increment = 1;
                                if (Instance.ColorIsHeuristic) {
                                    // The increment picks what the hue shows: estimated total,
                                    // steps taken, steps left, or a constant 1 when no option is
                                    // set.
                                    increment = seenNode.StepsLeftEstimate + seenNode.Steps;
                                } else if (Instance.ColorIsSteps) {
                                    increment = seenNode.Steps;
                                } else if (Instance.ColorIsStepsLeft) {
                                    increment = seenNode.StepsLeftEstimate;
                                }
                                // Hue is the increment times 0.1, wrapped into [0,1). For example,
                                // 25 steps gives 2.5, which wraps to 0.5.
                                Color nodeColor = Color.HSVToRGB(Mathf.Repeat(increment * 0.1f, 1), 1, 1);
                                float3 next = seenNode.Current;
                                // The segment runs from the previous cell (Current minus LastStep)
                                // to Current, at half brightness for seen nodes.
                                bsu(next - seenNode.LastStep.Int3, next, nodeColor * 0.5f);
                            }
                        }

                        var list = debugger.ExpandedNodes;
                        for (int i = 0; i < list.Count; i++) {
                            var expandedNode = list[i].Node;
                            if (Welremex.NativeTimer.MillisecondsSince(list[i].Time, debugger.TimeStart) < Instance.VisualiseNodesMaxMilliseconds) {
                                float3 next = expandedNode.Current;
                                float3 prev = next - expandedNode.LastStep.Int3;
                                float increment = 1;

                                if (Instance.ColorIsHeuristic) {
                                    increment = expandedNode.StepsLeftEstimate + expandedNode.Steps;
                                } else if (Instance.ColorIsSteps) {
                                    increment = expandedNode.Steps;
                                } else if (Instance.ColorIsStepsLeft) {
                                    increment = expandedNode.StepsLeftEstimate;
                                }
                                Color nodeColor = Color.HSVToRGB(Mathf.Repeat(increment * 0.1f, 1), 1, 1);
                                bsu(prev, next, nodeColor);
                            }
                        }
                    }

                    debugger.Dispose();
                });
            } else if (Instance.DoProfiling) {
                // The timing debugger's results are not read in this method.
                var debugger = PathFinder.PathfinderDebuggerTiming.New();
                if (Instance.UseReferencePathfinder) {
                    context.Pathing._ReferenceTryFindPath(ref context, start, goal, out path, ref debugger, ref pathingSettings);
                    Instance.UsedNodeCount = Instance.NodeIterationLimit - maxNodeIterations;
                } else {
                    context.Pathing.TryFindPath(ref context, start, goal, out path, ref debugger, ref pathingSettings);
                    Instance.UsedNodeCount = Instance.NodeIterationLimit - pathingSettings.nodeIterationLimit;
                }
            } else {
                PathFinder.PathfinderDebuggerNoOp debugger = default;
                if (Instance.UseReferencePathfinder) {
                    context.Pathing._ReferenceTryFindPath(ref context, start, goal, out path, ref debugger, ref pathingSettings);
                    Instance.UsedNodeCount = Instance.NodeIterationLimit - maxNodeIterations;
                } else {
                    context.Pathing.TryFindPath(ref context, start, goal, out path, ref debugger, ref pathingSettings);
                    Instance.UsedNodeCount = Instance.NodeIterationLimit - pathingSettings.nodeIterationLimit;
                }
            }

            // Uses the same movement costs the search ran with, so the recomputed cost can be
            // compared with the found cost.
            ProcessPath(path, color, ref pathingSettings.movementCosts);
        }

        internal static void bsu(float3 prev, float3 next, Color color)
        {
            prev.y += 0.6f;
            next.y += 0.6f;
        }

        /// <summary>
        /// Writes the path's position count, step length, stored movement cost and recalculated
        /// movement cost to the instance. All four are zero when the path is null.
        /// </summary>
        void ProcessPath(Path path, Color color, ref ItemTypes.PathingImpactMovementCostLUT movementCosts)
        {
            if (path != null) {
                Instance.FoundPathPositionCount = path.Count;
                Instance.FoundPathStepLength = path.CalculateStepCount();
                Instance.FoundPathMovementCost = path.MovementCost;
                Instance.CalculatedPathMovementCost = path.CalculateMovementCost(ref movementCosts);
            } else {
                Instance.FoundPathPositionCount = 0;
                Instance.FoundPathStepLength = 0;
                Instance.FoundPathMovementCost = 0;
                Instance.CalculatedPathMovementCost = 0;
            }
            // DrawPath takes over the path and returns it to the Path pool, so it must not be used
            // after this call.
            if (Instance.VisualisePath) {
                DrawPath(path, color);
            }
        }

        /// <summary>
        /// Returns the path to the pool. A path with no positions is returned at once; otherwise
        /// the return is queued on the main thread.
        /// </summary>
        void DrawPath(Path path, Color color)
        {
            if (path == null)
                return;

            if (!path.HasPositions) {
                Path.Return(path);
                return;
            }

            ThreadManager.InvokeOnMainThread(() => {
                Path.Return(path);
            });
        }

        #endregion

        /// <summary>
        /// Batches a draw list by color into the cached materials and draws each batch instanced. A
        /// batch is flushed at 1000 matrices, inside Unity's per-call instance limit, and any
        /// remainders are flushed at the end.
        /// </summary>
        void DrawList(ref StructList<DrawCall> draws)
        {
            Mesh mesh = PathDataDebugging.Instance.Mesh;

            for (int i = 0; i < draws.Count; i++) {
                ref DrawCall call = ref draws.GetAt(i);
                var color = call.color;
                // Packs red, green and blue into one int. Colors that differ only in alpha share a
                // material; for example, pure red packs to 255.
                var colorInt = color.r | color.g << 8 | color.b << 16;

                if (!Materials.TryGetValue(colorInt, out var DrawMaterial)) {
                    DrawMaterial = new DrawMaterial();
                    // Each color gets its own copy of the shared debug material with _Color set,
                    // because instanced draws here share one material per batch.
                    DrawMaterial.Material = new Material(PathDataDebugging.Instance.Material);
                    DrawMaterial.Material.SetColor("_Color", color);
                    Materials[colorInt] = DrawMaterial;
                }

                DrawMaterial.Matrices.Add(ref call.TRSMatrix);

                if (DrawMaterial.Matrices.Count == 1000) {
                    Graphics.DrawMeshInstanced(mesh, 0, DrawMaterial.Material, DrawMaterial.Matrices.GetArrayUnsafe(), DrawMaterial.Matrices.Count);
                    // Resets the count so the same buffer is refilled by the next matrices of this
                    // color.
                    DrawMaterial.Matrices.ClearBlittables();
                }
            }

            // Flushes the partly filled batch of every cached material, including colors that are
            // not in this list.
            foreach (var DrawMaterial in Materials.Values) {
                if (DrawMaterial.Matrices.Count > 0) {
                    Graphics.DrawMeshInstanced(mesh, 0, DrawMaterial.Material, DrawMaterial.Matrices.GetArrayUnsafe(), DrawMaterial.Matrices.Count);
                    DrawMaterial.Matrices.ClearBlittables();
                }
            }
        }

        /// <summary>
        /// Marks a connection with two thin posts 8 units tall. The numeric third argument is a
        /// distance, so 0 and 50 map to ramp positions 0 and 0.5.
        /// </summary>
        void DrawConnectionWorld(ref NavMeshConnectionWorld connection)
        {
            DrawCubeWrapper(((Vector3Int)connection.start).Vector, new Vector3(0.1f, 8, 0.1f), 000);
            DrawCubeWrapper(((Vector3Int)connection.end).Vector, new Vector3(0.1f, 8, 0.1f), 050);
        }

        /// <summary>
        /// Maps the distance to a ramp color, repeating every 100 units.
        /// </summary>
        public void DrawList(ref NavMesh list, float distance)
        {
            DrawList(ref list, ColorRamp.GetColor((distance / 100) % 1));
        }

        /// <summary>
        /// Appends cubes for one nav mesh. Depending on the instance flags it draws node tiles,
        /// internal links, external links in white, portals and landmarks.
        /// </summary>
        public void DrawList(ref NavMesh list, Color32 color)
        {
            if (Instance.DrawNodes) {
                // 4 is neutral. Above it the color blends toward white by (f−4)/2, so 5 gives half
                // and 6 gives full white. Below it the color blends toward black by (4−f)/8, so 0
                // gives half.
                int fDistance = list.NavMeshPathingImpact.RoughToSmoothness;
                for (int i = 0; i < list.Nodes.Count; i++) {
                    // Node keys are chunk-local packed positions, unpacked into a Vector3Byte and
                    // then moved into world space with the mesh's chunk position.
                    Vector3Byte dPos = new Vector3Byte((int)list.Nodes.GetKeyAtIndex(ref i));
                    var wPos = (Vector3)(float3)dPos.ToWorld(list.ChunkPosition);

                    var color2 = color;
                    if (fDistance > 4) {
                        //Smooth
                        color2 = Color32.Lerp(color, new Color32(255, 255, 255, 255), (fDistance - 4) / 2f);
                    } else if (fDistance < 4) {
                        //Rough
                        color2 = Color32.Lerp(color, new Color32(0, 0, 0, 255), (4 - fDistance) / 8f);
                    }

                    // A flat tile lowered 0.4 so it sits near the floor of the voxel.
                    DrawCubeWrapper(wPos - new Vector3(0, 0.4f, 0), new Vector3(0.95f, 0.15f, 0.95f), color2);
                }
            }

            if (Instance.DrawIntraConnections) {
                for (int i = 0; i < list.Nodes.Count; i++) {
                    Vector3Byte dPos = new Vector3Byte((int)list.Nodes.GetKeyAtIndex(ref i));
                    ENavMeshNodeConnection connections = list.Nodes.GetValueAtIndex(ref i).ConnectionsInternal;
                    // Yields one offset for each connection flag set on the node.
                    NodeOffsetsEnumerator iterator = new NodeOffsetsEnumerator(connections);

                    while (iterator.MoveNext(out var offset)) {
                        var wPos = (Vector3Int)dPos.ToWorld(list.ChunkPosition);
                        var end = wPos + offset.Vector3Int;

                        // A small cube placed 0.3 units toward the neighbour and raised 0.85, in
                        // the mesh color.
                        DrawCubeWrapper(Vector3.MoveTowards(wPos.Vector, end.Vector, 0.3f) + new Vector3(0, 0.85f, 0), Vector3.one * 0.3f, color);
                    }
                }
            }

            // External links are only read when the mesh's Connections storage is allocated.
            if (list.Connections.IsAllocated && Instance.DrawInterConnections) {
                for (int i = 0; i < list.Nodes.Count; i++) {
                    Vector3Byte dPos = new Vector3Byte((int)list.Nodes.GetKeyAtIndex(ref i));
                    ENavMeshNodeConnection connections = list.Nodes.GetValueAtIndex(ref i).ConnectionsExternal;
                    NodeOffsetsEnumerator iterator = new NodeOffsetsEnumerator(connections);


                    while (iterator.MoveNext(out var offset)) {
                        var wPos = (Vector3Int)dPos.ToWorld(list.ChunkPosition);
                        var end = wPos + offset.Vector3Int;

                        DrawCubeWrapper(Vector3.MoveTowards(wPos.Vector, end.Vector, 0.3f) + new Vector3(0, 0.85f, 0), Vector3.one * 0.3f, Color.white);
                    }
                }
            }

            if (Instance.DrawPortals && list.Neighbours.IsAllocated) {
                for (int i = 0; i < list.Neighbours.Count; i++) {
                    var connection = list.Neighbours[i].Connection;

                    var start = (Vector3)(float3)connection.start;
                    var end = (Vector3)(float3)connection.end;
                    // 6×i is passed as a distance, so portals step along the ramp. For example, i
                    // = 3 maps to 0.18.
                    DrawCubeWrapper(Vector3.MoveTowards(start, end, 0.3f) + new Vector3(0, 0.85f, 0), Vector3.one * 0.3f, 6 * i);
                }
            }

            // A landmark whose start differs from its location gets a smaller red cube at the
            // start and a full green cube at the location. Otherwise it gets a single green cube.
            if (Instance.DrawLandmarks) {
                for (int i = 0; i < list.Landmarks.Count; i++) {
                    ref var landmark = ref list.Landmarks.GetRef(i);

                    var startPosition = ((Vector3Int)landmark.Start.ToWorld(list.ChunkPosition)).Vector;

                    if (landmark.Start != landmark.Location) {
                        var locationPosition = ((Vector3Int)landmark.Location.ToWorld(list.ChunkPosition)).Vector;
                        DrawCubeWrapper(startPosition, new Vector3(0.6f, 0.6f, 0.6f), new Color32(255, 0, 0, 255));
                        DrawCubeWrapper(locationPosition, new Vector3(0.95f, 0.95f, 0.95f), new Color32(0, 255, 0, 255));
                    } else {
                        DrawCubeWrapper(startPosition, new Vector3(0.95f, 0.95f, 0.95f), new Color32(0, 255, 0, 255));
                    }
                }
            }
        }

        /// <summary>
        /// Maps the distance to a ramp color, repeating every 100 units, before calling the color
        /// overload.
        /// </summary>
        public void DrawCubeOutline(int3 cube, float dist)
        {
            Color32 color = ColorRamp.GetColor((dist / 100) % 1);

            DrawCubeOutline(cube, color);
        }

        public void DrawCubeOutline(int3 cube, Color32 color)
        {
            ThreadManager.InvokeOnMainThread(() => {
            });
        }

        /// <summary>
        /// Draws a near-full 0.95 cube at the voxel, colored by distance on the repeating ramp.
        /// </summary>
        public void DrawCubeWrapper(int3 cube, float dist)
        {
            Color32 color = ColorRamp.GetColor((dist / 100) % 1);
            DrawCubeWrapper((Vector3)(float3)cube, new Vector3(0.95f, 0.95f, 0.95f), color);
        }

        public void DrawCubeWrapper(Vector3 position, Vector3 size, float dist)
        {
            Color32 color = ColorRamp.GetColor((dist / 100) % 1);
            DrawCubeWrapper(position, size, color);
        }

        /// <summary>
        /// The only place in this class that adds to Draws. Each call appends one unrotated
        /// transform scaled by size, together with its color.
        /// </summary>
        public void DrawCubeWrapper(Vector3 position, Vector3 size, Color32 color)
        {
            color.r = (byte)(color.r & 0xff);
            color.g = (byte)(color.g & 0xff);
            color.b = (byte)(color.b & 0xff);

            Draws.Add(new DrawCall() {
                TRSMatrix = Matrix4x4.TRS(position, Quaternion.identity, size), color = color
            });
        }

        /// <summary>
        /// Offsets are scaled by 0.3 from the source, and a small red 0.1 cube is drawn there.
        /// </summary>
        void DrawInternalConnection(Vector3 source, float xOffset, float yOffset, float zOffset)
        {
            source.x += (xOffset * 0.3f);
            source.y += (yOffset * 0.3f);
            source.z += (zOffset * 0.3f);

            DrawCubeWrapper(source, Vector3.one * 0.1f, new Color32(255, 0, 0, 255));
        }

        /// <summary>
        /// Maps a value in [0,1] to a jet-style ramp running dark blue, cyan, green, yellow and
        /// then dark red. For example, 0 gives (0, 0, 0.5), 0.5 gives (0.5, 1, 0.5), and 1 gives
        /// (0.5, 0, 0).
        /// </summary>
        static class ColorRamp
        {
            public static Color32 GetColor(float gray)
            {
                // Rescales [0,1] to [−1,1], the domain that b is defined on.
                gray = gray * 2 - 1;
                return new Color(red(gray), green(gray), blue(gray),1);
            }

            /// <summary>
            /// Linear map through the points (x0, y0) and (x1, y1). Note that each y argument is
            /// passed before its x.
            /// </summary>
            static float interpolate(float val, float y0, float x0, float y1, float x1)
            {
                return (val - x0) * (y1 - y0) / (x1 - x0) + y0;
            }

            /// <summary>
            /// Trapezoid: 0 up to −0.75, rising to 1 by −0.25, flat until 0.25, falling to 0 by
            /// 0.75, and 0 beyond.
            /// </summary>
            static float b(float val)
            {
                if (val <= -0.75) return 0;
                else if (val <= -0.25) return interpolate(val, 0.0f, -0.75f, 1.0f, -0.25f);
                else if (val <= 0.25) return 1.0f;
                else if (val <= 0.75) return interpolate(val, 1.0f, 0.25f, 0.0f, 0.75f);
                else return 0.0f;
            }

            /// <summary>
            /// Red, green and blue use the same trapezoid shifted by 0.5, so their peaks sit at
            /// high, middle and low values.
            /// </summary>
            static float red(float gray)
            {
                return b(gray - 0.5f);
            }
            static float green(float gray)
            {
                return b(gray);
            }
            static float blue(float gray)
            {
                return b(gray + 0.5f);
            }
        }

        /// <summary>
        /// Holds the debug flags and settings read on the pathing thread, and receives the path
        /// statistics written back.
        /// </summary>
        PathDataDebugging Instance;

        /// <summary>
        /// One cube to draw: its transform and its color, which DrawList packs into a material key.
        /// </summary>
        struct DrawCall
        {
            public Matrix4x4 TRSMatrix;
            public Color32 color;
        }

        Players.Player Player { get; }
        /// <summary>
        /// True while no pathing-thread run is pending. Queue sets it false before queueing, and
        /// PathingThreadAction sets it true when done.
        /// </summary>
        bool IsDone { get; set; }

        /// <summary>
        /// Draws is filled by the pathing thread; DrawsPrevious holds the last completed list for
        /// redrawing. The two are swapped in Queue.
        /// </summary>
        Welremex.Collections.StructList<DrawCall> Draws = new Welremex.Collections.StructList<DrawCall>(10000);
        Welremex.Collections.StructList<DrawCall> DrawsPrevious = new Welremex.Collections.StructList<DrawCall>(10000);
    }
}

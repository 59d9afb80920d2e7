/*
 * Finds paths over a world split into per-chunk nav meshes that are linked by portal connections.
 * It serves point-to-point paths, flowfield paths toward a baked centre, nearest-landmark searches
 * and random walks. Each PathFinder owns one PathFinderNativeContext, and every request clears and
 * reuses its heaps, hash maps and lists, so the Path buffer of one call is overwritten by the next
 * call on the same instance. Flowfield use is ordered: TryBakeFlowfield spreads mesh-level costs
 * out from a centre into a Flowfield, then TryFindFlowfieldPath runs a mesh-level search guided by
 * those costs and refines it into cell positions with FindPathInNavMesh inside each mesh. Landmark
 * searches expand meshes by cost from the start and keep the cheapest matching landmark,
 * optionally following up with a normal path request.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using ModLoaderInterfaces;
using Welremex;
using Welremex.Collections.Native;
using Random = Welremex.Random;
using Unity.Burst;
using Unity.Burst.CompilerServices;
using Unity.Collections;
using Unity.Mathematics;
using Unity.Profiling;

namespace AI
{
    /// <summary>
    /// Holds the reusable native search buffers and a LandmarkFilter. Its public methods copy their
    /// inputs into the shared context, call static internal search routines that work only on ref
    /// native data, and turn a successful native result into a managed Path.
    /// </summary>
    [BurstCompile]
    public class PathFinder : IDisposable
    {
        /// <summary>
        /// Public default for node-expansion caps; the DefaultNPC settings built below pass 15000
        /// rather than this value.
        /// </summary>
        public const int DEFAULT_NODE_ITERATION_LIMIT = 7500;
        /// <summary>
        /// Heuristic aggressions multiply the remaining-distance estimate before it is added to the
        /// cost so far; values above 1 weight the estimate more than the cost, so the search
        /// reaches the goal after fewer expansions.
        /// </summary>
        public const float DEFAULT_HEURISTIC_AGGRESSION_PRECISE = 1.1f;
        /// <summary>
        /// The three DIRECT_* aggressions feed the precise, portal and mesh slots of
        /// PathingSettings.DefaultNPC in Callbacks.OnAssemblyLoaded.
        /// </summary>
        public const float DEFAULT_HEURISTIC_AGGRESSION_DIRECT_PRECISE = 1.3f;
        public const float DEFAULT_HEURISTIC_AGGRESSION_DIRECT_PORTAL = 1.1f;
        public const float DEFAULT_HEURISTIC_AGGRESSION_DIRECT_MESH = 1.05f;
        /// <summary>
        /// Default nodeIterationLimit for TryFindFlowfieldPath; it bounds both the rough mesh
        /// search and the refinement walk.
        /// </summary>
        public const int DEFAULT_NODE_ITERATION_LIMIT_FLOW_FIELD = 6000;
        /// <summary>
        /// Default heuristicAgression for TryFindFlowfieldPath; Callbacks also passes this constant
        /// as one of the arguments to both movement-cost tables.
        /// </summary>
        public const float DEFALT_HEURISTIC_AGRESSION_FLOW_FIELD = 1.2f;

        /// <summary>
        /// One candidate crossing built by PathFfRefinePath while it walks the rough mesh chain
        /// back from the goal. Candidates are stored in layers in roughDataPortals, and each
        /// candidate points to the cheapest candidate in the layer before it.
        /// </summary>
        public struct RoughDataPortal
        {
            /// <summary>
            /// Mesh in which the segment from PortalOut.start to Entry is walked; the seed
            /// candidate has a default pointer, and that invalid pointer is what ends the
            /// path-building loop.
            /// </summary>
            public NavMeshPointer NavMesh;
            /// <summary>
            /// End point of this candidate's segment, copied from the chosen back candidate's
            /// PortalOut.end so that consecutive segments meet at the portal.
            /// </summary>
            public int3 Entry;
            public NavMeshConnectionWorld PortalOut;
            /// <summary>
            /// Cost from the goal end of the chain to this candidate's PortalOut.start, including
            /// the segment walked inside NavMesh.
            /// </summary>
            public float AccumulatedPathDistance;
            /// <summary>
            /// Index in roughDataPortals of the candidate this one continues toward the goal; -1
            /// only for the seed.
            /// </summary>
            public int BackNodeIdx;

            public RoughDataPortal(NavMeshPointer mesh, int3 entry, NavMeshConnectionWorld portalOut, float accumulatedDistance, int backNodeIdx)
            {
                NavMesh = mesh;
                PortalOut = portalOut;
                Entry = entry;
                AccumulatedPathDistance = accumulatedDistance;
                BackNodeIdx = backNodeIdx;
            }
        }

        /// <summary>
        /// All scratch state of one PathFinder, allocated once with the persistent allocator and
        /// released only by Dispose. Flowfield baking and flowfield pathing both use
        /// navMeshNodeHeap, so one context can serve only one search at a time.
        /// </summary>
        public struct PathFinderNativeContext : IDisposable
        {
            /// <summary>
            /// Filled in by TryFindPath and TryFindClosestLandmark just before the internal search
            /// reads them.
            /// </summary>
            public int3 Start;
            public int3 Goal;
            /// <summary>
            /// Native output path; TryFindPath and TryFindFlowfieldPath copy it to a managed Path
            /// only on success.
            /// </summary>
            public PathNative Path;
            public PrecisePathingData PreciseData;
            public PrecisePathingData2 PreciseData2;
            public RoughPathingData RoughData;
            /// <summary>
            /// In flowfield pathing, maps each mesh entry position that has been expanded to the
            /// back pointer it was reached from; PathFfRefinePath follows these entries from the
            /// goal back to the start.
            /// </summary>
            public UnsafeNativeLinearHashmap<int3, BackPointer, UnsafeInt3Hasher, UnsafePersistentAllocator> navMeshBackPointers;
            /// <summary>
            /// Keys are costs and values are indices into roughNodes or flowfieldNodes; the
            /// comparer makes extraction return the lowest cost first.
            /// </summary>
            public UnsafeNativeMaxHeap<float, int, MinHeuristicHeapComparer, UnsafePersistentAllocator> navMeshNodeHeap;
            /// <summary>
            /// Append-only pool of rough search nodes addressed by the heap values; nodes are never
            /// removed during a search, so the indices stay valid.
            /// </summary>
            public UnsafeNativeList<PathFinderNode, UnsafePersistentAllocator> roughNodes;
            /// <summary>
            /// Layered candidate crossings built by PathFfRefinePath.
            /// </summary>
            public UnsafeNativeList<RoughDataPortal, UnsafePersistentAllocator> roughDataPortals;
            public UnsafeNativeList<NavMeshConnectionLocal, UnsafePersistentAllocator> meshConnectionsCache;
            public UnsafeNativeList<RandomWalkOption, UnsafePersistentAllocator> randomWalkCache;
            /// <summary>
            /// Per-mesh landmark candidates, rebuilt for each mesh that
            /// FindPlausibleLandmarksInternal checks.
            /// </summary>
            public UnsafeNativeSortedList<ushort, PlausibleLandmark, LandmarkSorter, UnsafePersistentAllocator> landmarksPlausible;
            /// <summary>
            /// Node pool for the flowfield bake; each node is a mesh plus the position where it was
            /// entered.
            /// </summary>
            public UnsafeNativeList<FlowfieldNode, UnsafePersistentAllocator> flowfieldNodes;
            /// <summary>
            /// During a bake, maps each settled mesh to the lowest cost found from the centre; it
            /// is the data copied into the Flowfield.
            /// </summary>
            public UnsafeNativeLinearHashmap<NavMeshPointer, float, NavMeshPointer.NavMeshPointerHasher, UnsafePersistentAllocator> flowfieldSeen;
            /// <summary>
            /// During a bake, counts settled meshes per chunk origin so that Flowfield.Insert can
            /// reserve a contiguous block per chunk.
            /// </summary>
            public UnsafeNativeLinearHashmap<int3, short, UnsafeInt3Hasher, UnsafePersistentAllocator> EntryCounts;
            /// <summary>
            /// Builds a context with every container allocated; the numbers are starting
            /// capacities, not limits.
            /// </summary>
            public static PathFinderNativeContext New()
            {
                return new PathFinderNativeContext()
                {
                    Path = new PathNative(1000),
                    RoughData = RoughPathingData.New(),
                    PreciseData = PrecisePathingData.New(),
                    PreciseData2 =  PrecisePathingData2.New(),
                    navMeshBackPointers = new UnsafeNativeLinearHashmap<int3, BackPointer, UnsafeInt3Hasher, UnsafePersistentAllocator>(1000),
                    navMeshNodeHeap = new UnsafeNativeMaxHeap<float, int, MinHeuristicHeapComparer, UnsafePersistentAllocator>(1000),
                    roughNodes = new UnsafeNativeList<PathFinderNode, UnsafePersistentAllocator>(1000),
                    meshConnectionsCache = new UnsafeNativeList<NavMeshConnectionLocal, UnsafePersistentAllocator>(100),
                    randomWalkCache = new UnsafeNativeList<RandomWalkOption, UnsafePersistentAllocator>(100),
                    roughDataPortals = new UnsafeNativeList<RoughDataPortal, UnsafePersistentAllocator>(20),
                    landmarksPlausible = new UnsafeNativeSortedList<ushort, PlausibleLandmark, LandmarkSorter, UnsafePersistentAllocator>(40),
                    flowfieldNodes = new UnsafeNativeList<FlowfieldNode, UnsafePersistentAllocator>(1000),
                    flowfieldSeen = new UnsafeNativeLinearHashmap<NavMeshPointer, float, NavMeshPointer.NavMeshPointerHasher, UnsafePersistentAllocator>(1000),
                    EntryCounts = new UnsafeNativeLinearHashmap<int3, short, UnsafeInt3Hasher, UnsafePersistentAllocator>(1000),
                    SamplerDirectSearchLandmark = new ProfilerMarker("LandmarkSearchDirect"),
                    SamplerLandmarkSearch = new ProfilerMarker("LandmarkSearch"),
                };
            }

            public ProfilerMarker SamplerLandmarkSearch;
            public ProfilerMarker SamplerDirectSearchLandmark;

            /// <summary>
            /// Frees every container in turn; the context must not be used afterward.
            /// </summary>
            public void Dispose()
            {
                this.RoughData.Dispose();
                this.Path.Dispose();
                this.landmarksPlausible.Dispose();
                this.PreciseData.Dispose();
                this.PreciseData2.Dispose();
                this.navMeshBackPointers.Dispose();
                this.navMeshNodeHeap.Dispose();
                this.roughNodes.Dispose();
                this.meshConnectionsCache.Dispose();
                this.randomWalkCache.Dispose();
                this.roughDataPortals.Dispose();
                this.flowfieldNodes.Dispose();
                this.flowfieldSeen.Dispose();
                this.EntryCounts.Dispose();

            }
        }

        /// <summary>
        /// Mesh- and portal-level search state. Portal and mesh heuristic maps and heaps serve
        /// direct searches, while meshNodes and meshesSeen drive the landmark search.
        /// </summary>
        public struct RoughPathingData : IDisposable
        {
            public struct MeshData
            {
                /// <summary>
                /// Estimated cost to the goal from this mesh, paired with the position where the
                /// mesh was entered.
                /// </summary>
                public float meshHeuristic;
                public int3 meshEntry;

                public MeshData(float meshHeuristic, int3 meshEntry)
                {
                    this.meshHeuristic = meshHeuristic;
                    this.meshEntry = meshEntry;
                }
            }

            public struct PortalData
            {
                public float heuristic;
                public int3 portalEntry;

                public PortalData(float heuristic, int3 portalEntry)
                {
                    this.heuristic = heuristic;
                    this.portalEntry = portalEntry;
                }
            }

            /// <summary>
            /// Heap entry for a portal-level search: the mesh being entered, the portal crossed and
            /// the cost accumulated to the portal's end.
            /// </summary>
            public struct PortalNode
            {
                public NavMeshPointer Mesh;
                public NavMeshConnectionWorld EntryPortal;
                public NavMesh.NeighbourPortalID ID;
                public float StepsToPortalEnd;


                public PortalNode(NavMeshPointer mesh, NavMeshConnectionWorld entryPortal, NavMesh.NeighbourPortalID id, float stepsToPortalEnd)
                {
                    Mesh = mesh;
                    EntryPortal = entryPortal;
                    StepsToPortalEnd = stepsToPortalEnd;
                    ID = id;
                }
            }

            /// <summary>
            /// Heap entry for a mesh-level search; StepsToMeshEntry is the movement cost already
            /// spent to reach MeshEntry, and the heap key may add a heuristic on top of it.
            /// </summary>
            public struct MeshNode
            {
                public NavMeshPointer Mesh;
                public int3 MeshEntry;
                public float StepsToMeshEntry;

                public MeshNode(NavMeshPointer mesh, int3 meshEntry, float stepsToMeshEntry)
                {
                    Mesh = mesh;
                    MeshEntry = meshEntry;
                    StepsToMeshEntry = stepsToMeshEntry;
                }
            }

            /// <summary>
            /// Allocates the maps, heaps and set; aggressions and start/goal stay zero until
            /// ResetDirect runs.
            /// </summary>
            public static RoughPathingData New()
            {
                return new RoughPathingData()
                {
                    portalHeuristics = new UnsafeNativeLinearHashmap<NavMesh.NeighbourPortalID, PortalData, NavMesh.NeighbourPortalID.NeighbourPortalIDHasher, UnsafePersistentAllocator>(100),
                    portalNodes = new UnsafeNativeMaxHeap<float, PortalNode, MinHeuristicHeapComparer, UnsafePersistentAllocator>(128),
                    meshHeuristics = new UnsafeNativeLinearHashmap<NavMeshPointer, MeshData, NavMeshPointer.NavMeshPointerHasher, UnsafePersistentAllocator>(100),
                    meshNodes = new UnsafeNativeMaxHeap<float, MeshNode, MinHeuristicHeapComparer, UnsafePersistentAllocator>(100),
                    meshesSeen = new UnsafeNativeLinearHashset<NavMeshPointer, NavMeshPointer.NavMeshPointerHasher, UnsafePersistentAllocator>(100),
                };
            }

            public int3 start;
            public int3 goal;


            public UnsafeNativeLinearHashmap<NavMesh.NeighbourPortalID, PortalData, NavMesh.NeighbourPortalID.NeighbourPortalIDHasher, UnsafePersistentAllocator> portalHeuristics;
            public UnsafeNativeMaxHeap<float, PortalNode, MinHeuristicHeapComparer, UnsafePersistentAllocator> portalNodes;
            /// <summary>
            /// Multiplier for portal-level heuristics, assigned only by ResetDirect.
            /// </summary>
            public float portalHeuristicAggression;

            public UnsafeNativeLinearHashmap<NavMeshPointer, MeshData, NavMeshPointer.NavMeshPointerHasher, UnsafePersistentAllocator> meshHeuristics;
            public UnsafeNativeMaxHeap<float, MeshNode, MinHeuristicHeapComparer, UnsafePersistentAllocator> meshNodes;
            /// <summary>
            /// Assigned only by ResetDirect; ResetLandmark leaves it unchanged, yet
            /// RoughPathLandmark reads it, so a landmark search uses whatever value the last
            /// ResetDirect stored (zero on a fresh context).
            /// </summary>
            public float meshHeuristicAggression;
            /// <summary>
            /// Meshes already expanded by the landmark search; cleared by ResetLandmark, not by
            /// ResetDirect.
            /// </summary>
            public UnsafeNativeLinearHashset<NavMeshPointer, NavMeshPointer.NavMeshPointerHasher, UnsafePersistentAllocator> meshesSeen;


            /// <summary>
            /// Prepares a direct search: stores endpoints and aggressions and empties the portal
            /// and mesh heuristic maps and heaps, leaving meshesSeen untouched.
            /// </summary>
            public void ResetDirect(int3 start, int3 goal, float portalHeuristicAggression, float meshHeuristicAggression)
            {
                this.start = start;
                this.goal = goal;
                this.portalHeuristicAggression = portalHeuristicAggression;
                this.portalHeuristics.Clear();
                this.portalNodes.Clear();

                this.meshHeuristicAggression = meshHeuristicAggression;
                this.meshHeuristics.Clear();
                this.meshNodes.Clear();
            }
            /// <summary>
            /// Prepares a landmark search by emptying only the mesh heap and the seen set.
            /// </summary>
            public void ResetLandmark()
            {
                this.meshNodes.Clear();
                this.meshesSeen.Clear();
            }

            public void Dispose()
            {
                portalHeuristics.Dispose();
                portalNodes.Dispose();
                meshHeuristics.Dispose();
                meshNodes.Dispose();
                meshesSeen.Dispose();
            }
        }

        /// <summary>
        /// Scratch for a cell-level search that spans meshes, with per-mesh contexts recycled
        /// through meshContextCache so that their Portals lists keep their storage between
        /// searches.
        /// </summary>
        public struct PrecisePathingData2 : IDisposable
        {
            public struct Node
            {
                public NavMeshPointer Mesh;
                /// <summary>
                /// Cost spent so far; StepsLeftEstimate carries the estimate of the cost still
                /// ahead.
                /// </summary>
                public float Steps;
                public float StepsLeftEstimate;
                public int3 Current;
                /// <summary>
                /// Offset of the step that reached Current.
                /// </summary>
                public Vector3Byte LastStep;

                public Node(NavMeshPointer mesh, float steps, float stepsLeftEstimate, int3 current, Vector3Byte lastStep)
                {
                    Mesh = mesh;
                    Steps = steps;
                    Current = current;
                    LastStep = lastStep;
                    StepsLeftEstimate = stepsLeftEstimate;
                }
            }

            /// <summary>
            /// Per-mesh state of a precise search; returned to meshContextCache by Reset instead of
            /// being freed.
            /// </summary>
            public struct NavMeshContext : IDisposable
            {
                public struct CachedPortal
                {
                    public float Heuristic;
                }

                public UnsafeNativeList<CachedPortal, UnsafePersistentAllocator> Portals;
                /// <summary>
                /// Stored per mesh context; Reset leaves it as it was when the context goes back to
                /// the pool.
                /// </summary>
                public float UsedStepsLeftMax;

                public void Dispose()
                {
                    this.Portals.Dispose();
                }
            }
            /// <summary>
            /// Maps a cell to the cell it was reached from.
            /// </summary>
            public UnsafeNativeLinearHashmap<int3, int3, UnsafeInt3Hasher, UnsafePersistentAllocator> backPointers;
            public UnsafeNativeMaxHeap<float, Node, MinHeuristicHeapComparer, UnsafePersistentAllocator> nodes;
            public UnsafeNativeLinearHashmap<NavMeshPointer, NavMeshContext, NavMeshPointer.NavMeshPointerHasher, UnsafePersistentAllocator> meshContexts;
            public UnsafeNativeList<NavMeshContext, UnsafePersistentAllocator> meshContextCache;

            public static PrecisePathingData2 New()
            {
                return new PrecisePathingData2()
                {
                    backPointers = new UnsafeNativeLinearHashmap<int3, int3, UnsafeInt3Hasher, UnsafePersistentAllocator>(100),
                    nodes = new UnsafeNativeMaxHeap<float, Node, MinHeuristicHeapComparer, UnsafePersistentAllocator>(128),
                    meshContexts = new UnsafeNativeLinearHashmap<NavMeshPointer, NavMeshContext, NavMeshPointer.NavMeshPointerHasher, UnsafePersistentAllocator>(100),
                    meshContextCache = new UnsafeNativeList<NavMeshContext, UnsafePersistentAllocator>(100),
                };
            }
            public void Dispose()
            {
                backPointers.Dispose();
                nodes.Dispose();
                meshContexts.Dispose();
                meshContextCache.Dispose();
            }

            /// <summary>
            /// Clears the back pointers and heap, moves every live mesh context into the pool with
            /// its Portals emptied, then clears the map so the pooled copies are the only holders.
            /// </summary>
            public void Reset()
            {
                this.backPointers.Clear();
                this.nodes.Clear();
                // Walks the raw slot array of the hash map because the values must be pulled out
                // before Clear drops them; slots whose _IsSet byte is zero are empty.
                for (int i = 0; i < this.meshContexts._IsSet.Length; i++)
                {
                    if (this.meshContexts._IsSet[i] != 0)
                    {
                        ref var value = ref this.meshContexts._Entries.GetRef(i).Value;
                        value.Portals.Clear();
                        this.meshContextCache.Add(value);
                    }
                }
                this.meshContexts.Clear();
            }

            /// <summary>
            /// Takes a pooled context if one exists; otherwise returns default, whose Portals list
            /// has not been allocated, so the caller must handle that case.
            /// </summary>
            public NavMeshContext GetMeshContext()
            {
                if (this.meshContextCache.Count > 0)
                {
                    return this.meshContextCache.RemoveLast();
                }
                else
                {
                    return default;
                }
            }
        }

        /// <summary>
        /// Scratch for FindPathInNavMesh, which searches inside one nav mesh using chunk-local byte
        /// coordinates.
        /// </summary>
        public struct PrecisePathingData : IDisposable
        {
            /// <summary>
            /// Keyed by a cell's ushort Index; the value is the cell it was first reached from, or
            /// the (-128,-128,-128) marker for the start cell.
            /// </summary>
            public UnsafeNativeLinearHashmap<ushort, Vector3Byte, UShortHasher, UnsafePersistentAllocator> visitedNodes;
            /// <summary>
            /// Open set ordered by cost so far plus estimate; the node's Steps holds only the cost
            /// so far.
            /// </summary>
            public UnsafeNativeMaxHeap<float, PrecisePathingNode, MinHeuristicHeapComparer, UnsafePersistentAllocator> nodes;

            public static PrecisePathingData New()
            {
                return new PrecisePathingData()
                {
                    visitedNodes = new UnsafeNativeLinearHashmap<ushort, Vector3Byte, UShortHasher, UnsafePersistentAllocator>(100),
                    nodes = new UnsafeNativeMaxHeap<float, PrecisePathingNode, MinHeuristicHeapComparer, UnsafePersistentAllocator>(128),
                };
            }

            public void Dispose()
            {
                visitedNodes.Dispose();
                nodes.Dispose();
            }
        }

        public struct PrecisePathingNode
        {
            public float Steps;
            public Vector3Byte Current;

            public PrecisePathingNode(float steps, Vector3Byte current)
            {
                Steps = steps;
                Current = current;
            }
        }

        /// <summary>
        /// A mesh and the world position where the search entered it; a default BackPointer has an
        /// invalid Mesh and marks the start of a chain.
        /// </summary>
        public struct BackPointer
        {
            public NavMeshPointer Mesh;
            public int3 MeshEntry;

            public BackPointer(NavMeshPointer mesh, int3 meshEntry)
            {
                Mesh = mesh;
                MeshEntry = meshEntry;
            }
        }

        #region Comparers

        /// <summary>
        /// Reverses float order for UnsafeNativeMaxHeap, so the lowest key is treated as the
        /// maximum and extracted first. For example, a = 1 and b = 2 gives Compare = 1, so 1 ranks
        /// above 2; equal keys give 0.
        /// </summary>
        public struct MinHeuristicHeapComparer : IUnsafeComparer<float>
        {
            public int Compare(ref float a, ref float b)
            {
                if (a < b)
                {
                    return 1;
                }
                else if (a > b)
                {
                    return -1;
                }
                return 0;
            }
        }

        #endregion
        #region Hasher

        /// <summary>
        /// Uses the cell index itself as the hash, so keys are distinct for every ushort and
        /// equality is plain ==.
        /// </summary>
        public struct UShortHasher : IUnsafeHashing<ushort>, IUnsafeEquals<ushort>
        {
            public bool Equals(ref ushort a, ref ushort b)
            {
                return a == b;
            }

            public int GetHashCode(ref ushort key)
            {
                return (int)key;
            }
        }

        #endregion

        #region PathFinderNode

        /// <summary>
        /// Rough search node: the mesh and entry it reached (current), the one it came from
        /// (previous), and the accumulated movement cost.
        /// </summary>
        public struct PathFinderNode
        {
            public BackPointer previous;
            public BackPointer current;
            public float steps;

            public PathFinderNode(float steps, BackPointer previous, BackPointer current)
            {
                this.current = current;
                this.steps = steps;
                this.previous = previous;
            }
        }

        #endregion

        #region Flowfields

        /// <summary>
        /// Baked table of travel cost from Center to every reachable mesh inside a cube. Entries
        /// are grouped by 16-cell chunk origin so that a lookup masks the position to its chunk,
        /// then scans that chunk's contiguous block of Entries for meshes whose local bounds
        /// contain the position.
        /// </summary>
        public struct Flowfield
        {
            /// <summary>
            /// Result of TryGetSingleHeuristic: no covering entry, exactly one, or more than one
            /// overlapping mesh.
            /// </summary>
            public enum ESingleHeuristicResult
            {
                NotFound,
                Single,
                Multiple
            }

            #region DataStructures

            /// <summary>
            /// Half-open range [IndexStart, IndexMaxExclusive) of Entries that belong to one chunk.
            /// </summary>
            public struct EntryRange
            {
                public int IndexStart;
                public int IndexMaxExclusive;
            }

            /// <summary>
            /// One baked mesh: its cost from the centre and its chunk-local inclusive bounds.
            /// </summary>
            public struct Entry
            {
                public float Distance;
                public Vector3Byte Min;
                public Vector3Byte MaxInclusive;
            }

            /// <summary>
            /// Axis-aligned box with inclusive minimum and exclusive maximum.
            /// </summary>
            public struct Excluder
            {
                public int3 Minimum;
                public int3 MaximumExclusive;

                /// <summary>
                /// Builds a cube of side 2·radius+1 around position; for example, x = 10 and radius
                /// 2 give Minimum.x = 8 and MaximumExclusive.x = 13, which covers five cells.
                /// </summary>
                public static Excluder FromPositionRadius(int3 position, int radius)
                {
                    return new Excluder()
                    {
                        Minimum = position - radius,
                        MaximumExclusive = position + radius + 1
                    };
                }
            }
            #endregion DataStructures

            /// <summary>
            /// Chunk origin (position &amp; ~15) to the block of Entries holding that chunk's
            /// meshes.
            /// </summary>
            public UnsafeNativeLinearHashmap<int3, EntryRange, UnsafeInt3Hasher, UnsafePersistentAllocator> ChunkHeuristics;

            /// <summary>
            /// Allocated by the bake, reused while it is large enough, and released in Dispose only
            /// when allocated.
            /// </summary>
            public UnsafeNativeArray<Entry, UnsafePersistentAllocator> Entries;
            /// <summary>
            /// Next unreserved slot in Entries; each new chunk reserves as many slots as it has
            /// meshes, starting here.
            /// </summary>
            public int _EntriesClaimed;

            public int3 Center;
            /// <summary>
            /// The bake skips portals whose end lies outside [MinimumInclusiveWorldCorner,
            /// MaximumExclusiveWorldCorner), and the rough flowfield search uses the same box
            /// through IsInRadius.
            /// </summary>
            public int3 MinimumInclusiveWorldCorner;
            public int3 MaximumExclusiveWorldCorner;

            /// <summary>
            /// Cost table that turns a mesh's pathing impact into a per-step multiplier, used for
            /// both baking and pathing so the two agree.
            /// </summary>
            public ItemTypes.PathingImpactMovementCostLUT MovementCostsUsed;

            /// <summary>
            /// Marshalled as one byte so the bool has a fixed size when the struct is shared with
            /// native code.
            /// </summary>
            [MarshalAs(UnmanagedType.U1)]
            public bool NeedsRefresh;

            /// <summary>
            /// Half the box width on x, rounded down. Setup makes the width 2r+1, so r = 5 gives
            /// width 11 and Radius 11 / 2 = 5.
            /// </summary>
            public int Radius
            {
                get
                {
                    return (this.MaximumExclusiveWorldCorner.x - this.MinimumInclusiveWorldCorner.x) / 2;
                }
            }

            /// <summary>
            /// Allocates only the chunk map; the centre, corners and cost table stay default until
            /// Setup runs.
            /// </summary>
            public static Flowfield New()
            {
                return new Flowfield()
                {
                    ChunkHeuristics = new UnsafeNativeLinearHashmap<int3, EntryRange, UnsafeInt3Hasher, UnsafePersistentAllocator>(1000),
                    Entries = default
                };
            }

            /// <summary>
            /// True when every axis is inside the half-open box; for example, with r = 5 around x =
            /// 0, x = 5 is inside and x = 6 is not.
            /// </summary>
            public bool IsInRadius(int3 position)
            {
                return math.all((position >= this.MinimumInclusiveWorldCorner) & (position < this.MaximumExclusiveWorldCorner));
            }

            /// <summary>
            /// Empties the chunk map and restarts slot reservation at zero, so the next bake fills
            /// Entries from the front.
            /// </summary>
            public void PrepareBake()
            {
                this.ChunkHeuristics.Clear();
                this._EntriesClaimed = 0;
            }

            /// <summary>
            /// Allocates and then calls Setup, so the result is ready to be baked.
            /// </summary>
            public static Flowfield New(int3 center, int radius, ItemTypes.PathingImpactMovementCostLUT movementCostsUsed)
            {
                var res = new Flowfield()
                {
                    ChunkHeuristics = new UnsafeNativeLinearHashmap<int3, EntryRange, UnsafeInt3Hasher, UnsafePersistentAllocator>(1000),
                    Entries = default
                };

                res.Setup(center, radius, movementCostsUsed);
                return res;
            }

            public void Dispose()
            {
                ChunkHeuristics.Dispose();
                if (this.Entries.IsAllocated)
                {
                    this.Entries.Dispose();
                }
            }

            /// <summary>
            /// Stores the centre, the cube bounds and the cost table and resets bake state; it must
            /// run before a bake because the bake reads Center and the corners.
            /// </summary>
            public void Setup(int3 center, int maxRadius, ItemTypes.PathingImpactMovementCostLUT movementCostsUsed)
            {
                PrepareBake();
                this.Center = center;
                this.MinimumInclusiveWorldCorner = center - maxRadius;
                this.MaximumExclusiveWorldCorner = center + maxRadius + 1;
                this.MovementCostsUsed = movementCostsUsed;
            }

            /// <summary>
            /// Classifies how many baked meshes cover position and returns the cost when exactly
            /// one does. The scan stops at the second match, so in the Multiple case fieldHeuristic
            /// holds the first match's cost.
            /// </summary>
            public ESingleHeuristicResult TryGetSingleHeuristic(int3 position, out float fieldHeuristic)
            {
                fieldHeuristic = 0;

                // Clears the low four bits to get the chunk origin; in two's complement, (37, 5,
                // -3) maps to origin (32, 0, -16) and local (5, 5, 13).
                var chunkPosition = position & ~15;
                if (!this.ChunkHeuristics.TryGetValue(chunkPosition, out var entryRange))
                {
                    fieldHeuristic = 0;
                    return ESingleHeuristicResult.NotFound;
                }


                bool foundOne = false;
                var localPosition = (position & 15);
                for (int i = entryRange.IndexStart; i < entryRange.IndexMaxExclusive; i++)
                {
                    ref var entryData = ref this.Entries.GetRef(i);
                    if (math.all(localPosition >= entryData.Min.Int3 & localPosition <= entryData.MaxInclusive.Int3))
                    {
                        if (foundOne)
                        {
                            return ESingleHeuristicResult.Multiple;
                        }
                        else
                        {
                            foundOne = true;
                            fieldHeuristic = entryData.Distance;
                        }
                    }
                }
                if (!foundOne)
                {
                    return ESingleHeuristicResult.NotFound;
                }

                return ESingleHeuristicResult.Single;
            }

            /// <summary>
            /// Among the meshes covering position, returns the cost nearest referenceHeuristic,
            /// which picks the overlapping mesh most consistent with the current search. For
            /// example, covering costs 10 and 30 with reference 24 give deltas 14 and 6, so the
            /// result is 30.
            /// </summary>
            public bool TryGetHeuristic(int3 position, float referenceHeuristic, out float fieldHeuristic)
            {
                var chunkPosition = position & ~15;
                if (this.ChunkHeuristics.TryGetValue(chunkPosition, out var entryRange))
                {
                    float closestHeuristic = 0;
                    float closestDelta = float.MaxValue;
                    var localPosition = (position & 15);
                    for (int i = entryRange.IndexStart; i < entryRange.IndexMaxExclusive; i++)
                    {
                        ref var entryData = ref this.Entries.GetRef(i);
                        if (math.all(localPosition >= entryData.Min.Int3 & localPosition <= entryData.MaxInclusive.Int3))
                        {
                            var delta = math.abs(entryData.Distance - referenceHeuristic);

                            // A strict comparison keeps the earlier entry on equal deltas.
                            if (delta < closestDelta)
                            {
                                closestDelta = delta;
                                closestHeuristic = entryData.Distance;
                            }
                        }
                    }

                    // closestDelta still equal to float.MaxValue means no entry covered the
                    // position.
                    if (closestDelta != float.MaxValue)
                    {
                        fieldHeuristic = closestHeuristic;
                        return true;
                    }
                    else
                    {
                        fieldHeuristic = 0;
                        return false;
                    }
                }
                else
                {
                    fieldHeuristic = 0;
                    return false;
                }
            }

            /// <summary>
            /// Finds the entry whose bounds equal the given mesh bounds exactly, identifying a
            /// specific mesh within the chunk rather than any mesh covering the position.
            /// </summary>
            public bool TryGetHeuristic(int3 position, Vector3Byte localMin, Vector3Byte localMax, out float fieldHeuristic)
            {
                var chunkPosition = position & ~15;
                if (!this.ChunkHeuristics.TryGetValue(chunkPosition, out var entryRange))
                {
                    fieldHeuristic = 0;
                    return false;
                }
                for (int i = entryRange.IndexStart; i < entryRange.IndexMaxExclusive; i++)
                {
                    ref var entryData = ref this.Entries.GetRef(i);
                    if (localMin == entryData.Min && localMax == entryData.MaxInclusive)
                    {
                        fieldHeuristic = entryData.Distance;
                        return true;
                    }
                }

                fieldHeuristic = 0;
                return false;
            }

            /// <summary>
            /// Averages the costs of every mesh covering position; for example, covering costs 10,
            /// 20 and 30 give 20. It returns false when no entry covers the position or the chunk
            /// has no entries.
            /// </summary>
            public bool TryGetAverageHeuristic(int3 position, out float fieldHeuristic)
            {
                var chunkPosition = position & ~15;

                if (this.ChunkHeuristics.TryGetValue(chunkPosition, out var entryRange))
                {
                    float sum = 0;
                    int count = 0;

                    var localPosition = (position & 15);
                    for (int i = entryRange.IndexStart; i < entryRange.IndexMaxExclusive; i++)
                    {
                        ref var entryData = ref this.Entries.GetRef(i);
                        if (math.all(localPosition >= entryData.Min.Int3 & localPosition <= entryData.MaxInclusive.Int3))
                        {
                            sum += entryData.Distance;
                            count++;
                        }
                    }

                    switch (count)
                    {
                        case 1:
                            fieldHeuristic = sum;
                            return true;
                        case 0:
                            fieldHeuristic = 0;
                            return false;
                        default:
                            fieldHeuristic = sum / count;
                            return true;
                    }
                }
                else
                {
                    fieldHeuristic = 0;
                    return false;
                }
            }

            /// <summary>
            /// Appends entry to its chunk's block. The first entry for a chunk reserves size slots,
            /// read from chunkSizes, starting at _EntriesClaimed; later entries go at
            /// IndexMaxExclusive. With counts A = 3 and B = 2 and insert order A, B, A, A, B, chunk
            /// A gets slots 0–2 and chunk B gets slots 3–4.
            /// </summary>
            public void Insert(int3 chunkPosition, Entry entry, ref UnsafeNativeLinearHashmap<int3, short, UnsafeInt3Hasher, UnsafePersistentAllocator> chunkSizes)
            {
                int entryIndex;
                if (this.ChunkHeuristics.TryFindInternalEntryIndex(chunkPosition, out entryIndex))
                {
                    ref var ranges = ref this.ChunkHeuristics._Entries.GetRef(entryIndex).Value;
                    // Relies on chunkSizes having reserved enough room, so the next slot of this
                    // chunk never reaches into another chunk's block.
                    this.Entries.GetRef(ranges.IndexMaxExclusive) = entry;
                    ranges.IndexMaxExclusive++;
                }
                else
                {
                    // The count must already be in chunkSizes; TryGetValue leaves size at zero
                    // when the chunk is absent.
                    chunkSizes.TryGetValue(chunkPosition, out var size);
                    this.ChunkHeuristics.TryInsertNew(chunkPosition, new EntryRange()
                    {
                        IndexStart = this._EntriesClaimed,
                        IndexMaxExclusive = this._EntriesClaimed + 1
                    });
                    this.Entries.GetRef(this._EntriesClaimed) = entry;
                    // Advances by the whole reserved block, not by one, so the later entries of
                    // this chunk have room after the first.
                    this._EntriesClaimed += size;
                }

            }
        }

        #endregion

        #region Supporting types
        /// <summary>
        /// A single filter wrapper per PathFinder, so the function pointer stays stable; its Filter
        /// and Context are set only for the duration of one managed-filter landmark query.
        /// </summary>
        private readonly LandmarkFilter FilterInstance = new LandmarkFilter();

        /// <summary>
        /// Best landmark found so far: its total cost, the landmark position and the position to
        /// stand on, in world coordinates.
        /// </summary>
        protected struct FilteredLandmark
        {
            public float MovementCost;
            public int3 LandmarkLocation;
            public int3 StandLocation;
        }

        public enum EFlowFieldBakeResult
        {
            Default,
            StartNotFound,
            Success,
        }
        /// <summary>
        /// Results of flowfield pathing: PathFfSetup returns Fail, GoalNotFound, StartNotFound,
        /// FailNotConnected, StartNotFoundFlowField and OutOfRange; the rough search returns Fail,
        /// IterationLimit or SuccessPartial; refinement returns Fail or IterationLimit.
        /// </summary>
        public enum EFlowFieldPathResult
        {
            Default,
            Fail,
            StartNotFound,
            StartNotFoundFlowField,
            GoalNotFound,
            IterationLimit,
            SuccessPartial,
            Success,
            OutOfRange,
            FailNotConnected
        }

        public enum ELandmarkPathFindingResult : byte
        {
            None,
            Success,
            StartNotFound,
            Fail,
            OutOfRange,
            IterationLimit,
            InvalidArgument,
        }

        /// <summary>
        /// Direct path results; TryFindClosestLandmark maps NotFoundGoal, _legacy and
        /// FailNotConnected, through its default branch, to a landmark Fail.
        /// </summary>
        public enum EPathFindingResult : byte
        {
            None,
            Success,
            NotFoundStart,
            Fail,
            OutOfRange,
            NotFoundGoal,
            IterationLimit,
            _legacy,
            FailNotConnected
        }

        /// <summary>
        /// Bake node: the mesh and the position where the bake entered it; heap values index a list
        /// of these.
        /// </summary>
        public struct FlowfieldNode
        {
            public BackPointer current;
        }

        public struct InternalBakeFlowfieldContext
        {
            public EFlowFieldBakeResult Result;
        }

        /// <summary>
        /// Inputs and result slot for TryPathFlowfieldInternal, passed by ref so the static routine
        /// can write Result.
        /// </summary>
        public struct InternalPathFlowfieldContext
        {
            public EFlowFieldPathResult Result;
            public int3 Start;
            public float HeuristicAgression;
            /// <summary>
            /// Precomputed so FindRoughFlowfieldPath can recover the heuristic part of a heap key
            /// with a multiply instead of a divide.
            /// </summary>
            public float OneOverHeuristicAgression;
            public int NodeIterationLimit;
            /// <summary>
            /// Zero or negative disables the range check in PathFfSetup.
            /// </summary>
            public float MaxDistance;
            [MarshalAs(UnmanagedType.U1)]
            public bool AllowPartial;
        }

        /// <summary>
        /// Callbacks fired by the generic direct search as nodes are seen and expanded and as
        /// phases start and end; implementors are structs passed by ref as a generic argument, so
        /// the call goes straight to the chosen type.
        /// </summary>
        public interface IPathfinderDebugger
        {
            void OnExpandedNode(PrecisePathingData2.Node position);
            void OnSeenNode(PrecisePathingData2.Node position);
            void OnExpandedPortalNode(PathFinder.RoughPathingData.PortalNode node);
            void OnSeenPortalNode(int3 previous, PathFinder.RoughPathingData.PortalNode node);
            void OnExpandedMeshNode(PathFinder.RoughPathingData.MeshNode node);
            void OnSeenMeshNode(int3 previous, PathFinder.RoughPathingData.MeshNode node);
            void StartPortalPathing();
            void EndPortalPathing();
            void StartMeshPathing();
            void EndMeshPathing();
        }

        /// <summary>
        /// Records seen and expanded nodes with timestamps: a node sits in a Seen dictionary until
        /// it is expanded, then an entry goes into the matching Expanded list. Owns native
        /// containers, so Dispose must be called.
        /// </summary>
        public struct PathfinderDebugger : IPathfinderDebugger, IDisposable
        {
            public struct MeshDebug
            {
                /// <summary>
                /// Mesh-level record: the position the mesh was entered from and the mesh entry
                /// itself.
                /// </summary>
                public int3 Entry;
                public int3 Exit;
                public long Time;
                public MeshDebug(int3 entry, int3 exit)
                {
                    Entry = entry;
                    Exit = exit;
                    Time = Welremex.NativeTimer.GetTimeStamp();
                }
            }
            public struct MeshDebugPrecise
            {
                public PrecisePathingData2.Node Node;
                public long Time;

                public MeshDebugPrecise(PrecisePathingData2.Node node)
                {
                    this.Node = node;
                    this.Time = Welremex.NativeTimer.GetTimeStamp();
                }
            }
            public struct MeshDebugPortal
            {
                public int3 Entry;
                public int3 PortalStart;
                public int3 PortalExit;
                public long Time;

                public MeshDebugPortal(int3 entry, int3 portalStart, int3 portalExit)
                {
                    Entry = entry;
                    PortalStart = portalStart;
                    PortalExit = portalExit;
                    Time = Welremex.NativeTimer.GetTimeStamp();
                }
            }
            /// <summary>
            /// Dictionary key identifying a mesh node by mesh pointer plus entry position, so the
            /// same mesh entered at two points gives two keys.
            /// </summary>
            public struct MeshKey : System.IEquatable<MeshKey>
            {
                public NavMeshPointer Pointer;
                public int3 Entry;

                public MeshKey(NavMeshPointer pointer, int3 entry)
                {
                    Pointer = pointer;
                    Entry = entry;
                }

                public override bool Equals(object obj)
                {
                    if (obj is MeshKey)
                    {
                        MeshKey n = (MeshKey)obj;
                        return this.Equals(n);
                    }
                    return false;
                }

                public bool Equals(MeshKey other)
                {
                    return Pointer.Equals(other.Pointer) &&
                           Entry.Equals(other.Entry);
                }

                /// <summary>
                /// Combines both field hashes with the 17/23 multiply-add scheme; unchecked lets
                /// the arithmetic wrap instead of throwing.
                /// </summary>
                public override int GetHashCode()
                {
                    unchecked
                    {
                        int hash = 17;
                        hash = hash * 23 + Pointer.GetHashCode();
                        hash = hash * 23 + Entry.GetHashCode();
                        return hash;
                    }
                }

                public static bool operator ==(MeshKey left, MeshKey right)
                {
                    return left.Equals(right);
                }

                public static bool operator !=(MeshKey left, MeshKey right)
                {
                    return !(left == right);
                }
            }
            /// <summary>
            /// Adapts MeshKey's own equality and hash to the native dictionary's hashing
            /// interfaces.
            /// </summary>
            public struct MeshKeyHasher : IUnsafeHashing<MeshKey>, IUnsafeEquals<MeshKey>
            {
                public bool Equals(ref MeshKey a, ref MeshKey b)
                {
                    return a == b;
                }

                public int GetHashCode(ref MeshKey key)
                {
                    return key.GetHashCode();
                }
            }

            /// <summary>
            /// Same as MeshKey but keyed by the entry portal connection instead of a point.
            /// </summary>
            public struct MeshKeyPortal : System.IEquatable<MeshKeyPortal>
            {
                public NavMeshPointer Pointer;
                public NavMeshConnectionWorld Entry;

                public MeshKeyPortal(NavMeshPointer pointer, NavMeshConnectionWorld entry)
                {
                    Pointer = pointer;
                    Entry = entry;
                }

                public override bool Equals(object obj)
                {
                    if (obj is MeshKeyPortal)
                    {
                        MeshKeyPortal n = (MeshKeyPortal)obj;
                        return this.Equals(n);
                    }
                    return false;
                }

                public bool Equals(MeshKeyPortal other)
                {
                    return Pointer.Equals(other.Pointer) &&
                           Entry.Equals(other.Entry);
                }

                public override int GetHashCode()
                {
                    unchecked
                    {
                        int hash = 17;
                        hash = hash * 23 + Pointer.GetHashCode();
                        hash = hash * 23 + Entry.GetHashCode();
                        return hash;
                    }
                }

                public static bool operator ==(MeshKeyPortal left, MeshKeyPortal right)
                {
                    return left.Equals(right);
                }

                public static bool operator !=(MeshKeyPortal left, MeshKeyPortal right)
                {
                    return !(left == right);
                }
            }
            public struct MeshKeyPortalHasher : IUnsafeHashing<MeshKeyPortal>, IUnsafeEquals<MeshKeyPortal>
            {
                public bool Equals(ref MeshKeyPortal a, ref MeshKeyPortal b)
                {
                    return a == b;
                }

                public int GetHashCode(ref MeshKeyPortal key)
                {
                    return key.GetHashCode();
                }
            }

            /// <summary>
            /// Precise cells in expansion order; SeenNodes holds cells pushed but not yet expanded.
            /// </summary>
            public UnsafeNativeList<MeshDebugPrecise, UnsafePersistentAllocator> ExpandedNodes;
            public UnsafeNativeDictionary<int3, MeshDebugPrecise, UnsafeInt3Hasher, UnsafePersistentAllocator> SeenNodes;

            public UnsafeNativeList<MeshDebugPortal, UnsafePersistentAllocator> ExpandedPortalNodes;
            public UnsafeNativeDictionary<MeshKeyPortal, MeshDebugPortal, MeshKeyPortalHasher, UnsafePersistentAllocator> SeenPortalNodes;

            public UnsafeNativeList<MeshDebug, UnsafePersistentAllocator> ExpandedMeshNodes;
            public UnsafeNativeDictionary<MeshKey, MeshDebug, MeshKeyHasher, UnsafePersistentAllocator> SeenMeshNodes;

            /// <summary>
            /// Time at which this debugger was created, for relating the per-record timestamps to
            /// the start.
            /// </summary>
            public long TimeStart;

            public static PathfinderDebugger New()
            {
                return new PathfinderDebugger()
                {
                    ExpandedNodes = new UnsafeNativeList<MeshDebugPrecise, UnsafePersistentAllocator>(10),
                    SeenNodes = new UnsafeNativeDictionary<int3, MeshDebugPrecise, UnsafeInt3Hasher, UnsafePersistentAllocator>(10),

                    ExpandedPortalNodes = new UnsafeNativeList<MeshDebugPortal, UnsafePersistentAllocator>(10),
                    SeenPortalNodes = new UnsafeNativeDictionary<MeshKeyPortal, MeshDebugPortal, MeshKeyPortalHasher, UnsafePersistentAllocator>(10),

                    ExpandedMeshNodes = new UnsafeNativeList<MeshDebug, UnsafePersistentAllocator>(10),
                    SeenMeshNodes = new UnsafeNativeDictionary<MeshKey, MeshDebug, MeshKeyHasher, UnsafePersistentAllocator>(10),

                    TimeStart = Welremex.NativeTimer.GetTimeStamp()
                };
            }

            public void Dispose()
            {
                ExpandedNodes.Dispose();
                SeenNodes.Dispose();

                ExpandedPortalNodes.Dispose();
                SeenPortalNodes.Dispose();

                ExpandedMeshNodes.Dispose();
                SeenMeshNodes.Dispose();
            }

            /// <summary>
            /// Moves the seen record to the expanded list and restamps it with the expansion time;
            /// a node that was never recorded as seen is not added.
            /// </summary>
            public void OnExpandedMeshNode(PathFinder.RoughPathingData.MeshNode node)
            {
                var key = new MeshKey(node.Mesh, node.MeshEntry);
                var value = SeenMeshNodes.Remove(key);
                if (value.HasValue)
                {
                    var val = value.Value;
                    val.Time = Welremex.NativeTimer.GetTimeStamp();
                    ExpandedMeshNodes.Add(val);
                }
            }

            /// <summary>
            /// Removes the seen record if present and always adds a fresh expanded record stamped
            /// now.
            /// </summary>
            public void OnExpandedNode(PrecisePathingData2.Node position)
            {
                SeenNodes.RemoveNoReturn(position.Current);
                ExpandedNodes.Add(new MeshDebugPrecise(position));
            }

            /// <summary>
            /// Moves the seen record to the expanded list, keeping the time it was first seen.
            /// </summary>
            public void OnExpandedPortalNode(PathFinder.RoughPathingData.PortalNode node)
            {
                var key = new MeshKeyPortal(node.Mesh, node.EntryPortal);
                var value = SeenPortalNodes.Remove(key);
                if (value.HasValue)
                {
                    ExpandedPortalNodes.Add(value.Value);
                }
            }

            /// <summary>
            /// Records the mesh node with the entry it came from, so the expanded list can show
            /// each hop.
            /// </summary>
            public void OnSeenMeshNode(int3 previous, PathFinder.RoughPathingData.MeshNode node)
            {
                var key = new MeshKey(node.Mesh, node.MeshEntry);
                SeenMeshNodes.TryInsert(key, new MeshDebug(previous, node.MeshEntry));
            }

            public void OnSeenNode(PrecisePathingData2.Node position)
            {
                SeenNodes.TryInsert(position.Current, new MeshDebugPrecise(position));
            }

            /// <summary>
            /// Records the portal's start and end points together with the previous entry.
            /// </summary>
            public void OnSeenPortalNode(int3 previous, PathFinder.RoughPathingData.PortalNode node)
            {
                var key = new MeshKeyPortal(node.Mesh, node.EntryPortal);
                SeenPortalNodes.TryInsert(key, new MeshDebugPortal(previous, node.EntryPortal.start, node.EntryPortal.end));
            }

            public void StartPortalPathing()
            {
            }

            public void EndPortalPathing()
            {
            }

            public void StartMeshPathing()
            {
            }

            public void EndMeshPathing()
            {
            }
        }

        /// <summary>
        /// Debugger carrying two profiler markers for the portal and mesh phases.
        /// </summary>
        public struct PathfinderDebuggerTiming : IPathfinderDebugger
        {
            public static PathfinderDebuggerTiming New()
            {
                return new PathfinderDebuggerTiming()
                {
                    markerMesh = new ProfilerMarker("meshpathing"),
                    markerPortal = new ProfilerMarker("portalpathing"),
                };
            }

            public ProfilerMarker markerPortal;
            public ProfilerMarker markerMesh;

            public void StartPortalPathing()
            {
            }

            public void EndPortalPathing()
            {

            }

            public void StartMeshPathing()
            {

            }

            public void EndMeshPathing()
            {

            }

            public void OnExpandedNode(PrecisePathingData2.Node position)
            {

            }

            public void OnSeenNode(PrecisePathingData2.Node position)
            {
            }

            public void OnExpandedPortalNode(RoughPathingData.PortalNode node)
            {

            }

            public void OnSeenPortalNode(int3 previous, RoughPathingData.PortalNode node)
            {


            }

            public void OnExpandedMeshNode(RoughPathingData.MeshNode node)
            {

            }

            public void OnSeenMeshNode(int3 previous, RoughPathingData.MeshNode node)
            {

            }
        }
        /// <summary>
        /// Debugger whose callbacks do nothing, used by the non-debug TryFindPath overloads.
        /// </summary>
        public struct PathfinderDebuggerNoOp : IPathfinderDebugger
        {
            public void EndMeshPathing()
            {
            }

            public void EndPortalPathing()
            {

            }

            public void OnExpandedMeshNode(RoughPathingData.MeshNode node)
            {

            }

            public void OnExpandedNode(PrecisePathingData2.Node position)
            {

            }

            public void OnExpandedPortalNode(RoughPathingData.PortalNode node)
            {

            }

            public void OnSeenMeshNode(int3 previous, RoughPathingData.MeshNode node)
            {

            }

            public void OnSeenNode(PrecisePathingData2.Node position)
            {

            }

            public void OnSeenPortalNode(int3 previous, RoughPathingData.PortalNode node)
            {

            }

            public void StartMeshPathing()
            {

            }

            public void StartPortalPathing()
            {

            }
        }


        /// <summary>
        /// Correct Memory management
        /// </summary>
        public class LandmarkFilter : IDisposable
        {
            /// <summary>
            /// Managed filter called back for every mesh that has plausible landmarks; when it or
            /// Context is null, the callback leaves the list unchanged.
            /// </summary>
            public ILandmarkFilter Filter { get; set; }
            public object Context { get; set; }
            /// <summary>
            /// Native-callable pointer to InternalCallFilter, handed to the static landmark search
            /// as its filter.
            /// </summary>
            public readonly FunctionPointer<InternalLandmarkFilterDelegate> Delegate;
            /// <summary>
            /// Keeps the delegate alive for as long as this object lives; a function pointer from
            /// Marshal.GetFunctionPointerForDelegate is valid only while its delegate has not been
            /// collected.
            /// </summary>
            private readonly InternalLandmarkFilterDelegate dlg;
            /// <summary>
            /// A Normal handle keeps this object reachable, so the finalizer cannot run while the
            /// handle is held; Dispose is what frees it.
            /// </summary>
            private GCHandle thisPin;
            private bool disposedValue;

            /// <summary>
            /// Pins, creates the delegate and converts it to a function pointer, in that order, so
            /// Delegate is usable as soon as construction ends.
            /// </summary>
            public LandmarkFilter()
            {
                this.thisPin = GCHandle.Alloc(this, GCHandleType.Normal);
                this.dlg = InternalCallFilter;
                this.Delegate = new FunctionPointer<InternalLandmarkFilterDelegate>(Marshal.GetFunctionPointerForDelegate(dlg));
            }

            /// <summary>
            /// Forwards the chunk origin and the candidate list to the managed filter, which can
            /// remove entries from the list in place.
            /// </summary>
            private void InternalCallFilter(ref int3 chunk, ref UnsafeNativeSortedList<ushort, PlausibleLandmark, LandmarkSorter, UnsafePersistentAllocator> plausibleLandmarks)
            {
                if (Filter == null || Context == null)
                {
                    return;
                }
                Filter.CheckLandmarks(chunk, Context, ref plausibleLandmarks);
            }

            /// <summary>
            /// Frees the handle once; disposedValue makes repeated calls harmless.
            /// </summary>
            protected virtual void Dispose(bool disposing)
            {
                if (!disposedValue)
                {
                    if (this.thisPin.IsAllocated)
                    {
                        this.thisPin.Free();
                    }
                    disposedValue = true;
                }
            }
            ~LandmarkFilter()
            {
                // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
                Dispose(disposing: false);
            }

            /// <summary>
            /// Frees the handle and suppresses the finalizer, since nothing is left for it to do.
            /// </summary>
            public void Dispose()
            {
                // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
                Dispose(disposing: true);
                GC.SuppressFinalize(this);
            }
        }

        #endregion

        #region PathingSettings

        /// <summary>
        /// Per-request pathing parameters. The With* methods return modified copies and leave the
        /// original unchanged.
        /// </summary>
        public struct PathingSettings
        {
            /// <summary>
            /// Cost ceiling: landmark searches succeed only below it and prune expansions whose
            /// estimate exceeds it.
            /// </summary>
            public float maxMovementCost;
            public float heuristicAggressionPrecise;
            public float heuristicAggressionPortal;
            public float heuristicAggressionMesh;
            /// <summary>
            /// Expansion cap; in RoughPathLandmark it is counted down once per extracted mesh node.
            /// </summary>
            public int nodeIterationLimit;
            public ItemTypes.PathingImpactMovementCostLUT movementCosts;
            public ItemTypes.PathingImpactMovementSpeedLUT movementSpeeds;


            public PathingSettings(float maxMovementCost, float heuristicAggressionPrecise, float heuristicAggressionPortal, float heuristicAggressionMesh, int nodeIterationLimit, ItemTypes.PathingImpactMovementCostLUT movementCosts, ItemTypes.PathingImpactMovementSpeedLUT movementSpeeds)
            {
                this.movementCosts = movementCosts;
                this.maxMovementCost = maxMovementCost;
                this.heuristicAggressionPrecise = heuristicAggressionPrecise;
                this.heuristicAggressionPortal = heuristicAggressionPortal;
                this.heuristicAggressionMesh = heuristicAggressionMesh;
                this.nodeIterationLimit = nodeIterationLimit;
                this.movementSpeeds = movementSpeeds;
            }

            /// <summary>
            /// Copies every field except the movement speeds.
            /// </summary>
            public PathingSettings WithMovementSpeeds(ItemTypes.PathingImpactMovementSpeedLUT movementSpeeds)
            {
                return new PathingSettings(this.maxMovementCost, this.heuristicAggressionPrecise, this.heuristicAggressionPortal, this.heuristicAggressionMesh, this.nodeIterationLimit, this.movementCosts, movementSpeeds);
            }

            public PathingSettings WithMaxMovementCost(float newMaxMovementCost)
            {
                return new PathingSettings(newMaxMovementCost, this.heuristicAggressionPrecise, this.heuristicAggressionPortal, this.heuristicAggressionMesh, this.nodeIterationLimit, this.movementCosts, this.movementSpeeds);
            }

            public PathingSettings WithNodeIterationLimit(int newNodeIterationLimit)
            {
                return new PathingSettings(this.maxMovementCost, this.heuristicAggressionPrecise, this.heuristicAggressionPortal, this.heuristicAggressionMesh, newNodeIterationLimit, this.movementCosts, this.movementSpeeds);
            }

            public PathingSettings WithHeuristicPrecise(float newValue)
            {
                return new PathingSettings(this.maxMovementCost, newValue, this.heuristicAggressionPortal, this.heuristicAggressionMesh, this.nodeIterationLimit, this.movementCosts, this.movementSpeeds);
            }

            public PathingSettings WithHeuristicPortal(float newValue)
            {
                return new PathingSettings(this.maxMovementCost, this.heuristicAggressionPrecise, newValue, this.heuristicAggressionMesh, this.nodeIterationLimit, this.movementCosts, this.movementSpeeds);
            }

            public PathingSettings WithHeuristicMesh(float newValue)
            {
                return new PathingSettings(this.maxMovementCost, this.heuristicAggressionPrecise, this.heuristicAggressionPortal, newValue, this.nodeIterationLimit, this.movementCosts, this.movementSpeeds);
            }

            public PathingSettings WithMovementCost(ItemTypes.PathingImpactMovementCostLUT newMovementCosts)
            {
                return new PathingSettings(this.maxMovementCost, this.heuristicAggressionPrecise, this.heuristicAggressionPortal, this.heuristicAggressionMesh, this.nodeIterationLimit, newMovementCosts, this.movementSpeeds);
            }

            /// <summary>
            /// Filled in by Callbacks.OnAssemblyLoaded; before that callback runs they hold default
            /// values.
            /// </summary>
            public static PathingSettings DefaultNPC;
            public static PathingSettings DefaultMonster;

            /// <summary>
            /// Mod-loader hook that builds the default settings when the assembly loads.
            /// </summary>
            private class Callbacks : IOnAssemblyLoaded, IModCallbackConsumer
            {
                /// <summary>
                /// Registered under "initpathingsettings" with order -1000f.
                /// </summary>
                [ModLoader.ModCallback("initpathingsettings", -1000f)]
                public void OnAssemblyLoaded(string path)
                {
                    // The NPC defaults use a 2e9f cost ceiling, a 15000-node cap and the DIRECT_*
                    // aggressions.
                    DefaultNPC = new PathingSettings(2e9f, PathFinder.DEFAULT_HEURISTIC_AGGRESSION_DIRECT_PRECISE, DEFAULT_HEURISTIC_AGGRESSION_DIRECT_PORTAL, DEFAULT_HEURISTIC_AGGRESSION_DIRECT_MESH, 15000,
                        new ItemTypes.PathingImpactMovementCostLUT(2.5f, 2.07f, 1.73f, 1.44f, PathFinder.DEFALT_HEURISTIC_AGRESSION_FLOW_FIELD, 1.0f, 0.0f),
                        new ItemTypes.PathingImpactMovementSpeedLUT(0.58823526f, 0.7692308f, 0.8333333f, 0.9090909f, 1f, 1.25f));

                    // Derived from DefaultNPC, so it must be assigned after it; it keeps
                    // DefaultNPC's ceiling, cap and aggressions and replaces both tables.
                    DefaultMonster = DefaultNPC
                        .WithMovementCost(new ItemTypes.PathingImpactMovementCostLUT(3.0f, 1.4f, PathFinder.DEFAULT_HEURISTIC_AGGRESSION_DIRECT_PRECISE, PathFinder.DEFALT_HEURISTIC_AGRESSION_FLOW_FIELD, PathFinder.DEFAULT_HEURISTIC_AGGRESSION_DIRECT_PORTAL, 1.0f, 60f))
                        .WithMovementSpeeds(new ItemTypes.PathingImpactMovementSpeedLUT(0.58823526f, 0.86956525f, 0.9090909f, 0.952381f, 1f, 1.0526316f));
                }
            }
        }

        #endregion

        /// <summary>
        /// To reduce memory allocations, we store the node information here.
        /// This is all usefull internal information that is not deallocated when the pathfinding ends.
        /// </summary>
        private Welremex.Collections.Native.UnsafeReference<PathFinderNativeContext, UnsafePersistentAllocator> pathingContextArray;

        /// <summary>
        /// Allocates the native context once for the lifetime of this PathFinder.
        /// </summary>
        public PathFinder()
        {
            this.pathingContextArray = new UnsafeReference<PathFinderNativeContext, UnsafePersistentAllocator>(PathFinderNativeContext.New());
        }

        /// <summary>
        /// Frees the context's containers through the reference first, then the reference that
        /// holds them, then the filter's handle; reversing the first two would read freed memory.
        /// </summary>
        public virtual void Dispose()
        {
            this.pathingContextArray.GetRef().Dispose();
            this.pathingContextArray.Dispose();
            this.FilterInstance.Dispose();
        }

        /// <summary>
        /// A* between two cells of one nav mesh, appending the cells to path.positions in walking
        /// order and adding multiplier times steps to path.movementCost. It returns false when the
        /// open set empties without reaching exit. Search state lives in precisePathingData and is
        /// cleared on entry.
        /// </summary>
        public static bool FindPathInNavMesh(ref PrecisePathingData precisePathingData, int3 entry, int3 exit, ref NavMesh dataList, ref PathNative path, float movementCostDataList, ref RandomInt rander)
        {
            // Same cell: one position and one step's worth of cost, without touching the search
            // buffers.
            if (math.all(entry == exit))
            {
                path.positions.Add(entry);
                path.movementCost += movementCostDataList;
                return true;
            }

            // Converts to chunk-local byte coordinates; both points must lie within the mesh's
            // chunk for Index to identify cells.
            Vector3Byte start = new Vector3Byte(entry - dataList.ChunkPosition);
            Vector3Byte goal = new Vector3Byte(exit - dataList.ChunkPosition);

            ushort hashedIndex = (ushort)start.Index;

            precisePathingData.visitedNodes.Clear();
            precisePathingData.nodes.Clear();

            // Marks the start with (-128,-128,-128) as its came-from; reconstruction stops when it
            // meets that x value.
            if (precisePathingData.visitedNodes.TryInsertNew(hashedIndex, new Vector3Byte((sbyte)-128, (sbyte)-128, (sbyte)-128)))
            {
                precisePathingData.nodes.Add(EstimatedWalkDistance(start, goal), new PrecisePathingNode(0, start));
            }

            // Extracts the lowest estimated total because of MinHeuristicHeapComparer.
            while (precisePathingData.nodes.TryExtractMax(out var dualike))
            {
                var node = dualike.value;

                var current = node.Current;

                if (current == goal)
                {
                    // Later inserts all go at this index, so the walk back from goal ends up in
                    // start-to-goal order after any positions already in the path.
                    int positionCount = path.positions.Count;

                    precisePathingData.visitedNodes.TryGetValue((ushort)current.Index, out var cameFrom);
                    // Charges steps at this mesh's multiplier; for example, 6.4 steps at
                    // multiplier 1.5 add 9.6.
                    path.movementCost += movementCostDataList * node.Steps;

                    while (true)
                    {
                        path.positions.Insert(positionCount, current.ToWorld(dataList.ChunkPosition));

                        // The start cell has already been inserted when its sentinel is reached,
                        // so it is included in the path.
                        if (cameFrom.x == -128)
                        {
                            break;
                        }
                        current = cameFrom;
                        precisePathingData.visitedNodes.TryGetValue((ushort)cameFrom.Index, out cameFrom);
                    }

                    return true;
                }

                // Enumerates the offsets to cells this cell connects to within the same mesh.
                var enumerator = new NodeOffsetsEnumerator(dataList.GetNode(current).ConnectionsInternal);

                while (true)
                {
                    if (!enumerator.MoveNext(out var next))
                    {
                        break;
                    }

                    var tryingToGo = current + next;

                    ushort hashedIndex2 = (ushort)tryingToGo.Index;
                    // A cell's came-from is fixed by the first expansion that reaches it; later
                    // routes to it are not pushed.
                    if (precisePathingData.visitedNodes.TryInsertNew(hashedIndex2, current))
                    {
                        var stepsToHere = node.Steps + EstimatedStepDistance(next);
                        var estimatedTotal = stepsToHere + EstimatedWalkDistance(tryingToGo, goal);
                        // Adds a random amount between 0 and 0.03 to break ties between equal
                        // estimates.
                        estimatedTotal += rander.NextFloat() * 0.03f;

                        precisePathingData.nodes.Add(estimatedTotal, new PrecisePathingNode(stepsToHere, tryingToGo));
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Sum of absolute components plus min(|x|+|y|, |z|) times -0.58000004. For example, offset
        /// (3,0,-4) gives 7 + 3 × -0.58000004 ≈ 5.26.
        /// </summary>
        public static float EstimatedWalkDistance(Vector3Byte offset)
        {
            offset.x = offset.x < 0 ? (sbyte)-offset.x : offset.x;
            offset.y = offset.y < 0 ? (sbyte)-offset.y : offset.y;
            offset.z = offset.z < 0 ? (sbyte)-offset.z : offset.z;

            return
                offset.x + offset.y + offset.z
                + math.min(offset.x + offset.y, offset.z) * -0.58000004f
                ;
        }

        /// <summary>
        /// Same estimate for float offsets via math.abs and math.csum.
        /// </summary>
        public static float EstimatedWalkDistance(float3 offset)
        {
            var offsetAbs = math.abs(offset);

            return math.csum(offsetAbs) + math.min(offsetAbs.x + offsetAbs.y, offsetAbs.z) * -0.58000004f;
        }

        /// <summary>
        /// Cost that EstimatedStepDistance assigns to a step whose absolute components sum to 2.
        /// </summary>
        private const float DIAG_SIZE = 1.42f;

        /// <summary>
        /// Returns DIAG_SIZE when the absolute components sum to 2, such as (1,0,-1), and 1
        /// otherwise, such as (1,0,0) or (1,1,1).
        /// </summary>
        public static float EstimatedStepDistance(Vector3Byte step)
        {
            step.x = step.x < 0 ? (sbyte)-step.x : step.x;
            step.y = step.y < 0 ? (sbyte)-step.y : step.y;
            step.z = step.z < 0 ? (sbyte)-step.z : step.z;

            if (step.x + step.y + step.z != 2)
                return 1f;
            else
                return DIAG_SIZE;
        }

        public static float EstimatedStepDistance(Vector3Int offset)
        {
            int stepX = offset.x < 0 ? -offset.x : offset.x;
            int stepY = offset.y < 0 ? -offset.y : offset.y;
            int stepZ = offset.z < 0 ? -offset.z : offset.z;

            if (stepX + stepY + stepZ != 2)
                return 1f;
            else
                return DIAG_SIZE;
        }

        public static float EstimatedStepDistance(int3 offset)
        {
            int3 step = math.abs(offset);

            if (math.csum(step) != 2)
                return 1f;
            else
                return DIAG_SIZE;
        }

        /// <summary>
        /// Estimate between two points: the same formula applied to b − a.
        /// </summary>
        public static float EstimatedWalkDistance(Vector3Int a, Vector3Int b)
        {
            Vector3Int offset = b - a;

            int stepX = offset.x < 0 ? -offset.x : offset.x;
            int stepY = offset.y < 0 ? -offset.y : offset.y;
            int stepZ = offset.z < 0 ? -offset.z : offset.z;

            return stepX + stepY + stepZ +
                (math.min(stepX + stepY, stepZ) * -0.58000004f);
        }

        public static float EstimatedWalkDistance(Vector3Byte a, Vector3Byte b)
        {
            Vector3Byte offset = b - a;

            offset.x = offset.x < 0 ? (sbyte)-offset.x : offset.x;
            offset.y = offset.y < 0 ? (sbyte)-offset.y : offset.y;
            offset.z = offset.z < 0 ? (sbyte)-offset.z : offset.z;

            return
                offset.x + offset.y + offset.z
                + math.min(offset.x + offset.y, offset.z) * -0.58000004f
                ;
        }

        public static float EstimatedWalkDistance(int3 a, int3 b)
        {
            var offset = math.abs(b - a);

            return math.csum(offset) + math.min(offset.x + offset.y, offset.z) * -0.58000004f;
        }

        public static float EstimatedWalkDistance(float3 a, float3 b)
        {
            var offset = math.abs(b - a);

            return math.csum(offset) + math.min(offset.x + offset.y, offset.z) * -0.58000004f;
        }

        #region Flowfields

        /// <summary>
        /// Bakes costs from flowfieldResult.Center into flowfieldResult using this instance's
        /// scratch buffers. The flowfield must have been set up with a centre and radius first.
        /// </summary>
        public virtual EFlowFieldBakeResult TryBakeFlowfield(ref PathingManager.PathingContext context, ref Flowfield flowfieldResult)
        {
            var bakeContext = new InternalBakeFlowfieldContext()
            {
                Result = EFlowFieldBakeResult.Default
            };

            TryBakeFlowfieldInternal(ref bakeContext, ref this.pathingContextArray.GetRef(), ref flowfieldResult, ref context.NavWorld);

            return bakeContext.Result;
        }

        /// <summary>
        /// Paths from start toward a baked flowfield's centre. On Success or SuccessPartial, path
        /// is a managed copy of the native path; otherwise it is null. The default maxDistance of
        /// -1 disables the range check.
        /// </summary>
        public virtual EFlowFieldPathResult TryFindFlowfieldPath(ref PathingManager.PathingContext context, ref Flowfield flowfieldResult,
            int3 start, out Path path,
            float heuristicAgression = DEFALT_HEURISTIC_AGRESSION_FLOW_FIELD,
            int nodeIterationLimit = DEFAULT_NODE_ITERATION_LIMIT_FLOW_FIELD,
            float maxDistance = -1,
            bool allowPartial = false)
        {
            var pathContext = new InternalPathFlowfieldContext()
            {
                Result = EFlowFieldPathResult.Default,
                Start = start,
                HeuristicAgression = heuristicAgression,
                OneOverHeuristicAgression = 1 / heuristicAgression,
                AllowPartial = allowPartial,
                NodeIterationLimit = nodeIterationLimit,
                MaxDistance = maxDistance
            };

            // Runs in the shared context, so the native Path is valid only until the next request
            // on this PathFinder.
            TryPathFlowfieldInternal(ref pathContext, ref this.pathingContextArray.GetRef(), ref flowfieldResult, ref context.NavWorld);
            if (pathContext.Result == EFlowFieldPathResult.Success || pathContext.Result == EFlowFieldPathResult.SuccessPartial)
            {
                path = pathingContextArray.GetRef().Path.CopyToManagedPath();
            }
            else
            {
                path = null;
            }

            return pathContext.Result;
        }

        /// <summary>
        /// Flowfield path pipeline: handle start at the centre, run setup checks and seeding, do
        /// the rough mesh search, then refine into cells. The first failing stage's result is
        /// returned, and a partial rough result turns a successful refinement into SuccessPartial.
        /// </summary>
        [BurstCompile(OptimizeFor = OptimizeFor.Performance)]
        public static void TryPathFlowfieldInternal(ref InternalPathFlowfieldContext methodContext, ref PathFinderNativeContext nativeContext, ref Flowfield flowField, ref NavWorld navWorld)
        {
            //Special Cases
            var entry = new PathEntryData()
            {
                closestNode = default,
                start = methodContext.Start,
                goal = flowField.Center,
            };

            // Seeds the jitter from the start's hash, so identical requests from the same start
            // produce identical tie-breaking.
            var random = new Welremex.RandomInt((uint)entry.start.GetHashCode());

            // Start already at the centre: a single-position path, and no mesh lookup is needed.
            if (math.all(entry.start == entry.goal))
            {
                nativeContext.Path.Reset(entry.start, entry.goal);
                // Adds without growing the buffer, relying on spare capacity after Reset for this
                // one position.
                nativeContext.Path.positions.PrepareAddNoResize() = entry.start;
                methodContext.Result = EFlowFieldPathResult.Success;
                return;
            }

            //Setup     
            var setupResult = PathFfSetup(ref methodContext, ref navWorld, ref nativeContext, ref flowField, out entry.goalListPointer, ref entry);
            if (setupResult != EFlowFieldPathResult.Success)
            {
                methodContext.Result = setupResult;
                return;
            }

            //MeshPathing
            entry.roughResult = FindRoughFlowfieldPath(ref methodContext, ref nativeContext, ref flowField, ref random, ref entry);

            // Partial results still go through refinement, which ends the path at the partial
            // node's entry instead of the goal.
            bool roughFoundPartial = entry.roughResult == EFlowFieldPathResult.SuccessPartial;
            if (entry.roughResult != EFlowFieldPathResult.Success && !roughFoundPartial)
            {
                methodContext.Result = entry.roughResult;
                return;
            }

            //Post-Refinement
            var refineResult = PathFfRefinePath(ref methodContext, ref nativeContext, ref flowField.MovementCostsUsed, ref random, ref entry);
            if (refineResult == EFlowFieldPathResult.Success && roughFoundPartial)
                methodContext.Result = EFlowFieldPathResult.SuccessPartial;
            else
                methodContext.Result = refineResult;

            return;
        }

        /// <summary>
        /// Dijkstra over meshes from the centre outward. Each mesh is settled once with its lowest
        /// cost, then the settled costs are packed by chunk into the flowfield. Portals whose end
        /// lies outside the flowfield box are not followed. Fails only when the centre is not on
        /// any mesh.
        /// </summary>
        [BurstCompile(OptimizeFor = OptimizeFor.Performance)]
        public static void TryBakeFlowfieldInternal(ref InternalBakeFlowfieldContext methodContext, ref PathFinderNativeContext nativeContext, ref Flowfield flowField, ref NavWorld navWorld)
        {
            if (!navWorld.TryGetAssociatedList(flowField.Center, out var goalPointer))
            {
                methodContext.Result = EFlowFieldBakeResult.StartNotFound;
                return;
            }

            ref UnsafeNativeMaxHeap<float, int, MinHeuristicHeapComparer, UnsafePersistentAllocator> nodeHeap = ref nativeContext.navMeshNodeHeap;
            nodeHeap.Clear();
            // Seeds cost 0 pointing at node index 0, the centre mesh added just below.
            nodeHeap.Add(0, 0);

            ref UnsafeNativeList<FlowfieldNode, UnsafePersistentAllocator> nodeList = ref nativeContext.flowfieldNodes;
            nodeList.Clear();
            nodeList.Add(new FlowfieldNode()
            {
                current = new BackPointer()
                {
                    Mesh = goalPointer,
                    MeshEntry = flowField.Center
                }
            });

            ref UnsafeNativeLinearHashmap<NavMeshPointer, float, NavMeshPointer.NavMeshPointerHasher, UnsafePersistentAllocator> nodesVisited = ref nativeContext.flowfieldSeen;
            nodesVisited.Clear();

            // Hint.Likely is a branch hint and does not change which node is extracted.
            while (Hint.Likely(nodeHeap.TryExtractMax(out var dualLike)))
            {
                ref var currentNode = ref nodeList.GetRef(dualLike.value);

                // A mesh already settled is skipped; since extraction is cheapest-first, its first
                // settlement carries the lowest cost.
                if (!nodesVisited.TryInsertNew(currentNode.current.Mesh, dualLike.key))
                {
                    continue;
                }

                // The neighbours are read from the mesh itself, while the entry point comes from
                // the node.
                ref var mesh = ref currentNode.current.Mesh.GetRef();
                var meshMoveCost = flowField.MovementCostsUsed.GetMovementCost(mesh.NavMeshPathingImpact);

                for (int i = 0; i < mesh.Neighbours.Count; i++)
                {
                    ref var nextPortal = ref mesh.Neighbours.GetRef(i);

                    if (nodesVisited.HasKey(nextPortal.Pointer))
                    {
                        continue;
                    }

                    // Rejects the portal if any axis of its end is below the minimum corner or at
                    // or above the exclusive maximum.
                    if (math.any(nextPortal.Connection.end < flowField.MinimumInclusiveWorldCorner | nextPortal.Connection.end >= flowField.MaximumExclusiveWorldCorner))
                    {
                        continue;
                    }

                    var otherMoveCost = flowField.MovementCostsUsed.GetMovementCost(nextPortal.Pointer.GetRef().NavMeshPathingImpact);

                    // Walk from this mesh's entry to the portal start at this mesh's multiplier,
                    // plus the portal length at the neighbour's multiplier. For example, offset
                    // (4,0,3) at multiplier 1 gives 7 − 3 × 0.58 = 5.26, and a portal of length 2
                    // at 1.5 adds 3, so from a settled cost of 0 the key is 8.26.
                    var walkCost = meshMoveCost * EstimatedWalkDistance(currentNode.current.MeshEntry, nextPortal.Connection.start);
                    var portalCost = otherMoveCost * nextPortal.Connection.InternalDistance;

                    var estimatedResult = dualLike.key + walkCost + portalCost;
                    // The index is read before the add, so it names the node about to be appended.
                    var nextIndex = nodeList.Count;
                    nodeList.PrepareAdd() = new FlowfieldNode()
                    {
                        current = new BackPointer(nextPortal.Pointer, nextPortal.Connection.end)
                    };

                    nodeHeap.Add(estimatedResult, nextIndex);
                }
            }

            //Fill flowfield
            flowField.ChunkHeuristics.Clear();
            // First pass: count settled meshes per chunk so that Insert can reserve exact blocks.
            ref var counts = ref nativeContext.EntryCounts;
            counts.Clear();

            // Walks the raw slots of the settled map; a zero _IsSet byte marks an empty slot.
            for (int i = 0; i < nodesVisited._IsSet.Length; i++)
            {
                if (nodesVisited._IsSet[i] != 0)
                {
                    ref var pointer = ref nodesVisited._Entries.GetRef(i);
                    ref var entry = ref pointer.Key.GetRef();

                    var position = entry.ChunkPosition;
                    int index;
                    if (counts.TryFindInternalEntryIndex(position, out index))
                    {
                        counts._Entries.GetRef(index).Value++;
                    }
                    else
                    {
                        counts.Insert(position, 1);
                    }
                }
            }

            // Reallocates only when too small; one entry per settled mesh is needed, and a larger
            // old array is kept.
            if (flowField.Entries.IsAllocated)
            {
                if (flowField.Entries.Length < nodesVisited.Count)
                {
                    flowField.Entries.Dispose();
                    // Uninitialized memory is enough because Insert writes every slot it later
                    // reads through a chunk's range.
                    flowField.Entries = new UnsafeNativeArray<Flowfield.Entry, UnsafePersistentAllocator>(nodesVisited.Count, NativeArrayOptions.UninitializedMemory);
                }
            }
            else
            {
                flowField.Entries = new UnsafeNativeArray<Flowfield.Entry, UnsafePersistentAllocator>(nodesVisited.Count, NativeArrayOptions.UninitializedMemory);
            }

            // Second pass: write each settled mesh's cost and local bounds into its chunk's block.
            // ChunkHeuristics is cleared above but _EntriesClaimed is not, so it must be zero
            // beforehand (via PrepareBake or Setup) for the reservations to fit in Entries.
            for (int i = 0; i < nodesVisited._IsSet.Length; i++)
            {
                if (nodesVisited._IsSet[i] != 0)
                {
                    ref var pointer = ref nodesVisited._Entries.GetRef(i);
                    ref var key = ref pointer.Key.GetRef();
                    var position = key.ChunkPosition;
                    ref var dist = ref pointer.Value;
                    key.GetBounds(out var min, out var max);
                    flowField.Insert(position, new Flowfield.Entry()
                    {
                        Distance = dist,
                        Min = min,
                        MaxInclusive = max
                    }, ref counts);
                }
            }

            methodContext.Result = EFlowFieldBakeResult.Success;
        }

        #region F - Simple

        /// <summary>
        /// Per-request state shared by the flowfield stages: endpoints, the goal mesh, the rough
        /// result and the node the rough search ended on.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct PathEntryData
        {
            public EFlowFieldPathResult roughResult;
            public PathFinderNode closestNode;
            public int3 goal;
            public int3 start;
            public NavMeshPointer goalListPointer;
        }

        [StructLayout(LayoutKind.Auto)]
        private struct SetupContext
        {
            public NavMeshPointer startListPointer;
        }

        /// <summary>
        /// Fills out node pool.
        /// 
        /// Checks for blockades between start/goal and around start.
        /// </summary>
        private static EFlowFieldPathResult PathFfSetup(ref InternalPathFlowfieldContext methodContext,
            ref NavWorld pathWorldContext, ref PathFinderNativeContext native, ref Flowfield flowField,
            out NavMeshPointer goalListPointer,
            ref PathEntryData entry)
        {
            // Assigned first so the out parameter is set on every early return.
            goalListPointer = default;
            // Rejects any start or goal at y ≤ 0 before looking up meshes.
            if (entry.start.y <= 0 || entry.goal.y <= 0)
            {
                return EFlowFieldPathResult.Fail;
            }

            if (!pathWorldContext.TryGetAssociatedList(entry.goal, out goalListPointer))
            {
                return EFlowFieldPathResult.GoalNotFound;
            }

            var setup = new SetupContext()
            {
            };

            if (!pathWorldContext.TryGetAssociatedList(entry.start, out setup.startListPointer))
            {
                return EFlowFieldPathResult.StartNotFound;
            }

            ref var goalList = ref goalListPointer.GetRef();
            ref var startList = ref setup.startListPointer.GetRef();
            // Different GraphID values mean the meshes are in separate connected regions, so the
            // search returns FailNotConnected instead of exploring.
            if (goalList.GraphID != startList.GraphID)
            {
                return EFlowFieldPathResult.FailNotConnected;
            }

            // Gets the flowfield's cost at the start; a start outside every baked mesh cannot be
            // guided.
            if (!FindClosestNodePerFlowfield(ref flowField, out var startHeuristic, ref entry, ref setup))
            {
                return EFlowFieldPathResult.StartNotFoundFlowField;
            }

            // Adds a fixed margin of 10 to the start cost; for example, a start cost of 45 with
            // MaxDistance 50 gives 55 > 50, so OutOfRange.
            if (methodContext.MaxDistance > 0 && (startHeuristic + 10) > methodContext.MaxDistance)
            {
                return EFlowFieldPathResult.OutOfRange;
            }

            ref UnsafeNativeMaxHeap<float, int, MinHeuristicHeapComparer, UnsafePersistentAllocator> nodeHeap = ref native.navMeshNodeHeap;
            ref UnsafeNativeList<PathFinderNode, UnsafePersistentAllocator> nodeList = ref native.roughNodes;
            ref UnsafeNativeLinearHashmap<int3, BackPointer, UnsafeInt3Hasher, UnsafePersistentAllocator> lastVisitedNode = ref native.navMeshBackPointers;
            // Empties the heap, node pool and back-pointer map shared with FindRoughFlowfieldPath,
            // which relies on the seeds added below.
            nodeHeap.Clear();
            nodeList.Clear();
            lastVisitedNode.Clear();

            // Start and goal in one mesh: a single seed node with no previous mesh is enough, and
            // the rough search ends on its first extraction.
            if (setup.startListPointer == goalListPointer)
            {
                nodeList.PrepareAdd() = new PathFinderNode(0, new BackPointer(), new BackPointer(setup.startListPointer, entry.start));
                nodeHeap.Add(startHeuristic * methodContext.HeuristicAgression, 0);
            }
            else
            {
                ref var startMesh = ref setup.startListPointer.GetRef();
                PathFinderNode startNode = new PathFinderNode(0, new BackPointer(), new BackPointer(new NavMeshPointer(ref startMesh), entry.start));
                // Records the start with a default back pointer, marking the end of the
                // back-pointer chain for refinement.
                lastVisitedNode.TryInsertNew(entry.start, new BackPointer());
                float startMoveCost = flowField.MovementCostsUsed.GetMovementCost(startMesh.NavMeshPathingImpact);

                for (int i = 0; i < startMesh.Neighbours.Count; i++)
                {
                    ref var nextPortal = ref startMesh.Neighbours.GetRef(i);

                    // Only portals whose far end the flowfield covers are seeded; among
                    // overlapping meshes, the cost nearest the start's cost is chosen.
                    if (flowField.TryGetHeuristic(nextPortal.Connection.end,
                        startHeuristic,
                        out var heuristic))
                    {
                        float otherMoveCost = flowField.MovementCostsUsed.GetMovementCost(nextPortal.Pointer.GetRef().NavMeshPathingImpact);
                        float stepsToPortal = EstimatedWalkDistance(entry.start, nextPortal.Connection.start) * startMoveCost;
                        stepsToPortal += nextPortal.Connection.InternalDistance * otherMoveCost;
                        // The key is the cost so far plus the weighted flowfield cost; for
                        // example, 5.26 + 3 = 8.26 with a field cost of 20 at aggression 1.2 gives
                        // 32.26.
                        float key = stepsToPortal + heuristic * methodContext.HeuristicAgression;
                        int idx = nodeList.Count;

                        nodeList.PrepareAdd() = new PathFinderNode(stepsToPortal, startNode.current, new BackPointer(nextPortal.Pointer, nextPortal.Connection.end));
                        nodeHeap.Add(key, idx);
                    }
                }

                // No seeded portal means no neighbour leads into the baked field, so the goal is
                // unreachable from here.
                if (nodeHeap.Count == 0)
                {
                    return EFlowFieldPathResult.GoalNotFound;
                }
            }

            return EFlowFieldPathResult.Success;
        }
        /// <summary>
        ///
        /// Checks if start is on the field. Assuming the field is bidirectional, start reachable = goals reachable!
        /// </summary>
        private static bool FindClosestNodePerFlowfield(ref Flowfield flowField,
            out float startHeuristic,
            ref PathEntryData pathingEntry,
            ref SetupContext pathingSetup)
        {
            // A single covering mesh settles the start cost directly.
            var foundSingle = flowField.TryGetSingleHeuristic(
                pathingEntry.start,
                out startHeuristic);

            if (foundSingle == Flowfield.ESingleHeuristicResult.NotFound)
            {
                return false;
            }
            else if (foundSingle == Flowfield.ESingleHeuristicResult.Single)
            {
                return true;
            }

            // Several meshes overlap at the start: prefer the entry whose bounds match the start's
            // own mesh, and fall back to the average of the covering entries.
            pathingSetup.startListPointer.GetRef().GetBounds(out var chunkMin, out var chunkMax);
            if (flowField.TryGetHeuristic(pathingEntry.start, chunkMin, chunkMax, out startHeuristic))
            {
                return true;
            }

            // The return value is not checked because at least two covering entries exist when
            // this line is reached.
            flowField.TryGetAverageHeuristic(pathingEntry.start, out startHeuristic);

            return true;
        }

        /// <summary>
        /// A* over meshes keyed by the cost so far plus the weighted flowfield cost. It returns
        /// Success when the goal mesh is extracted, leaving that node in entry.closestNode for
        /// refinement. On exhaustion or the iteration cap it can fall back to the lowest-key node
        /// when partial results are allowed. Setup guarantees the heap is not empty on entry.
        /// </summary>
        private static EFlowFieldPathResult FindRoughFlowfieldPath(ref InternalPathFlowfieldContext methodContext, ref PathFinderNativeContext native, ref Flowfield flowField, ref RandomInt rander, ref PathEntryData entry)
        {
            ref UnsafeNativeMaxHeap<float, int, MinHeuristicHeapComparer, UnsafePersistentAllocator> nodeHeap = ref native.navMeshNodeHeap;
            ref UnsafeNativeList<PathFinderNode, UnsafePersistentAllocator> nodeList = ref native.roughNodes;
            ref UnsafeNativeLinearHashmap<int3, BackPointer, UnsafeInt3Hasher, UnsafePersistentAllocator> lastVisitedList = ref native.navMeshBackPointers;

            // maxKey is the best seed key; minKey and minIndex track the lowest key extracted so
            // far, so a partial result needs some node cheaper than the best seed.
            float maxKey = nodeHeap.PeekMaxKeyRef();
            float minKey = maxKey;
            int minIndex = nodeHeap.PeekMax().value;

            int iterations = 0;
            while (true)
            {
                if (!Hint.Likely(nodeHeap.TryExtractMax(out var dualLike)))
                {
                    if (methodContext.AllowPartial && minKey < maxKey)
                    {
                        entry.closestNode = nodeList.GetRef(minIndex);
                        return EFlowFieldPathResult.SuccessPartial;
                    }

                    return EFlowFieldPathResult.Fail;
                }

                ref PathFinderNode currentNode = ref nodeList.GetRef(dualLike.value);


                // Check if we are not in a loop.
                if (!lastVisitedList.TryInsertNew(ref currentNode.current.MeshEntry, ref currentNode.previous))
                {
                    // An entry position already expanded is skipped; the first expansion's
                    // previous back pointer is the one refinement will follow.
                    continue;
                }

                var nodeHeapKey = dualLike.key;
                var nodeHeapValue = dualLike.value;

                // Updated on every expansion, so after Success it holds the goal-mesh node.
                entry.closestNode = currentNode;

                if (Hint.Unlikely(entry.closestNode.current.Mesh == entry.goalListPointer))
                {
                    return EFlowFieldPathResult.Success;
                }

                if (nodeHeapKey < minKey)
                {
                    minKey = nodeHeapKey;
                    minIndex = nodeHeapValue;
                }

                // Recovers the flowfield cost behind this node's key; for example, key 34 with
                // steps 10 at aggression 1.2 gives (34 − 10) / 1.2 = 20. That value is the
                // reference for choosing among overlapping field entries.
                var closestToTarget = (nodeHeapKey - entry.closestNode.steps) * methodContext.OneOverHeuristicAgression;

                // Find next options
                ref var mesh = ref entry.closestNode.current.Mesh.GetRef();
                var meshMoveCost = flowField.MovementCostsUsed.GetMovementCost(mesh.NavMeshPathingImpact);

                for (int i = 0; i < mesh.Neighbours.Count; i++)
                {
                    ref var nextPortal = ref mesh.Neighbours.GetRef(i);
                    // Does not step straight back into the mesh this node came from.
                    if (nextPortal.Pointer == entry.closestNode.previous.Mesh)
                    {
                        continue;
                    }

                    // A neighbour outside the baked field is kept only if it lies inside the
                    // flowfield box, in which case it reuses this node's field cost as its
                    // estimate.
                    if (!flowField.TryGetHeuristic(nextPortal.Connection.end, closestToTarget, out var heuristic))
                    {
                        if (!flowField.IsInRadius(nextPortal.Connection.end))
                        {
                            continue;
                        }
                        heuristic = closestToTarget;
                    }

                    ref var neighbourMesh = ref nextPortal.Pointer.GetRef();
                    float otherMoveCost = flowField.MovementCostsUsed.GetMovementCost(neighbourMesh.NavMeshPathingImpact);

                    // Same cost model as the bake: walk inside this mesh at its multiplier, plus
                    // the portal length at the neighbour's multiplier.
                    float stepsToPortal = EstimatedWalkDistance(entry.closestNode.current.MeshEntry, nextPortal.Connection.start) * meshMoveCost + nextPortal.Connection.InternalDistance * otherMoveCost;
                    float stepsTotal = entry.closestNode.steps + stepsToPortal;
                    float estimatedTotal = stepsTotal + heuristic * methodContext.HeuristicAgression;
                    // Jitter up to 0.01 times this mesh's connection count, so nodes from meshes
                    // with many connections get more tie-breaking spread.
                    estimatedTotal += rander.NextFloatAbs() * 0.01f * mesh.Connections.Length;
                    int index = nodeList.Count;
                    // The new node's previous is this node's current, which forms the back chain
                    // that lastVisitedList records on expansion.
                    nodeList.PrepareAdd() = new PathFinderNode(stepsTotal, entry.closestNode.current, new BackPointer(nextPortal.Pointer, nextPortal.Connection.end));
                    nodeHeap.Add(ref estimatedTotal, ref index);
                }

                // Counted after expanding, so the loop stops once the number of expansions passes
                // the limit.
                if (Hint.Unlikely(iterations++ >= methodContext.NodeIterationLimit))
                {
                    break;
                }
            }

            // The same partial fallback as on exhaustion, applied when the iteration cap is hit.
            if (methodContext.AllowPartial && minKey < maxKey)
            {
                entry.closestNode = nodeList.GetRef(minIndex);
                return EFlowFieldPathResult.SuccessPartial;
            }

            return EFlowFieldPathResult.IterationLimit;
        }

        /// <summary>
        /// For each found node-step, walk the neighbours and find the navmesh distance in between.
        /// 
        /// Navmeshes are local and walking between does not account for this. Ignore is fine, since we can just make the navmeshes larger.
        /// </summary>
        private static EFlowFieldPathResult PathFfRefinePath(ref InternalPathFlowfieldContext methodContext, ref PathFinderNativeContext native, ref ItemTypes.PathingImpactMovementCostLUT movementCostsLut, ref RandomInt rander, ref PathEntryData entry)
        {
            // Turns the rough mesh chain into cell positions. Walking back from the end node, each
            // layer holds every crossing from the current mesh into its predecessor, each linked
            // to the cheapest continuation in the previous layer. The final layer is the start
            // point. Following BackNodeIdx from it gives, mesh by mesh, the segments that
            // FindPathInNavMesh fills in.
            ref UnsafeNativeList<RoughDataPortal, UnsafePersistentAllocator> portalNodes = ref native.roughDataPortals;
            ref UnsafeNativeLinearHashmap<int3, BackPointer, UnsafeInt3Hasher, UnsafePersistentAllocator> curNodeMesh = ref native.navMeshBackPointers;
            portalNodes.Clear();

            // A partial rough result ends the path at the last reached mesh entry instead of the
            // flowfield centre.
            var portalNodesEntry =
                (entry.roughResult == EFlowFieldPathResult.SuccessPartial) ?
                entry.closestNode.current.MeshEntry
                : entry.goal;

            // Layer 0 is a single zero-cost seed at the end point, with no mesh; it stops the
            // build loop below.
            portalNodes.Add(new RoughDataPortal(default(NavMeshPointer), portalNodesEntry, new NavMeshConnectionWorld(portalNodesEntry, portalNodesEntry), 0, -1));

            // [currentIndex, nextIndex) delimits the previous layer, which the candidates built in
            // this pass choose from.
            int currentIndex = 0;
            int nextIndex = portalNodes.Count;

            // currentOptionClosest is the mesh being crossed and testOption is the mesh it was
            // reached from; both step backward together.
            var currentOptionClosest = entry.closestNode.current;
            var testOption = entry.closestNode.previous;

            int rawIterations = 0;
            // Bounds the backward walk by the same limit as the rough search.
            while (rawIterations++ < methodContext.NodeIterationLimit)
            {

                // An invalid Mesh in testOption means currentOptionClosest is the start mesh,
                // which takes the final-layer branch.
                if (testOption.Mesh.IsValid)
                {
                    ref NavMesh mesh = ref currentOptionClosest.Mesh.GetRef();

                    var priorMeshMoveCost = movementCostsLut.GetMovementCost(mesh.NavMeshPathingImpact);
                    for (int i = 0; i < mesh.Neighbours.Count; i++)
                    {
                        // Finds the neighbour slot for the predecessor mesh, then takes every
                        // connection tagged with that slot, since two meshes can share several
                        // crossings.
                        if (mesh.Neighbours.GetRef(i).Pointer == testOption.Mesh)
                        {
                            for (int j = 0; j < mesh.Connections.Length; j++)
                            {
                                ref var connection = ref mesh.Connections.GetRef(j);

                                if (connection.CachedNeighbourIndex == i)
                                {
                                    var worldConnection = connection.ToWorld(mesh.ChunkPosition);

                                    var backwardsPath =
                                        worldConnection.InternalDistance * priorMeshMoveCost;

                                    ref var backNode = ref portalNodes.GetRef(currentIndex);

                                    var backwardsSteps = backNode.AccumulatedPathDistance + backwardsPath;
                                    // Cost of this crossing via the first candidate of the
                                    // previous layer: its accumulated cost, plus the connection
                                    // length, plus the walk from the connection start to that
                                    // candidate's PortalOut.end, both at this mesh's multiplier.
                                    // For example, 0 + 1 × 2 + 5.26 × 2 = 12.52.
                                    var heuristic = backwardsSteps + EstimatedWalkDistance(worldConnection.start, backNode.PortalOut.end) * priorMeshMoveCost;

                                    // Jitter up to 0.05 is added to the first candidate's cost
                                    // only, which slightly favours later candidates on near ties.
                                    heuristic += rander.NextFloat() * 0.05f;

                                    var bestIt = currentIndex;
                                    // Keeps the cheapest candidate of the previous layer as this
                                    // crossing's continuation.
                                    for (int k = currentIndex + 1; k < nextIndex; k++)
                                    {
                                        ref var result = ref portalNodes.GetRef(k);


                                        var testHeurstic = result.AccumulatedPathDistance + backwardsPath + EstimatedWalkDistance(worldConnection.start, result.PortalOut.end) * priorMeshMoveCost;
                                        if (testHeurstic < heuristic)
                                        {
                                            bestIt = k;
                                            heuristic = testHeurstic;
                                        }
                                    }

                                    ref var backPortal = ref portalNodes.GetRef(bestIt);

                                    // The entry point is the chosen candidate's PortalOut.end, so
                                    // this mesh's segment runs from the crossing start to where
                                    // the next segment begins.
                                    portalNodes.Add(new RoughDataPortal(
                                            currentOptionClosest.Mesh,
                                            backPortal.PortalOut.end,
                                            worldConnection,
                                            heuristic,
                                            bestIt
                                        ));
                                }
                            }
                        }

                    }
                    // The layer just built becomes the previous layer for the next mesh.
                    currentIndex = nextIndex;
                    nextIndex = portalNodes.Count;
                    // Steps back one mesh through the rough search's back pointers; a missing
                    // entry ends refinement with Fail.
                    if (!curNodeMesh.TryGetValue(testOption.MeshEntry, out var nextBackPointer))
                    {
                        return EFlowFieldPathResult.Fail;
                    }

                    currentOptionClosest = testOption;
                    testOption = nextBackPointer;
                }
                else
                {
                    ref var mesh = ref currentOptionClosest.Mesh.GetRef();
                    var priorMeshMoveCost = movementCostsLut.GetMovementCost(mesh.NavMeshPathingImpact);
                    // The final layer's crossing is the start point itself, so its segment begins
                    // at start.
                    NavMeshConnectionWorld connectionData = new NavMeshConnectionWorld(entry.start, entry.start);


                    //find best
                    ref var backNode = ref portalNodes.GetRef(currentIndex);
                    var stepsToLastPortal = backNode.AccumulatedPathDistance + EstimatedWalkDistance(entry.start, backNode.PortalOut.end) * priorMeshMoveCost;

                    var bestIt = currentIndex;
                    for (int i = currentIndex + 1; i < nextIndex; i++)
                    {
                        ref var result = ref portalNodes.GetRef(i);
                        var testHeurstic = result.AccumulatedPathDistance + EstimatedWalkDistance(entry.start, result.PortalOut.end) * priorMeshMoveCost;

                        if (testHeurstic < stepsToLastPortal)
                        {
                            bestIt = i;
                            stepsToLastPortal = testHeurstic;
                        }
                    }
                    ref var backPortal = ref portalNodes.GetRef(bestIt);

                    // currentIndex now points at the single final-layer entry, which the build
                    // loop starts from.
                    currentIndex = portalNodes.Count;
                    portalNodes.Add(new RoughDataPortal(
                           currentOptionClosest.Mesh,
                           backPortal.PortalOut.end,
                           connectionData,
                           stepsToLastPortal,
                           bestIt
                       ));

                    break;
                }
            }

            if (rawIterations >= methodContext.NodeIterationLimit)
            {
                return EFlowFieldPathResult.IterationLimit;
            }

            //All portals are found, build path
            //Write final results
            native.Path.Reset(entry.start, entry.goal);

            // Follows BackNodeIdx from the start entry toward layer 0; each step pathfinds one
            // mesh's segment and appends it, so the positions run from start to goal.
            var lastPortal = portalNodes[currentIndex];
            while (lastPortal.NavMesh.IsValid)
            {
                ref var mesh = ref lastPortal.NavMesh.GetRef();
                var start = lastPortal.PortalOut.start;
                var moveCostMesh = movementCostsLut.GetMovementCost(mesh.NavMeshPathingImpact);
                var goal = lastPortal.Entry;

                // Any mesh segment without a cell path fails the whole request, and the positions
                // already appended are left in the buffer.
                if (!FindPathInNavMesh(ref native.PreciseData, start, goal, ref mesh, ref native.Path, moveCostMesh, ref rander))
                {
                    return EFlowFieldPathResult.Fail;
                }

                lastPortal = portalNodes[lastPortal.BackNodeIdx];
            }

            return EFlowFieldPathResult.Success;
        }

        #endregion

        #endregion Flowfields

        #region PathFinding

        /// <summary>
        /// Uses PathingSettings.DefaultNPC, so it depends on the mod callback having run.
        /// </summary>
        public virtual EPathFindingResult TryFindPath(ref PathingManager.PathingContext context, Vector3Int start, Vector3Int goal, out Path path)
        {
            var settings = PathingSettings.DefaultNPC;

            return this.TryFindPath(ref context, start, goal, out path, ref settings);
        }

        /// <summary>
        /// Runs the search with the no-op debugger.
        /// </summary>
        public virtual EPathFindingResult TryFindPath(ref PathingManager.PathingContext context, Vector3Int start, Vector3Int goal, out Path path, ref PathingSettings settings)
        {
            var d = default(PathfinderDebuggerNoOp);
            return this.TryFindPath(ref context, start, goal, out path, ref d, ref settings);
        }

        /// <summary>
        /// Stores the endpoints in the shared context and runs the generic search for the chosen
        /// debugger type; only Success yields a managed path, and any other result gives null.
        /// </summary>
        public virtual EPathFindingResult TryFindPath<TDebugger>(ref PathingManager.PathingContext context, Vector3Int start, Vector3Int goal, out Path path, ref TDebugger debugger, ref PathingSettings settings)
            where TDebugger : struct, IPathfinderDebugger
        {
            ref var pathWalkContext = ref this.pathingContextArray.GetRef();
            pathWalkContext.Start = (int3)start;
            pathWalkContext.Goal = (int3)goal;

            var resultCode = PathfinderGeneric<TDebugger>.TryFindPathInternal(ref settings, ref context.NavWorld, ref pathWalkContext, ref debugger);
            if (resultCode == EPathFindingResult.Success)
            {
                path = pathWalkContext.Path.CopyToManagedPath();
                return resultCode;
            }

            path = null;
            return resultCode;
        }

        /// <summary>
        /// Calls PathfinderGeneric&lt;T&gt;.TryFindPathInternal once for each of the three debugger
        /// structs, with default settings, world and context rather than this instance's buffers.
        /// </summary>
        public void _GenericHelper()
        {
            var settings = default(PathingSettings);
            var navWorld = default(NavWorld);
            var native = default(PathFinderNativeContext);
            var d = default(PathfinderDebuggerNoOp);
            PathfinderGeneric<PathfinderDebuggerNoOp>.TryFindPathInternal(ref settings, ref navWorld, ref native, ref d);
            var d2 = default(PathfinderDebugger);
            PathfinderGeneric<PathfinderDebugger>.TryFindPathInternal(ref settings, ref navWorld, ref native, ref d2);
            var d3 = default(PathfinderDebuggerTiming);
            PathfinderGeneric<PathfinderDebuggerTiming>.TryFindPathInternal(ref settings, ref navWorld, ref native, ref d3);
        }


        /// <summary>
        /// Same flow as TryFindPath, but runs _ReferenceTryFindPathInternal instead of
        /// TryFindPathInternal.
        /// </summary>
        public virtual EPathFindingResult _ReferenceTryFindPath<TDebugger>(ref PathingManager.PathingContext context, Vector3Int start, Vector3Int goal, out Path path, ref TDebugger debugger, ref PathingSettings pathingSettings)

            where TDebugger : struct, IPathfinderDebugger
        {
            ref var pathWalkContext = ref this.pathingContextArray.GetRef();
            pathWalkContext.Start = (int3)start;
            pathWalkContext.Goal = (int3)goal;


            var resultCode = PathfinderGeneric<TDebugger>._ReferenceTryFindPathInternal(ref pathingSettings, ref context.NavWorld, ref pathWalkContext, ref debugger);
            if (resultCode == EPathFindingResult.Success)
            {
                path = pathWalkContext.Path.CopyToManagedPath();
                return resultCode;
            }

            path = null;
            return resultCode;
        }

        #endregion

        #region LandmarkPaths

        /// <summary>
        /// The overloads below fill in defaults: no filter or the managed filter, and whether a
        /// path to the stand position is wanted.
        /// </summary>
        public virtual ELandmarkPathFindingResult TryFindClosestLandmark(ref PathingManager.PathingContext context, ref PathingSettings pathingSettings, Vector3Int start, LandmarkType landmarkType, out Vector3Int foundLandmark, out Vector3Int foundStandPosition, BoundsIntBurst? searchBounds = null)
            => TryFindClosestLandmark(ref context, ref pathingSettings, (int3)start, landmarkType, default(FunctionPointer<InternalLandmarkFilterDelegate>), out foundLandmark, out foundStandPosition, out var _, false, searchBounds);
        public virtual ELandmarkPathFindingResult TryFindClosestLandmark(ref PathingManager.PathingContext context, ref PathingSettings pathingSettings, Vector3Int start, LandmarkType landmarkType, out Vector3Int foundLandmark, out Vector3Int foundStandPosition, out Path foundPath, BoundsIntBurst? searchBounds = null)
            => TryFindClosestLandmark(ref context, ref pathingSettings, (int3)start, landmarkType, default(FunctionPointer<InternalLandmarkFilterDelegate>), out foundLandmark, out foundStandPosition, out foundPath, true, searchBounds);
        public virtual ELandmarkPathFindingResult TryFindClosestLandmark(ref PathingManager.PathingContext context, ref PathingSettings pathingSettings, Vector3Int start, LandmarkType landmarkType, ILandmarkFilter filterInterface, object filterContext, out Vector3Int foundLandmark, out Vector3Int foundStandPosition, BoundsIntBurst? searchBounds = null)
            => TryFindClosestLandmark(ref context, ref pathingSettings, start, landmarkType, filterInterface, filterContext, out foundLandmark, out foundStandPosition, out var _, false, searchBounds);
        public virtual ELandmarkPathFindingResult TryFindClosestLandmark(ref PathingManager.PathingContext context, ref PathingSettings pathingSettings, Vector3Int start, LandmarkType landmarkType, ILandmarkFilter filterInterface, object filterContext, out Vector3Int foundLandmark, out Vector3Int foundStandPosition, out Path foundPath, BoundsIntBurst? searchBounds = null)
            => TryFindClosestLandmark(ref context, ref pathingSettings, start, landmarkType, filterInterface, filterContext, out foundLandmark, out foundStandPosition, out foundPath, true, searchBounds);
        /// <summary>
        /// Plugs the managed filter into the shared LandmarkFilter for this call only; the finally
        /// block clears it so the wrapper holds no references between queries.
        /// </summary>
        public virtual ELandmarkPathFindingResult TryFindClosestLandmark(ref PathingManager.PathingContext context, ref PathingSettings pathingSettings, Vector3Int start, LandmarkType landmarkType, ILandmarkFilter filterInterface, object filterContext, out Vector3Int foundLandmark, out Vector3Int foundStandPosition, out Path foundPath, bool findPath, BoundsIntBurst? searchBounds)
        {
            this.FilterInstance.Context = filterContext;
            this.FilterInstance.Filter = filterInterface;
            try
            {
                return TryFindClosestLandmark(ref context, ref pathingSettings, (int3)start, landmarkType, this.FilterInstance.Delegate, out foundLandmark, out foundStandPosition, out foundPath, findPath, searchBounds);
            }
            finally
            {
                // Runs even when the search throws, so a stale filter or context never leaks into
                // the next call.
                this.FilterInstance.Context = null;
                this.FilterInstance.Filter = null;
            }
        }

        public virtual ELandmarkPathFindingResult TryFindClosestLandmark(ref PathingManager.PathingContext context, ref PathingSettings pathingSettings, Vector3Int start, LandmarkType landmarkType, FunctionPointer<InternalLandmarkFilterDelegate> filter, out Vector3Int foundLandmark, out Vector3Int foundStandPosition, BoundsIntBurst? searchBounds = null)
            => TryFindClosestLandmark(ref context, ref pathingSettings, (int3)start, landmarkType, filter, out foundLandmark, out foundStandPosition, out var _, false, searchBounds);

        public virtual ELandmarkPathFindingResult TryFindClosestLandmark(ref PathingManager.PathingContext context, ref PathingSettings pathingSettings, Vector3Int start, LandmarkType landmarkType, FunctionPointer<InternalLandmarkFilterDelegate> filter, out Vector3Int foundLandmark, out Vector3Int foundStandPosition, out Path foundPath, BoundsIntBurst? searchBounds = null)            
            => TryFindClosestLandmark(ref context, ref pathingSettings, (int3)start, landmarkType, filter, out foundLandmark, out foundStandPosition, out foundPath, true, searchBounds);
        /// <summary>
        /// Runs the native landmark search; on success it can follow up with a direct path from
        /// start to the stand position, mapping that path's result onto the landmark result enum.
        /// With no bounds given, the search box spans the whole int range.
        /// </summary>
        public virtual ELandmarkPathFindingResult TryFindClosestLandmark(ref PathingManager.PathingContext context, ref PathingSettings pathingSettings, int3 start, LandmarkType landmarkType, FunctionPointer<InternalLandmarkFilterDelegate> filter, out Vector3Int foundLandmark, out Vector3Int foundStandPosition, out Path foundPath, bool findPath, BoundsIntBurst? searchBounds)
        {
            var method = new TryFindPathContextLandmark()
            {
                filter = filter,
                foundLandmark = default,
                foundStandPosition = default,
                landmarkType = landmarkType,
                findPath = findPath,
                searchBounds = searchBounds ?? new BoundsIntBurst(int.MinValue, int.MaxValue)
            };

            // Only Start is set; the landmark search does not read Goal.
            ref var pathWalkContext = ref this.pathingContextArray.GetRef();
            pathWalkContext.Start = start;

            var result = TryFindLandmarkInternal(ref pathingSettings, ref method, ref context.NavWorld, ref pathWalkContext);

            if (result == ELandmarkPathFindingResult.Success)
            {
                foundLandmark = (Vector3Int)method.foundLandmark;
                foundStandPosition = (Vector3Int)method.foundStandPosition;

                // A landmark that is found but has no path from start does not count as success
                // when a path is requested.
                if (findPath)
                {
                    switch (this.TryFindPath(ref context, (Vector3Int)start, foundStandPosition, out foundPath, ref pathingSettings))
                    {
                        case EPathFindingResult.Success:
                            return ELandmarkPathFindingResult.Success;
                        case EPathFindingResult.None:
                            foundPath = null;
                            return ELandmarkPathFindingResult.None;
                        case EPathFindingResult.NotFoundStart:
                            foundPath = null;
                            return ELandmarkPathFindingResult.StartNotFound;
                        case EPathFindingResult.Fail:
                            foundPath = null;
                            return ELandmarkPathFindingResult.Fail;
                        case EPathFindingResult.OutOfRange:
                            foundPath = null;
                            return ELandmarkPathFindingResult.OutOfRange;
                        case EPathFindingResult.IterationLimit:
                            foundPath = null;
                            return ELandmarkPathFindingResult.IterationLimit;
                        // NotFoundGoal, _legacy and FailNotConnected all map to Fail.
                        default:
                            foundPath = null;
                            return ELandmarkPathFindingResult.Fail;
                    }
                }
                else
                {
                    foundPath = null;
                }
            }
            else
            {
                foundLandmark = default;
                foundStandPosition = default;
                foundPath = null;
            }

            return result;
        }

        /// <summary>
        /// In/out block for TryFindLandmarkInternal; the found fields are valid only when it
        /// returns Success.
        /// </summary>
        public struct TryFindPathContextLandmark
        {
            //input
            public LandmarkType landmarkType;
            public FunctionPointer<InternalLandmarkFilterDelegate> filter;
            //output
            public int3 foundLandmark;
            public int3 foundStandPosition;
            /// <summary>
            /// Total cost of the chosen landmark, as compared in FindPlausibleLandmarksInternal.
            /// </summary>
            public float foundMovementCost;

            [MarshalAs(UnmanagedType.U1)]
            public bool findPath;
            public BoundsIntBurst searchBounds;
        }

        /// <summary>
        /// Cost-ordered landmark search. It checks the start mesh's own landmarks with entry cost
        /// 0, seeds its neighbours, then expands meshes outward, re-checking landmarks in each. It
        /// stops once no unexpanded mesh can beat the best landmark.
        /// </summary>
        [BurstCompile(OptimizeFor = OptimizeFor.Performance)]
        protected static ELandmarkPathFindingResult TryFindLandmarkInternal(ref PathingSettings pathingSettings, ref TryFindPathContextLandmark methodContext, ref NavWorld pathWorldContext, ref PathFinderNativeContext pathFinderContext)
        {
            var start = pathFinderContext.Start;

            //Special Cases
            if (!methodContext.landmarkType.IsValid)
            {
                // Checked before any mesh lookup, so an invalid type returns without touching the
                // buffers.
                return ELandmarkPathFindingResult.InvalidArgument;
            }

            if (!pathWorldContext.TryGetAssociatedList(start, out var startListPointer))
            {
                return ELandmarkPathFindingResult.StartNotFound;
            }

            // Init

            pathFinderContext.RoughData.ResetLandmark();
            // Starts the best cost at maxMovementCost + 2, so candidates just above the ceiling
            // may be recorded but still fail the final check; with a ceiling of 100 the start is
            // 102, and a landmark costing 101 is kept yet the search reports Fail.
            FilteredLandmark filteredLandmark = new FilteredLandmark()
            {
                MovementCost = (pathingSettings.maxMovementCost) + 2,
            };

            ref var startMesh = ref startListPointer.GetRef();
            var startMovementCost = pathingSettings.movementCosts.GetMovementCost(startMesh.NavMeshPathingImpact);

            // The start mesh's landmarks are priced from the start cell with zero prior cost.
            FindPlausibleLandmarksInternal(ref startMesh, startMovementCost, methodContext.landmarkType, ref pathFinderContext.landmarksPlausible, methodContext.filter, ref filteredLandmark, new Vector3Byte(start - startMesh.ChunkPosition), 0f, methodContext.searchBounds);


            //RoughCheck
            InternalBuildMeshPathing(start, ref pathingSettings.movementCosts, ref pathFinderContext.RoughData, ref startMesh, startMovementCost, methodContext.searchBounds);
            // The return value is true only when the best landmark's cost ends below
            // maxMovementCost.
            var resultLandmarkRough = RoughPathLandmark(ref pathingSettings.movementCosts, ref pathFinderContext.RoughData, ref methodContext, ref filteredLandmark, ref pathFinderContext.landmarksPlausible, pathingSettings.nodeIterationLimit, pathingSettings.maxMovementCost, methodContext.searchBounds, start);

            if (resultLandmarkRough)
            {
                methodContext.foundStandPosition = filteredLandmark.StandLocation;
                methodContext.foundLandmark = filteredLandmark.LandmarkLocation;
                methodContext.foundMovementCost = filteredLandmark.MovementCost;
                return ELandmarkPathFindingResult.Success;
            }

            return ELandmarkPathFindingResult.Fail;
        }

        /// <summary>
        /// Marks the start mesh as seen and pushes one node per neighbour whose world bounds
        /// overlap searchBounds. Each key is the walk to the portal plus the portal crossing, with
        /// no heuristic, so the first extraction is the nearest neighbour.
        /// </summary>
        internal static void InternalBuildMeshPathing(int3 start, ref ItemTypes.PathingImpactMovementCostLUT movementCosts, ref RoughPathingData data, ref NavMesh currentMesh, float currentMeshMovementMultiplier, BoundsIntBurst searchBounds)
        {
            // Marking the start mesh first keeps RoughPathLandmark from expanding it again.
            data.meshesSeen.TryInsertNew(new NavMeshPointer(ref currentMesh));
            for (int i = 0; i < currentMesh.Neighbours.Count; i++)
            {
                ref var nextPortal = ref currentMesh.Neighbours.GetRef(i);
                float stepsToMeshEntry = currentMeshMovementMultiplier * EstimatedWalkDistance(start, nextPortal.Connection.start);
                ref var neighbourMesh = ref nextPortal.Pointer.GetRef();
                // Neighbours entirely outside the search bounds are never queued.
                if (searchBounds.OverlapsWith(neighbourMesh.GetWorldBounds()))
                {
                    float portalCost = movementCosts.GetMovementCost(neighbourMesh.NavMeshPathingImpact) * nextPortal.Connection.InternalDistance;
                    stepsToMeshEntry += portalCost;
                    var meshNode = new RoughPathingData.MeshNode(nextPortal.Pointer, nextPortal.Connection.end, stepsToMeshEntry);
                    data.meshNodes.Add(stepsToMeshEntry, meshNode);
                }
            }
        }

        /// <summary>
        /// Expands meshes in key order, pruning by cost and bounds, and updates bestLandmark from
        /// each expanded mesh. It returns whether the best cost is below maxMovementCost, either
        /// once the cheapest mesh's entry cost reaches the best landmark cost, when the heap
        /// empties, or when the expansion budget runs out.
        /// </summary>
        private static bool RoughPathLandmark(ref ItemTypes.PathingImpactMovementCostLUT movementCosts, ref RoughPathingData data, ref TryFindPathContextLandmark methodContext, ref FilteredLandmark bestLandmark, ref UnsafeNativeSortedList<ushort, PlausibleLandmark, LandmarkSorter, UnsafePersistentAllocator> plausibleLandmarks, int nodeIterationLimit, float maxMovementCost, BoundsIntBurst searchBounds, int3 start)
        {
            while (data.meshNodes.TryExtractMax(out var dualLike))
            {
                // Counted per extracted node, including duplicates that are skipped just after.
                if (nodeIterationLimit-- <= 0)
                {
                    break;
                }

                ref var node = ref dualLike.value;
                // A mesh can be queued several times; only its first extraction is expanded.
                if (!data.meshesSeen.TryInsertNew(node.Mesh))
                {
                    continue;
                }

                // If the best landmark is no dearer than reaching this mesh, landmarks beyond here
                // cannot win by that measure, so the search stops.
                if (bestLandmark.MovementCost <= node.StepsToMeshEntry)
                {
                    return bestLandmark.MovementCost < maxMovementCost;
                }

                ref var mesh = ref node.Mesh.GetRef();
                float meshMoveCost = movementCosts.GetMovementCost(mesh.NavMeshPathingImpact);
                for (int i = 0; i < mesh.Neighbours.Count; i++)
                {
                    ref var nextPortal = ref mesh.Neighbours.GetRef(i);
                    if (data.meshesSeen.HasKey(nextPortal.Pointer))
                    {
                        continue;
                    }

                    ref var neighbourMesh = ref nextPortal.Pointer.GetRef();
                    // Meshes outside the search bounds are never queued.
                    if (!searchBounds.OverlapsWith(neighbourMesh.GetWorldBounds()))
                    {
                        continue;
                    }

                    float otherMoveCost = movementCosts.GetMovementCost(neighbourMesh.NavMeshPathingImpact);
                    float stepsToMeshEntry = node.StepsToMeshEntry + EstimatedWalkDistance(node.MeshEntry, nextPortal.Connection.start) * meshMoveCost + nextPortal.Connection.InternalDistance * otherMoveCost;
                    // The key adds the walk from the portal end back to start, weighted by
                    // meshHeuristicAggression, on top of the cost so far; StepsToMeshEntry stores
                    // the cost without that term.
                    float estimatedTotal = stepsToMeshEntry + EstimatedWalkDistance(nextPortal.Connection.end, start) * data.meshHeuristicAggression;
                    // Skips neighbours whose estimate already exceeds the ceiling.
                    if (estimatedTotal > maxMovementCost)
                    {
                        continue;
                    }

                    var meshNode = new RoughPathingData.MeshNode(nextPortal.Pointer, nextPortal.Connection.end, stepsToMeshEntry);
                    data.meshNodes.Add(estimatedTotal, meshNode);
                }

                // Landmarks in this mesh are priced from where the mesh was entered, with the
                // entry cost carried forward.
                FindPlausibleLandmarksInternal(ref mesh, meshMoveCost, methodContext.landmarkType, ref plausibleLandmarks, methodContext.filter, ref bestLandmark, new Vector3Byte(node.MeshEntry - mesh.ChunkPosition), node.StepsToMeshEntry, methodContext.searchBounds);
            }

            // Reached when the heap empties or the budget runs out; the outcome is still decided
            // by the ceiling.
            return bestLandmark.MovementCost < maxMovementCost;
        }

        /// <summary>
        /// Collects this mesh's landmarks of the requested type inside the bounds that would beat
        /// the current best, lets the optional filter prune them, and then takes the cheapest
        /// survivor as the new best. The candidate list is keyed by the stand cell's index and is
        /// rebuilt for every call.
        /// </summary>
        private static void FindPlausibleLandmarksInternal(ref NavMesh mesh, float meshMovementCostMultiplier, LandmarkType targetLandmarkType, ref UnsafeNativeSortedList<ushort, PlausibleLandmark, LandmarkSorter, UnsafePersistentAllocator> plausibleLandmarksCache, FunctionPointer<InternalLandmarkFilterDelegate> filter, ref FilteredLandmark bestLandmark, Vector3Byte meshEntryLocal, float meshEntryMovementCost, BoundsIntBurst searchBounds)
        {
            plausibleLandmarksCache.Clear();
            for (int i = 0; i < mesh.Landmarks.Count; i++)
            {
                ref LandmarkConnection landmark = ref mesh.Landmarks.GetRef(i);
                if (landmark.Type != targetLandmarkType || !searchBounds.Contains(landmark.Location.ToWorld(mesh.ChunkPosition)))
                {
                    continue;
                }

                // Entry cost plus the walk from the mesh entry to the landmark's stand cell, at
                // this mesh's multiplier; for example, 10 + 5.26 × 2 = 20.52.
                float movementCost = meshEntryMovementCost + EstimatedWalkDistance(landmark.Start, meshEntryLocal) * meshMovementCostMultiplier;
                // Candidates that cannot beat the current best are not collected, so the filter
                // sees fewer entries.
                if (movementCost >= bestLandmark.MovementCost)
                {
                    continue;
                }

                plausibleLandmarksCache.Add((ushort)landmark.Start.Index, new PlausibleLandmark()
                {
                    MovementCost = movementCost,
                    Landmark = landmark
                });
            }

            if (plausibleLandmarksCache.Count <= 0)
            {
                return;
            }

            // A default function pointer is not created, so unfiltered searches skip the callback.
            if (filter.IsCreated)
            {
                filter.Invoke(ref mesh.ChunkPosition, ref plausibleLandmarksCache);
                if (plausibleLandmarksCache.Count <= 0)
                {
                    return;
                }
            }

            // The comparison uses MovementCost plus HeuristicOffset, and only candidates with a
            // non-negative MovementCost are accepted.
            for (int i = 0; i < plausibleLandmarksCache.Count; i++)
            {
                ref PlausibleLandmark plausible = ref plausibleLandmarksCache.GetValueAtIndex(ref i);
                float totalCost = plausible.MovementCost + plausible.HeuristicOffset;
                if (plausible.MovementCost >= 0f && totalCost < bestLandmark.MovementCost)
                {
                    bestLandmark = new FilteredLandmark()
                    {
                        MovementCost = totalCost,
                        LandmarkLocation = plausible.Landmark.Location.ToWorld(mesh.ChunkPosition),
                        StandLocation = plausible.Landmark.Start.ToWorld(mesh.ChunkPosition)
                    };
                }
            }
        }

        #endregion

        /// <summary>
        /// Random walk using this instance's option cache.
        /// </summary>
        public virtual bool TryRandomWalk(ref PathingManager.PathingContext context, Vector3Int start, int steps, out Vector3Int result)
        {
            return TryRandomWalkInternal(start, steps, ref context, ref this.pathingContextArray.GetRef().randomWalkCache, out result);
        }

        /// <summary>
        /// Takes up to steps random moves from start along cell connections, crossing into
        /// neighbouring meshes when a move leaves the current one. It stops early when a cell has
        /// no moves or a cross-mesh move lands in no neighbour. It returns false only when start is
        /// on no mesh; steps = 0 returns start unchanged.
        /// </summary>
        protected static bool TryRandomWalkInternal(Vector3Int start, int steps, ref PathingManager.PathingContext context, ref UnsafeNativeList<RandomWalkOption, UnsafePersistentAllocator> randomWalkCache, out Vector3Int result)
        {
            result = default;

            if (!context.NavWorld.TryGetAssociatedList((int3)start, out var startListPointer))
            {
                return false;
            }

            ref var currentMesh = ref startListPointer.GetRef();
            // Positions are kept in chunk-local byte form relative to whichever mesh is current.
            var currentPosition = start.ToChunkLocal((Vector3Int)currentMesh.ChunkPosition);

            while (steps-- > 0)
            {
                var currentNode = currentMesh.GetNode(currentPosition);

                // Rebuilt every step from the current cell's connections.
                randomWalkCache.Clear();

                var iterator = new NodeOffsetsEnumerator(currentNode.ConnectionsInternal);
                while (iterator.MoveNext(out var pos))
                {
                    randomWalkCache.Add(new RandomWalkOption()
                    {
                        LocalPos = currentPosition + pos,
                        Mesh = new NavMeshPointer(ref currentMesh)
                    });
                }


                // Options from external connections get a default Mesh, which marks them for the
                // neighbour search below.
                var iteratorNeighbour = new NodeOffsetsEnumerator(currentNode.ConnectionsExternal);
                while (iteratorNeighbour.MoveNext(out var pos))
                {
                    randomWalkCache.Add(new RandomWalkOption()
                    {
                        LocalPos = currentPosition + pos,
                        Mesh = default
                    });
                }

                if (randomWalkCache.Count == 0)
                {
                    break;
                }

                // Picks uniformly among all options, internal and external, with the shared
                // Welremex.Random.
                var selection = Random.Next(0, randomWalkCache.Count);
                var selected = randomWalkCache[selection];

                // External moves are resolved by converting to world space and finding a
                // neighbouring mesh whose chunk contains the target.
                if (selected.Mesh == default)
                {
                    //might cross chunk boundaries!
                    //loop over neighbours and check if it is within bounds
                    var tryWorldPosition = selected.LocalPos.Int3 + currentMesh.ChunkPosition;

                    bool found = false;
                    for (int i = 0; i < currentMesh.Neighbours.Count; i++)
                    {
                        ref var neighbour = ref currentMesh.Neighbours.GetRef(i);
                        ref var neighbourMesh = ref neighbour.Pointer.GetRef();
                        // Re-expresses the world target in the neighbour's local coordinates
                        // before asking whether that mesh contains it.
                        var tryNeighbourLocalPosition = new Vector3Byte(tryWorldPosition - neighbourMesh.ChunkPosition);

                        if (neighbourMesh.ContainsChunkLocal(tryNeighbourLocalPosition))
                        {
                            // Rebinds the ref so the rest of the walk, including the final
                            // conversion, uses the neighbour mesh.
                            currentMesh = ref neighbourMesh;
                            found = true;
                            selected.LocalPos = tryNeighbourLocalPosition;
                            break;
                        }
                    }

                    // An external target in no neighbouring mesh ends the walk at the current
                    // cell, which is still returned with true.
                    if (!found)
                    {
                        break;
                    }
                }

                currentPosition = selected.LocalPos;
            }

            // Converts the last local position back to world space using the mesh that owns it.
            result = (Vector3Int)currentPosition.ToWorld(currentMesh.ChunkPosition);
            return true;
        }

        /// <summary>
        /// One candidate move: a local position and the mesh it belongs to; a default Mesh marks a
        /// move through an external connection that must be resolved against neighbouring meshes.
        /// </summary>
        public struct RandomWalkOption
        {
            public Vector3Byte LocalPos;
            public NavMeshPointer Mesh;
        }
    }
}

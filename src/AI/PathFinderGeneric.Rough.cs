using Unity.Mathematics;

namespace AI {
	public static partial class PathfinderGeneric<TDebugger> {
		/// <summary>
		/// Resumes the mesh-level best-first search that runs outward from the goal mesh until mesh
		/// is expanded. Each expanded mesh caches its cost from the goal and its entry cell in
		/// meshHeuristics. Returns float.MaxValue when mesh is not reached within the limits.
		/// </summary>
		static float CreateAndTraverseRoughPathingData_Heuristic_CreateRough(
			ref ItemTypes.PathingImpactMovementCostLUT movementCosts,
			ref int nodeIterationLimit,
			ref PathFinder.RoughPathingData data,
			ref TDebugger debugger,
			NavMeshPointer mesh,
			float maxMovementCost,
			out int3 meshEntry
		) {
			while(data.meshNodes.TryPeekMaxValue(out var node)) {
				// Peeked first, so a node left by the iteration limit stays queued.
				if(nodeIterationLimit-- < 0) {
					break;
				}
				data.meshNodes.RemoveMaximal();

				if(!data.meshHeuristics.TryInsertNew(node.Mesh, new PathFinder.RoughPathingData.MeshData(node.StepsToMeshEntry, node.MeshEntry))) {
					continue;
				}

				debugger.OnExpandedMeshNode(node);

				ref NavMesh current = ref node.Mesh.GetRef();
				float meshMovementCost = movementCosts.GetMovementCost(current.NavMeshPathingImpact);

				for(int i = 0; i < current.Neighbours.Count; ++i) {
					ref var portal = ref current.Neighbours.GetRef(i);
					if(data.meshHeuristics.HasKey(portal.Pointer)) {
						continue;
					}

					float steps = node.StepsToMeshEntry
						+ PathFinder.EstimatedWalkDistance(node.MeshEntry, portal.Connection.start) * meshMovementCost
						+ portal.Connection.InternalDistance * movementCosts.GetMovementCost(portal.Pointer.GetRef().NavMeshPathingImpact);
					float key = steps + PathFinder.EstimatedWalkDistance(portal.Connection.end, data.start) * data.meshHeuristicAggression;
					if(key > maxMovementCost) {
						continue;
					}

					var next = new PathFinder.RoughPathingData.MeshNode(portal.Pointer, portal.Connection.end, steps);
					debugger.OnSeenMeshNode(node.MeshEntry, next);
					data.meshNodes.Add(key, next);
				}

				if(node.Mesh == mesh) {
					meshEntry = node.MeshEntry;
					return node.StepsToMeshEntry;
				}
			}

			meshEntry = data.goal;
			return float.MaxValue;
		}
	}
}

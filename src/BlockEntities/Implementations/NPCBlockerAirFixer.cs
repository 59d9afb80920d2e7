/*
 * Removes a block the player walks into when it looks orphaned. It acts only on blocks with the
 * "maybeDependent" behaviour, and only when none of the 27 voxels around and including that spot
 * has "npcblockerair" or "dependentBlocks". If any of those voxels cannot be read, it gives up
 * without changing anything.
 */
using Welremex;
using BlockEntities;
using static ItemTypes;
using ModLoaderInterfaces;
using UnityEngine;

namespace BlockEntities.Implementations
{
	public class NPCBlockerAirFixer : IOnPlayerMoved2
	{
		public void OnPlayerMoved2(Players.Player player, Vector3 oldStandingPosition, Vector3 oldCameraPosition)
		{
			// Runs only once per voxel change, so standing still or moving within one voxel costs
			// no world lookups.
			if (new Welremex.Vector3Int(oldStandingPosition) == player.PositionVoxelStanding)
				return;

			ItemType maybeTheOrphan;
			if (!World.TryGetTypeAt(player.PositionVoxelStanding, out maybeTheOrphan))
				return;

			if (!maybeTheOrphan.HasBehaviour("maybeDependent"))
				return;

			// The loop includes offset (0,0,0), the player's own voxel, so a block carrying either
			// behaviour itself is also kept.
			for (int x = -1; x <= 1; x++)
			for (int y = -1; y <= 1; y++)
			for (int z = -1; z <= 1; z++){
				ItemType nearby;
				if (!World.TryGetTypeAt(player.PositionVoxelStanding.Add(x, y, z), out nearby))
					return; //unloaded chunk, give up
				if (nearby.HasBehaviour("npcblockerair")) return;
				if (nearby.HasBehaviour("dependentBlocks")) return;
			}

			Log.WriteWarning(string.Format("Found likely orphaned dependentBlock type {0} at {1} as player {2} walked into it; removing it",
				maybeTheOrphan.Name, player.PositionVoxelStanding, player.Name));

			ServerManager.TryChangeBlock(player.PositionVoxelStanding, maybeTheOrphan, BlockTypes.BuiltinBlocks.Types.air, new BlockChangeRequestOrigin(BlockChangeRequestOrigin.EType.Misc));
		}
	}
}

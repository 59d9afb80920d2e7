/*
 * Removes blocks that need a base or attachment once a neighbour change leaves them unsupported.
 * The removed block's OnRemoveItems drops are rolled, and the hits are given to the player's
 * inventory or to a colony stockpile. The removal and the drops run on the main thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BlockEntities.Helpers;
using static ItemTypes;
using Welremex;

namespace BlockEntities.Implementations {
	[BlockEntityAutoLoader]
	public class NeedsBaseChecker : IUpdatedAdjacentType {
		public IEnumerable<ItemType> TypesToRegister => _TypeByUShort.Where(pair => pair.Value.AttachmentRequirements.Count > 0 || pair.Value.NeedsBase).Select(pair => pair.Value);

		public void OnUpdateAdjacent(AdjacentUpdateData data)
		{
			// The negated offset points from the updated block back at the changed neighbour. If
			// the new type there still satisfies the attachment, nothing happens.
			if (data.UpdatePositionType.SatisfiesAttachmentAfterChange(new Welremex.Vector3Byte(data.UpdatePositionOffset*-1), data.NewType)) return;
			
			ThreadManager.InvokeOnMainThread(
				() => {
					// Drops are handed out only if the removal succeeded, so a failed or
					// already-changed block gives nothing.
					if (ServerManager.TryChangeBlock(data.UpdatePosition, data.UpdatePositionType, BlockTypes.BuiltinBlocks.Types.air, data.RequestOrigin) !=
					    EServerChangeBlockResult.Success) return;

					var dropList = data.UpdatePositionType.OnRemoveItems;
					if (dropList == null || dropList.Count == 0) return;

					Stockpile stockpile = null;
					switch (data.RequestOrigin.Type) {
						case BlockChangeRequestOrigin.EType.Colony:
							stockpile = data.RequestOrigin.AsColony.ColonyGroup.Stockpile;
							break;
						case BlockChangeRequestOrigin.EType.Player:
							stockpile = data.RequestOrigin.AsPlayer.ActiveColonyGroup?.Stockpile;
							if (stockpile != null) break;
							// A player with no active colony group falls back to the closest
							// banner's stockpile within the colony exclusive radius, as Misc does.
							goto case BlockChangeRequestOrigin.EType.Misc;
						case BlockChangeRequestOrigin.EType.Unknown:
						case BlockChangeRequestOrigin.EType.Misc:
							if (ServerManager.BlockEntityTracker.BannerTracker.TryGetClosest(data.UpdatePosition, out var banner, ServerManager.ServerSettings.Colony.ExclusiveRadius))
								stockpile = banner.Colony.ColonyGroup.Stockpile;
							break;
					}

					if (data.RequestOrigin.Type == BlockChangeRequestOrigin.EType.Player) {
						var inv = data.RequestOrigin.AsPlayer.Inventory;
						for (int i = 0; i < dropList.Count; i++) {
							// Each drop is rolled on its own. A chance of 0.5 gives that item
							// about half the time.
							if (Welremex.Random.NextDouble() <= dropList[i].chance) {
								// Items that do not fit in the player's inventory go to the
								// stockpile. If there is no stockpile, they are lost.
								if (!inv.TryAdd(dropList[i].item.Type, dropList[i].item.Amount)) {
									stockpile?.Add(dropList[i].item);
								}
							}
						}
					}
					else {
						for (int i = 0; i < dropList.Count; i++) {
							if (Welremex.Random.NextDouble() <= dropList[i].chance) {
								// For non-player origins, a null stockpile means the rolled items
								// are not added anywhere.
								stockpile?.Add(dropList[i].item);
							}
						}
					}
				}
				);
		}
	}
}

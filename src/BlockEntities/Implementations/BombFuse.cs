/*
 * Turns held items whose type has a "bombfuse" behaviour into lighters. AfterItemTypesDefined
 * collects those types and their lit sounds, and OnPlayerClicked lights the bomb or fuse block a
 * player right-clicks while holding one. Lightable targets are recognised through the static
 * tracker instances of BombTracker and BombFuseBlockTracker, so both must exist before a click
 * arrives.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Welremex;
using UnityEngine;

namespace BlockEntities.Implementations
{
    public class BombFuse : ModLoaderInterfaces.IOnPlayerClicked, ModLoaderInterfaces.IModCallbackConsumer, ModLoaderInterfaces.IAfterItemTypesDefined
    {
        /// <summary>
        /// Per-lighter settings read from the behaviour's JSON: only the sound played after a block
        /// is lit.
        /// </summary>
        public struct BombFuseConfig
        {
            public AudioManager.AudioClipIndex AudioClipIndex;

            public BombFuseConfig(JObject node)
            {
                // Clears every field before the out call; a missing "onLitAudioClip" key passes a
                // null name to TryGetIndex.
                this = default(BombFuseConfig);
                AudioManager.TryGetIndex(node.GetAsOrDefault("onLitAudioClip", (string)null), out AudioClipIndex);
            }
        }

        /// <summary>
        /// Keyed by the held item type; filled after item types are defined and only read on
        /// clicks.
        /// </summary>
        private Dictionary<ItemTypes.ItemType, BombFuseConfig> BombFuses = new Dictionary<ItemTypes.ItemType, BombFuseConfig>();

        public void AfterItemTypesDefined()
        {
            foreach (ItemTypes.ItemType notableType in ItemTypes.NotableTypes)
            {
                if (notableType.HasBehaviour("bombfuse", out var jObject))
                {
                    BombFuses[notableType] = new BombFuseConfig(jObject);
                }
            }
        }

        public void OnPlayerClicked(Players.Player player, Shared.PlayerClickedData click)
        {
            // Only clicks that are still unconsumed (the zero value) or marked InvalidBuild are
            // handled.
            if (click.ConsumedType != 0 && click.ConsumedType != Shared.PlayerClickedData.EConsumedType.InvalidBuild)
            {
                return;
            }

            if (click.HitType != Shared.PlayerClickedData.EHitType.Block)
            {
                return;
            }

            if (click.ClickType != Shared.PlayerClickedData.EClickType.Right)
            {
                return;
            }

            if (!BombFuses.TryGetValue(ItemTypes.GetType(click.TypeSelected), out var fuse))
            {
                return;
            }

            // The click is claimed as a tool use once a lighter is held, before the target is
            // checked, so it is consumed even when nothing gets lit.
            click.ConsumedType = Shared.PlayerClickedData.EConsumedType.UsedAsTool;
            Shared.PlayerClickedData.VoxelHit voxelHit = click.GetVoxelHit();
            if (!BombTracker.TrackerInstance.Configs.ContainsKey(voxelHit.TypeHit) && !BombFuseBlockTracker.TrackerInstance.Configs.ContainsKey(voxelHit.TypeHit))
            {
                return;
            }

            Chunk chunk;
            if (!World.TryGetChunk(voxelHit.BlockHit.ToChunk(), out chunk))
            {
                return;
            }

            if (!chunk.TryGetEntities(out var entities))
            {
                return;
            }

            if (!entities.TryGet<BombTracker.IEntityCanBeLit>(voxelHit.BlockHit.ToChunkLocal(), out var entity))
            {
                return;
            }

            // Lit with the Manual source; the lighter's sound then plays at the block even if the
            // fuse was already burning and Light left its timer unchanged.
            entity.Light(new BlockChangeRequestOrigin(player), entities, voxelHit.BlockHit, BombTracker.ELitSource.Manual);
            if (fuse.AudioClipIndex.IsValid)
            {
                AudioManager.Play(voxelHit.BlockHit.Vector, fuse.AudioClipIndex);
            }
        }
    }
}

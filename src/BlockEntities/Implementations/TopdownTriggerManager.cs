/*
 * Marks blocks with a topdowntrigger behaviour as TriggerBlock entities owned by a colony, and
 * switches a player into top-down control when they click such a block. Entities are created on
 * placement from the resolved request origin. On chunk load they are created from the serialized
 * colony ID, or from a nearby recovery colony when no data was saved. The click handler checks the
 * hit block, finds its TriggerBlock in the world and passes that block's colony to
 * TriggerTopDownView. TriggerTopDownView sends the client a message before it changes the player's
 * control mode.
 */
using Welremex;
using System.Linq;
using static Players;

namespace BlockEntities.Implementations
{
    [BlockEntityAutoLoader]
    public class TopdownTriggerManager : ILoadedWithDataByPositionType, IChangedWithType, IMultiBlockEntityMapping
    {
        public class TriggerBlock : IBlockEntityKeepLoaded, IBlockEntitySerializable
        {
            public Colony Colony { get; }

            public TriggerBlock(Colony colony)
            {
                Colony = colony;
            }

            public EKeepChunkLoadedResult OnKeepChunkLoaded(Vector3Int blockPosition)
            {
                return EKeepChunkLoadedResult.YesLong;
            }

            public ESerializeEntityResult SerializeToBytes(Chunk chunk, Vector3Byte blockPosition, ByteBuilder builder)
            {
                builder.WriteVariable(this.Colony.ColonyID.Value);
                return ESerializeEntityResult.WroteData | ESerializeEntityResult.LoadChunkOnStartup;
            }
        }
        
        public ItemTypes.ItemType[] Types { get; }

        public System.Collections.Generic.IEnumerable<ItemTypes.ItemType> TypesToRegister
        {
            get { return Types; }
        }
        
        public TopdownTriggerManager()
        {
            Types = ItemTypes._TypeByUShort
                .Where(pair => pair.Value.HasBehaviour("topdowntrigger"))
                .Select(pair => pair.Value)
                .ToArray();
        }

        public void OnLoadedWithDataPosition(Chunk chunk, Vector3Int blockPosition, ushort type, ByteReader reader)
        {
            // Without saved data, the block is given to a nearby recovery colony and a warning is
            // logged; if none is found, it gets no entity. Either way, the method returns here.
            if(reader is null)
            {
                if (ServerManager.ColonyTracker.TryGetNearRecovery(blockPosition, 200, out var recovery, out _))
                {
                    Log.WriteWarning($"Loading topdowntrigger with no colony attached at {blockPosition}, recovering colony {recovery.Name}");
                    var instance = new TriggerBlock(recovery);
                    chunk.GetOrAllocateEntities().Add(blockPosition, instance);
                }
                return;
            }

            var colony = ServerManager.ColonyTracker.Get(new ColonyID(reader.ReadVariableInt()));
            if (colony is null)
                return;
            var trigger = new TriggerBlock(colony);
            chunk.GetOrAllocateEntities().Add(blockPosition, trigger);
        }

        public void OnChangedWithType(Chunk chunk, BlockChangeRequestOrigin origin, Vector3Int blockPosition, ItemTypes.ItemType typeOld, ItemTypes.ItemType typeNew)
        {
            // The old entity is removed before the new one is added, so the position is free when
            // a trigger is replaced by another trigger.
            if (Types.ContainsByReference(typeOld, out _))
                chunk.GetEntities()?.Remove(blockPosition);
            // The owner is resolved through TryResolveToColony; when that fails, no entity is
            // placed.
            if (Types.ContainsByReference(typeNew, out _) && origin.TryResolveToColony(out var colony))
            {
                var instance = new TriggerBlock(colony);
                chunk.GetOrAllocateEntities().Add(blockPosition, instance);
            }
        }

        /// <summary>
        /// Returns false with no side effects if the player is already in top-down mode, if the
        /// colony is null or not owned by the player, or if the player has a vehicle. Otherwise it
        /// notifies the client, switches the control mode and returns true.
        /// </summary>
        public static bool TriggerTopDownView(Player player, Vector3Int blockLocation, Colony usedColony)
        {
            if (player.ActiveControlMode == EActiveControlMode.TopDown)
                return false;
            if (usedColony is null || !player.OwnsColony(usedColony))
                return false;
            if (MeshedObjects.MeshedObjectManager.HasVehicle(player))
                return false;
            // The message holds the message type followed by the trigger block's location, and it
            // is sent only to this player.
            using (var builder = ByteBuilder.Get())
            {
                builder.Write(Shared.Networking.ClientMessageType.TriggerTopdownMode);
                builder.WriteVariable(blockLocation);
                NetworkWrapper.Send(builder, player);
            }
            player.SetControlModeTopDown(blockLocation, usedColony);
            return true;
        }

        /// <summary>
        /// Does nothing unless the player is currently in top-down mode.
        /// </summary>
        public static void ExitTopDownView(Player player)
        {
            if (player.ActiveControlMode == EActiveControlMode.TopDown)
                player.SetControlModeFirstPerson();
        }

        private class Callbacks : ModLoaderInterfaces.IOnPlayerClicked, ModLoaderInterfaces.IModCallbackConsumer
        {
            public void OnPlayerClicked(Player player, Shared.PlayerClickedData click)
            {
                // Only clicks still marked Reserved that hit a block are considered.
                if (click.ConsumedType != Shared.PlayerClickedData.EConsumedType.Reserved)
                    return;

                if (click.HitType != Shared.PlayerClickedData.EHitType.Block)
                    return;

                var hit = click.GetVoxelHit();

                // The click is ignored unless the hit type carries topdowntrigger, checked
                // recursively, and a TriggerBlock entity exists at the hit position.
                if (!ItemTypes.GetType(hit.TypeHit).HasBehaviourRecursive("topdowntrigger"))
                    return;

                if (!World.TryGetEntity(hit.BlockHit, out TriggerBlock triggerBlock))
                    return;

                // The result is discarded, so a refused trigger simply leaves the player's mode
                // unchanged.
                TriggerTopDownView(player, hit.BlockHit, triggerBlock.Colony);
            }
        }
    }
}

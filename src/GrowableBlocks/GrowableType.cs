using System.Collections.Generic;
using BlockEntities;
using Newtonsoft.Json.Linq;
using Welremex;

namespace GrowableBlocks
{
    /// <summary>
    /// Grows the blocks of one growable definition: a block of its saplingStage type grows for the stage's growthTime
    /// in game hours, starting at a random part of it up to randomGrowthStartMax; then the definition's "blocks" are
    /// placed relative to it, over the sapling itself and elsewhere only where there is air.
    /// </summary>
    public class GrowableType : ILoadedWithDataByPositionType, IChangedWithType, ISingleBlockEntityMapping
    {
        /// <summary>
        /// A growing block is updated at least this often, so its chunk is marked dirty and its growth saved.
        /// </summary>
        const long UpdateIntervalMS = 10000;

        public ItemTypes.ItemType TypeToRegister { get; }
        public float GrowthHours;
        public float RandomGrowthStartMax;
        public List<(Vector3Int offset, ItemTypes.ItemType type)> Blocks = new List<(Vector3Int, ItemTypes.ItemType)>();

        /// <summary>
        /// A type the definition names that doesn't exist throws, so the definition is left out.
        /// </summary>
        public GrowableType(JObject definition)
        {
            ItemTypes.ItemType Type(string name) => ItemTypes.TryGetType(name, out ItemTypes.ItemType type) ? type : throw new KeyNotFoundException("there is no item type " + name);
            TypeToRegister = Type(definition["saplingStage"].Value<string>("type"));
            GrowthHours = definition["saplingStage"].GetAsOrDefault("growthTime", 1f);
            RandomGrowthStartMax = definition.GetAsOrDefault("randomGrowthStartMax", 0f);
            foreach (JToken group in definition["blocks"] ?? new JArray())
            {
                ItemTypes.ItemType type = Type(group.Value<string>("type"));
                foreach (JToken offset in group["blocks"])
                    Blocks.Add((new Vector3Int(offset.Value<int>("x"), offset.Value<int>("y"), offset.Value<int>("z")), type));
            }
        }

        public void OnChangedWithType(Chunk chunk, BlockChangeRequestOrigin requestOrigin, Vector3Int blockPosition, ItemTypes.ItemType typeOld, ItemTypes.ItemType typeNew)
        {
            if (typeOld == TypeToRegister)
                chunk.GetEntities()?.Remove(blockPosition);
            if (typeNew == TypeToRegister)
                chunk.GetOrAllocateEntities().Add(blockPosition, new GrowingBlock(this, Random.NextFloat(0f, RandomGrowthStartMax) * GrowthHours));
        }

        /// <summary>
        /// A saved block reads back the growth hours it had; one saved without data starts as if placed.
        /// </summary>
        public void OnLoadedWithDataPosition(Chunk chunk, Vector3Int blockPosition, ushort type, ByteReader reader)
        {
            float growth = reader != null ? reader.ReadF32() : Random.NextFloat(0f, RandomGrowthStartMax) * GrowthHours;
            chunk.GetOrAllocateEntities().Add(blockPosition, new GrowingBlock(this, growth));
        }

        void Grow(Vector3Int position)
        {
            ItemTypes.ItemType air = ItemTypes.GetType(0);
            foreach (var (offset, type) in Blocks)
            {
                bool own = offset.x == 0 && offset.y == 0 && offset.z == 0;
                ServerManager.TryChangeBlock(position + offset, own ? TypeToRegister : air, type, new BlockChangeRequestOrigin(BlockChangeRequestOrigin.EType.Misc));
            }
        }

        /// <summary>
        /// Like a growing bookcase, it keeps its chunk loaded, so it grows on while no player is near.
        /// </summary>
        public class GrowingBlock : IBlockEntityUpdatable, IBlockEntitySerializable, IBlockEntityKeepLoaded
        {
            public GrowableType Growable;
            public float GrowthHours;
            ServerTimeStamp lastUpdate;

            public GrowingBlock(GrowableType growable, float growthHours)
            {
                Growable = growable;
                GrowthHours = growthHours;
            }

            public ServerTimeStamp GetFirstUpdate()
            {
                lastUpdate = ServerTimeStamp.Now;
                return lastUpdate.Add(MillisecondsToGrown());
            }

            long MillisecondsToGrown()
            {
                float hours = System.Math.Max(0f, Growable.GrowthHours - GrowthHours);
                return System.Math.Min(UpdateIntervalMS, (long)(hours * 3600000f / ServerManager.ServerSettings.Time.GameTimeScale) + 1);
            }

            /// <summary>
            /// Adds the game hours passed since the last update; once they reach the definition's, the blocks grow.
            /// </summary>
            public EUpdatableBlockEntityResult OnEntityUpdate(Chunk chunk, Vector3Int blockPosition, ServerTimeStamp timeUpdate, out ServerTimeStamp nextUpdate)
            {
                GrowthHours += (timeUpdate.Milliseconds - lastUpdate.Milliseconds) * ServerManager.ServerSettings.Time.GameTimeScale / 3600000f;
                lastUpdate = timeUpdate;
                chunk.SetDirty();
                if (GrowthHours < Growable.GrowthHours)
                {
                    nextUpdate = timeUpdate.Add(MillisecondsToGrown());
                    return EUpdatableBlockEntityResult.KeepUpdating;
                }
                nextUpdate = default;
                Growable.Grow(blockPosition);
                return EUpdatableBlockEntityResult.StopTracking;
            }

            public EKeepChunkLoadedResult OnKeepChunkLoaded(Vector3Int blockPosition)
            {
                return EKeepChunkLoadedResult.YesLong;
            }

            public ESerializeEntityResult SerializeToBytes(Chunk chunk, Vector3Byte blockPosition, ByteBuilder builder)
            {
                builder.Write(GrowthHours);
                return ESerializeEntityResult.WroteData | ESerializeEntityResult.LoadChunkOnStartup;
            }
        }
    }
}

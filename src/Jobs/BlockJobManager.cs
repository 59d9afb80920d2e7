using System.Collections.Generic;
using System.Linq;
using BlockEntities;
using Jobs.Implementations;
using Jobs.Implementations.Researcher;
using Jobs.Implementations.Wisteria;
using Newtonsoft.Json.Linq;
using Welremex;
using Welremex.JSON;

namespace Jobs
{
    /// <summary>
    /// The block entity manager of one job-block settings: placing one of its types makes a job
    /// instance for the placing colony, a loaded chunk brings the saved ones back, and either way
    /// the instance is registered with the colony's job finder.
    /// </summary>
    public class BlockJobManager<T> : IChangedWithType, ILoadedWithDataByPositionType, IMultiBlockEntityMapping
        where T : IBlockEntity, IJob
    {
        public IBlockJobSettingsSpawnable<T> Settings { get; }

        public IEnumerable<ItemTypes.ItemType> TypesToRegister => Settings.BlockTypes;

        public BlockJobManager(IBlockJobSettingsSpawnable<T> settings)
        {
            Settings = settings;
        }

        public void OnChangedWithType(Chunk chunk, BlockChangeRequestOrigin requestOrigin, Vector3Int blockPosition, ItemTypes.ItemType typeOld, ItemTypes.ItemType typeNew)
        {
            // the old instance (if any) ends through its IBlockEntityOnRemove
            if (Settings.BlockTypes.ContainsByReference(typeOld) && chunk.TryGetEntities(out var entities))
                entities.Remove(blockPosition);
            if (!Settings.BlockTypes.ContainsByReference(typeNew) || !requestOrigin.TryResolveToColony(out Colony colony))
                return;
            T instance = Settings.CreateNewInstance(chunk, blockPosition, typeNew, colony);
            if (instance.IsValid && chunk.GetOrAllocateEntities().Add(blockPosition, instance))
                colony.JobFinder.RegisterJobAdded(instance);
        }

        public void OnLoadedWithDataPosition(Chunk chunk, Vector3Int blockPosition, ushort type, ByteReader reader)
        {
            T instance = Settings.LoadNewInstance(chunk, blockPosition, ItemTypes.GetType(type), reader);
            if (instance.IsValid && chunk.GetOrAllocateEntities().Add(blockPosition, instance))
                instance.Owner.JobFinder.RegisterJobLoaded(instance);
        }
    }

    [ModLoader.ModManager]
    public static class BlockJobRegistration
    {
        /// <summary>
        /// Builds the job-block settings from the item types' behaviours and registers their managers:
        /// one researcher per root type with behaviour "researcher" (its node may name "landmarktype",
        /// "npcType", "onCraftedAudio" and "missingBookcaseType"), the wisteria farmer and the trap keeper.
        /// </summary>
        [ModLoader.ModCallback(ModLoader.EModCallbackType.AfterItemTypesDefined, "welremex.blocknpcs.registerjobs")]
        [ModLoader.ModCallbackDependsOn("create_servermanager_trackers")]
        [ModLoader.ModCallbackDependsOn("blockentitycallback.autoloaders")]
        [ModLoader.ModCallbackDependsOn("welremex.server.loadnpctypes")]
        static void RegisterJobs()
        {
            var managers = new List<IEntityManager>();
            foreach (ItemTypes.ItemType type in ItemTypes._TypeByUShort.Values.ToArray())
            {
                if (!type.HasBehaviour("researcher", out JObject node) || (type.ParentItemType?.HasBehaviour("researcher") ?? false))
                    continue;
                node = node ?? new JObject();
                string missingBookcase = node.GetAsOrDefault("missingBookcaseType", "bookcase");
                managers.Add(new BlockJobManager<ResearcherInstance>(new ResearcherSettings(node.GetAsOrDefault("landmarktype", "bookcase"), type,
                    node.GetAsOrDefault("npcType", "welremex.researcher"), node.GetAsOrDefault<string>("onCraftedAudio", null),
                    new ToolSet { Types = node["tools"]?.Select(name => ItemTypes.GetType(name.Value<string>()).ItemIndex).ToArray() },
                    ItemTypes.IndexLookup.TryGetIndex(missingBookcase, out ushort index) ? ItemTypes.GetType(index) : type)));
            }
            managers.Add(new BlockJobManager<WisteriaFarmerInstance>(new WisteriaSettings()));
            managers.Add(new BlockJobManager<TrapFixerInstance>(new TrapFixerJobSettings()));
            ServerManager.BlockEntityCallbacks.RegisterEntityManager(managers.ToArray());
        }
    }
}

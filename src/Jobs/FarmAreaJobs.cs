using System;
using BlockTypes;
using Newtonsoft.Json.Linq;
using NPC;
using Welremex;

namespace Jobs
{
    // Base of farm area definitions: the crop stages grown on a fertile floor.
    public abstract class AbstractFarmAreaJobDefinition : IAreaJobDefinition, IFarmAreaDefinition
    {
        public AreaJobDefinitionIndex IdentifierIndex { get; set; }
        public string Identifier { get; set; }
        public NPCType UsedNPCType { get; set; }
        public ushort[] Stages { get; set; }
        public int MaxGathersPerRun { get; set; }
        public ItemTypes.EFertileState RequiredFertility { get; set; }

        public EServerAreaType AreaType { get { return EServerAreaType.Farm; } }
        public EAreaMeshType AreaTypeMesh { get { return EAreaMeshType.Flat; } }
        public bool AllowGoalOffset { get { return true; } }

        public abstract IAreaJob CreateAreaJob(Colony owner, Vector3Int min, Vector3Int max);
        public abstract IAreaJob LoadAreaJob(Colony owner, Vector3Int min, Vector3Int max, NPCID? npcID, JObject miscData);

        // Turns the fertile grass under the area into the dirt of the same fertility.
        public void TurnArableIntoDirt(Vector3Int min, Vector3Int max, Colony owner)
        {
            int y = min.y - 1;
            for (int x = min.x; x <= max.x; x++)
            {
                for (int z = min.z; z <= max.z; z++)
                {
                    Vector3Int pos = new Vector3Int(x, y, z);
                    if (!World.TryGetTypeAt(pos, out ushort index) || index == 0)
                        continue;
                    ItemTypes.ItemType type = ItemTypes.GetType(index);
                    ItemTypes.ItemType dirt = null;
                    if ((type.BlockFertility & ItemTypes.EFertileState.Fen) != 0)
                        dirt = BuiltinBlocks.Types.dirtfen;
                    else if ((type.BlockFertility & ItemTypes.EFertileState.Heath) != 0)
                        dirt = BuiltinBlocks.Types.dirtheath;
                    else if ((type.BlockFertility & ItemTypes.EFertileState.Normal) != 0)
                        dirt = BuiltinBlocks.Types.dirt;
                    if (dirt != null && dirt.ItemIndex != index)
                        ServerManager.TryChangeBlock(pos, index, dirt.ItemIndex, owner);
                }
            }
        }
    }

    // An area farm job: its box, owner and definition.
    public class FarmAreaJob : IAreaJob3, IJob
    {
        bool removed;

        public FarmAreaJob(IAreaJobDefinition definition, Colony owner, Vector3Int min, Vector3Int max, NPCID? npcID = null)
        {
            Definition = definition;
            Owner = owner;
            Minimum = min;
            Maximum = max;
        }

        public AreaJobIndex AreaJobIndex { get; set; }
        public bool IsDirty { get; set; }
        public Vector3Int Minimum { get; }
        public Vector3Int Maximum { get; }
        public NPCBase NPC { get; private set; }
        public Colony Owner { get; }
        public IAreaJobDefinition Definition { get; }
        public bool IsValid { get { return !removed && Owner != null; } }
        public NPCType NPCType { get { return Definition.UsedNPCType; } }
        public float NPCShopGameHourMinimum { get { return TimeCycle.Settings.SleepTimeEnd; } }
        public float NPCShopGameHourMaximum { get { return TimeCycle.Settings.SleepTimeStart; } }

        public void OnRemove()
        {
            removed = true;
            if (Definition is IAreaJobDefinition2 definition2)
                definition2.OnRemove(this);
        }

        public JToken GetMiscSaveData()
        {
            return null;
        }

        public void Dispose()
        {
            removed = true;
        }

        public void SetNPC(NPCBase npc)
        {
            NPC = npc;
        }

        public void OnNPCUpdate(NPCBase npc)
        {
            throw new NotImplementedException("farm step: walk to the next stage position in the area, plant (first stage) or harvest (last stage) it, take items to the stockpile after MaxGathersPerRun");
        }

        public void OnNPCAtJob(ref NPCBase.NPCState state)
        {
            throw new NotImplementedException("farm at job: plant or harvest the block at the job location");
        }

        public JobLocation GetJobLocation()
        {
            throw new NotImplementedException("farm location: the next position in the area that needs planting or harvesting");
        }

        public ENPCJobPathingProblemResult OnNPCJobPathingProblem(ENPCJobPathingProblemDescription problem)
        {
            return ENPCJobPathingProblemResult.QuickRetryNewLocation;
        }
    }

    // A farm placing one block type (with a stockpile requirement) and replacing blocks it gathers.
    public class BlockFarmAreaJobDefinition : IAreaJobDefinition
    {
        public struct ReplacementPair
        {
            public ItemTypes.ItemType Source;
            public ItemTypes.ItemType Target;
        }

        public int MaxGatheredBeforeCrate;
        public InventoryItem BlockPlacedRequirement;
        public ItemTypes.ItemType BlockPlaced;
        public ReplacementPair[] ReplaceBlocks;

        public BlockFarmAreaJobDefinition(string identifier, string npcType, int maxGatheredBeforeCrate, InventoryItem blockPlacedRequirement, ItemTypes.ItemType blockPlaced, bool allowGoalOffset, ReplacementPair[] replaceBlocks)
        {
            Identifier = identifier;
            UsedNPCType = NPCType.GetByKeyNameOrDefault(npcType);
            MaxGatheredBeforeCrate = maxGatheredBeforeCrate;
            BlockPlacedRequirement = blockPlacedRequirement;
            BlockPlaced = blockPlaced;
            AllowGoalOffset = allowGoalOffset;
            ReplaceBlocks = replaceBlocks;
        }

        public AreaJobDefinitionIndex IdentifierIndex { get; set; }
        public string Identifier { get; }
        public NPCType UsedNPCType { get; }
        public EServerAreaType AreaType { get { return EServerAreaType.Farm; } }
        public EAreaMeshType AreaTypeMesh { get { return EAreaMeshType.Flat; } }
        public bool AllowGoalOffset { get; }

        public IAreaJob CreateAreaJob(Colony owner, Vector3Int min, Vector3Int max)
        {
            return new FarmAreaJob(this, owner, min, max);
        }

        public IAreaJob LoadAreaJob(Colony owner, Vector3Int min, Vector3Int max, NPCID? npcID, JObject miscData)
        {
            return new FarmAreaJob(this, owner, min, max, npcID);
        }
    }
}

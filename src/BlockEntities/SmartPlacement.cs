/*
 * Reads the "smart_placement" behaviour of each item type whose config sets apply_server. It
 * builds a Placement holding an ordered list of options, each pairing conditions with a result
 * type. When a registered block is placed or changed, or a neighbour of it changes, the block's
 * Placement is evaluated. The first option whose conditions pass picks the block variant, and the
 * block is swapped to it unless it is already that type. The map is filled during the item-type
 * callback and read later by PlacementManager through the static Instance.
 */
using System.Collections.Generic;
using System.Linq;
using Assets.colonyshared.SmartPlacement;
using static ModLoader;
using ModLoaderInterfaces;
using Newtonsoft.Json.Linq;
using Welremex;

namespace BlockEntities
{
    public class SmartPlacement : IAfterItemTypesDefined, IModCallbackConsumer
    {
        public static SmartPlacement Instance;

        /// <summary>
        /// Holds the base type and every option's result type, all pointing to the same Placement,
        /// so a block already turned into a variant is still evaluated by the same rules.
        /// </summary>
        public Dictionary<ushort, Placement> PlacementSettings;

        public SmartPlacement()
        {
            Instance = this;
        }
        
        [ModLoader.ModCallback("register_smart_placement"), ModLoader.ModCallbackProvidesFor("blockentitycallback.autoloaders")]
        public void AfterItemTypesDefined()
        {
            PlacementSettings = new Dictionary<ushort, Placement>();
            foreach (var type in ItemTypes._TypeByUShort.Values)
            {
                try
                {
                    if (!type.HasBehaviour("smart_placement", out JObject parameters))
                        continue;

                    // Types without apply_server set to true are left out.
                    if (!parameters.Value<bool>("apply_server"))
                        continue;
                    
                    var placement = Placement.New(parameters);
                    PlacementSettings[type.ItemIndex] = placement;
                    // If two configs name the same result type, the one processed later overwrites
                    // the earlier entry.
                    for (int i = 0; i < placement.Options.Length; i++)
                    {
                        Instance.PlacementSettings[placement.Options[i].ResultType.ItemIndex] = placement;
                    }
                }
                catch (System.Exception e)
                {
                    Log.WriteException($"Exception parsing smart_placement on type {type.Name}", e);
                }
            }
        }

        [BlockEntityAutoLoader]
        public class PlacementManager : IUpdatedAdjacentType, IMultiBlockEntityMapping, IEntityManager, IChangedWithType
        {
            /// <summary>
            /// Every key is registered, variants included, so changes to any of them reach this
            /// manager.
            /// </summary>
            public IEnumerable<ItemTypes.ItemType> TypesToRegister => 
                SmartPlacement.Instance.PlacementSettings.Keys.Select(key => 
                    ItemTypes.GetType(key));

            /// <summary>
            /// Evaluates the block that was just set, using its new type's rules.
            /// </summary>
            public void OnChangedWithType(Chunk chunk, BlockChangeRequestOrigin requestOrigin, Vector3Int blockPosition,
                ItemTypes.ItemType typeOld, ItemTypes.ItemType typeNew)
            {
                if (SmartPlacement.Instance.PlacementSettings.TryGetValue(typeNew.ItemIndex, out var placement))
                {
                    placement.CheckState(blockPosition, typeNew, requestOrigin);
                }
            }

            /// <summary>
            /// Re-evaluates a neighbour of a changed block, using the rules of the neighbour's own
            /// type.
            /// </summary>
            public void OnUpdateAdjacent(AdjacentUpdateData data)
            {
                if (SmartPlacement.Instance.PlacementSettings.TryGetValue(data.UpdatePositionType.ItemIndex, out var placement))
                {
                    placement.CheckState(ref data);
                }
            }
        }

        public class Placement
        {
            public Option[] Options;

            public static Placement New(JObject rootNode)
            {
                Placement placement = new Placement();

                // A missing or non-array "options" gives an empty array, so CheckState never
                // changes the block.
                JArray optionsNode = rootNode["options"] as JArray;
                if (optionsNode == null)
                {
                    placement.Options = System.Array.Empty<Option>();
                    return placement;
                }

                // Only object entries are counted and parsed, so other tokens in the array are
                // skipped.
                placement.Options = new Option[optionsNode.Children<JObject>().Count()];

                var index = 0;
                foreach (var token in optionsNode.Children<JObject>())
                {
                    var option = Option.New(token);
                    // An option that resolves to item index 0 is logged but still kept in the
                    // array.
                    if (option.ResultType.ItemIndex == 0)
                    {
                        Log.WriteWarning($"Option {JSONHelper.SerializeTokenToString(token)} failed to resolve result type (got air)");
                    }

                    placement.Options[index++] = option;
                }

                return placement;
            }

            public void CheckState(ref AdjacentUpdateData data)
            {
                SmartPlacementContext context = new SmartPlacementContext
                {
                    MainPosition = data.UpdatePosition
                };
                // Options are tried in config order and the first one that passes wins, so earlier
                // options take priority.
                for (int i = 0; i < Options.Length; i++)
                {
                    if (Options[i].TryPassConditions(ref context))
                    {
                        ItemTypes.ItemType resultType = Options[i].ResultType;

                        // A neighbour already in the chosen variant is left alone.
                        if (resultType == data.UpdatePositionType)
                            return;

                        AdjacentUpdateData updatedata = data;

                        // The neighbour's current type is passed as the expected old type,
                        // together with the original request origin.
                        ServerManager.TryChangeBlock(updatedata.UpdatePosition, updatedata.UpdatePositionType, resultType,
                            updatedata.RequestOrigin, ESetBlockFlags.Default);
                        return;
                    }
                }
            }

            /// <summary>
            /// Same evaluation as the adjacent case, but for the block at the changed position
            /// itself.
            /// </summary>
            public void CheckState(Vector3Int position, ItemTypes.ItemType type, BlockChangeRequestOrigin requestOrigin)
            {
                SmartPlacementContext context = new SmartPlacementContext
                {
                    MainPosition = position
                };
                for (int i = 0; i < Options.Length; i++)
                {
                    if (Options[i].TryPassConditions(ref context))
                    {
                        ItemTypes.ItemType resultType = Options[i].ResultType;

                        // A block already in the chosen variant is left unchanged.
                        if (resultType == type)
                            return;

                        ServerManager.TryChangeBlock(position, type, resultType,
                            requestOrigin, ESetBlockFlags.Default);
                        return;
                    }
                }
            }
        }
    }
}

/*
 * Keeps invisible "npcblockerair" blocks in step with placed blocks whose type declares that
 * behaviour. The constructor reads each type's "positions" array into offsets relative to the
 * block, then rotates them for rotated variants. On every block change, the old type's blocker
 * cells are cleared back to air, and then the new type's cells are filled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BlockEntities.Helpers;
using static ItemTypes;
using Newtonsoft.Json.Linq;
using Welremex;
using UnityEngine;
using Vector3Int = Welremex.Vector3Int;

namespace BlockEntities.Implementations
{
    [BlockEntityAutoLoader]
    public class NPCBlockerAirPlacement : IChangedWithType
    {
        public struct NPCBlockerConfig
        {
            public Vector3Int[] Offsets;
        }

        /// <summary>
        /// Keyed by ItemIndex. Holds only types whose behaviour config parsed into offsets.
        /// </summary>
        public Dictionary<ushort, NPCBlockerConfig> Configs = new();

        public IEnumerable<ItemTypes.ItemType> TypesToRegister => Configs.Keys.Select(key => ItemTypes.GetType(key));

        /// <summary>
        /// A type without the behaviour yields a null config and is dropped. A failed parse returns
        /// a null type and is dropped by the second Where.
        /// </summary>
        public NPCBlockerAirPlacement()
        {
            Configs = _TypeByUShort
                .Select(pair => {
                    pair.Value.HasBehaviour("npcblockerair", out JObject config);
                    return (pair.Value, config);
                })
                .Where(pair => pair.config != null).Select(parseConfig)
                .Where(pair => pair.Item1 != null)
                .ToDictionary(config => config.Item1.ItemIndex, config => config.Item2);
        }

        private (ItemType, NPCBlockerConfig) parseConfig((ItemType, JObject)  arg1)
        {
            try {
                var parentItemType = arg1.Item1;

                // A config without a "positions" array gives the default tuple, whose null type
                // makes the constructor skip it.
                if (!arg1.Item2.TryGetValue<JArray>("positions", out var allPositions))
                {
                    return default(ValueTuple<ItemTypes.ItemType, NPCBlockerAirPlacement.NPCBlockerConfig>);
                }

                var config = new NPCBlockerConfig()
                {
                    Offsets = new Vector3Int[allPositions.Count]
                };
                
                for (int i = 0; i < allPositions.Count; i++)
                {
                    // Each entry must be an array of at least three integers (x, y, z). A
                    // malformed entry throws and falls into the catch below.
                    config.Offsets[i] = new Vector3Int(allPositions[i][0].Value<int>(), allPositions[i][1].Value<int>(),
                        allPositions[i][2].Value<int>());
                }
                
                // Offsets are authored for the X+ variant; every other variant is turned about Y
                // to match its facing. For example, offset (1,0,0) on the Z+ variant is turned
                // 270° toward (0,0,1), and on X− it becomes (-1,0,0).
                if (parentItemType.ParentItemType != null && parentItemType.ParentItemType.IsRotatable)
                {
                    Quaternion rotation;
                    if (parentItemType.ParentItemType.RotatedXPlus == parentItemType.Name)
                    {
                        rotation = Quaternion.identity;
                    }
                    else if (parentItemType.ParentItemType.RotatedXMinus == parentItemType.Name)
                    {
                        rotation = Quaternion.Euler(0, 180, 0);
                    }
                    else if (parentItemType.ParentItemType.RotatedZPlus == parentItemType.Name)
                    {
                        rotation = Quaternion.Euler(0, 270, 0);
                    }
                    else
                    {
                        // Any variant name not matched above, including one that matches none of
                        // the four, gets 90°.
                        rotation = Quaternion.Euler(0, 90, 0);
                    }
                    for (int i = 0; i < config.Offsets.Length; i++)
                    {
                        config.Offsets[i] = new Vector3Int(rotation * config.Offsets[i].Vector);
                    }
                }

                return (arg1.Item1, config);
            }
            catch (Exception e) {
                // The exception is logged and the type is left out rather than stopping the whole
                // constructor.
                Log.WriteException("Exception parsing npcblockerair behaviour on type " + (arg1.Item1?.Name ?? "<NULL TYPE?>"), e);
                return default;
            }
        }

        /// <summary>
        /// Clearing happens before placing. When a block is swapped for a type whose cells overlap
        /// the old ones, the shared cells end up as npcblockerair rather than air.
        /// </summary>
        public void OnChangedWithType(Chunk chunk, BlockChangeRequestOrigin requestOrigin, Vector3Int blockPosition, ItemType typeOld, ItemType typeNew)
        {
            if (Configs.TryGetValue(typeOld.ItemIndex, out NPCBlockerConfig configOld)) {
                for (var i = 0; i < configOld.Offsets.Length; i++)
                {
                    // The expected current type is npcblockerair, so a cell holding anything else
                    // is not meant to be replaced.
                    ServerManager.TryChangeBlock(blockPosition + configOld.Offsets[i], BlockTypes.BuiltinBlocks.Types.npcblockerair, BlockTypes.BuiltinBlocks.Types.air,  requestOrigin);
                }
            }
           
            if (Configs.TryGetValue(typeNew.ItemIndex, out NPCBlockerConfig configNew)) {
                for (var i = 0; i < configNew.Offsets.Length; i++)
                {
                    // The expected current type is air here, so only empty cells are meant to
                    // become blockers.
                    ServerManager.TryChangeBlock(blockPosition + configNew.Offsets[i], BlockTypes.BuiltinBlocks.Types.air, BlockTypes.BuiltinBlocks.Types.npcblockerair, requestOrigin);
                }
            }
        }
    }
}

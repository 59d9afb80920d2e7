/*
 * Places and removes extra blocks at fixed offsets around blocks whose type has a
 * "dependentBlocks" behaviour. The constructor parses each such type's "instances" into offsets
 * and types, rotating the offsets for the rotated variants of a rotatable parent. Before a change,
 * Callbacks cancels the placement unless every dependent position can take its block and holds
 * air. After a change, OnChangedWithType removes the old type's dependent blocks and places the
 * new type's. Both steps look up Configs by item index.
 */
using System.Collections.Generic;
using System.Linq;
using BlockTypes;
using Newtonsoft.Json.Linq;
using Welremex;
using UnityEngine;
using Vector3Int = Welremex.Vector3Int;

namespace BlockEntities.Implementations
{
    [BlockEntityAutoLoader]
    public class DependentBlockPlacement : IChangedWithType, IMultiBlockEntityMapping, IEntityManager
    {
        public IEnumerable<ItemTypes.ItemType> TypesToRegister => Configs.Keys.Select(key => ItemTypes.GetType(key));

        public struct DependentBlockInstance
        {
            /// <summary>
            /// Position relative to the main block, already rotated for rotated variants.
            /// </summary>
            public Vector3Int Offset;
            public ItemTypes.ItemType Type;
            /// <summary>
            /// Expects an object such as {"type": name, "pos": [x, y, z]}. A non-object throws, and
            /// ParseConfig catches that and skips the whole type.
            /// </summary>
            public DependentBlockInstance(JToken tok)
            {
                JObject o = tok as JObject;
                if (o == null)
                {
                    throw new System.ArgumentException("expected JObject in DependentBlockInstance");
                }
                this.Type = ItemTypes.GetType(o.Value<string>("type"));
                JArray offset = o["pos"] as JArray;
                Offset = new Vector3Int(offset[0].Value<int>(), offset[1].Value<int>(), offset[2].Value<int>());
            }
        }
        public struct DependentBlockConfig
        {
            public DependentBlockInstance[] Blocks;
        }
        public Dictionary<ushort, DependentBlockConfig> Configs = new Dictionary<ushort, DependentBlockConfig>();

        public DependentBlockPlacement()
        {
            var toRegister = new Dictionary<ushort, DependentBlockConfig>();
            foreach (ItemTypes.ItemType type in ItemTypes._TypeByUShort.Values)
            {
                // Types whose behaviour fails to parse are left out of Configs and get no
                // dependent blocks.
                if (!type.HasBehaviourRecursive("dependentBlocks", out JObject node)) continue;
                if (!ParseConfig(type, node, out DependentBlockConfig config)) continue;

                toRegister[type.ItemIndex] = config;
            }
            Configs = toRegister;
        }

        /// <summary>
        /// Returns false with no log when "instances" is missing, and with a logged exception when
        /// parsing throws; config stays default in both cases.
        /// </summary>
        private static bool ParseConfig(ItemTypes.ItemType type, JObject node, out DependentBlockConfig config)
        {
            config = default;
            try
            {
                if (!node.TryGetValue("instances", out JArray arr))
                {
                    return false;
                }

                DependentBlockConfig res;
                res.Blocks = new DependentBlockInstance[arr.Count];
                for (int i = 0; i < arr.Count; i++)
                {
                    res.Blocks[i] = new DependentBlockInstance(arr[i]);
                }

                // If this is tied to a rotatable block, take rotation into account
                if (type.ParentItemType != null && type.ParentItemType.IsRotatable)
                {
                    // The rotation about the vertical axis depends on which rotated variant of the
                    // parent this type is; a type matching none of the first three names gets 90
                    // degrees. Example: offset (1, 0, 0) on the XMinus variant becomes (-1, 0, 0),
                    // up to float rounding.
                    Quaternion rot;
                    if (type.ParentItemType.RotatedXPlus == type.Name) rot = Quaternion.identity;
                    else if (type.ParentItemType.RotatedXMinus == type.Name) rot = Quaternion.Euler(0, 180, 0);
                    else if (type.ParentItemType.RotatedZPlus == type.Name) rot = Quaternion.Euler(0, 270, 0);
                    else /* RotatedZMinus */ rot = Quaternion.Euler(0, 90, 0);

                    for (int i = 0; i < res.Blocks.Length; i++)
                    {
                        ref var pos = ref res.Blocks[i].Offset;
                        pos = new Vector3Int(rot * pos.Vector);
                    }
                }

                config = res;
                return true;
            }
            catch (System.Exception e)
            {
                Log.WriteException("Exception parsing dependentBlocks behaviour on type " + (type?.Name ?? "<NULL TYPE?>"), e);
                return false;
            }
        }

        public void OnChangedWithType(Chunk chunk, BlockChangeRequestOrigin requestOrigin, Vector3Int blockPosition, ItemTypes.ItemType typeOld, ItemTypes.ItemType typeNew)
        {
            // Removal expects each dependent position to still hold its configured type, so a
            // position holding something else is left alone; the results are not checked.
            if (Configs.TryGetValue(typeOld.ItemIndex, out DependentBlockConfig configOld))
            {
                for (int i = 0; i < configOld.Blocks.Length; i++)
                {
                    var inst = configOld.Blocks[i];
                    ServerManager.TryChangeBlock(blockPosition + inst.Offset, inst.Type, BuiltinBlocks.Types.air, requestOrigin, ESetBlockFlags.Default);
                }
            }

            // Placement expects air at each position, which the callback checked before the
            // change; the results are not checked.
            if (Configs.TryGetValue(typeNew.ItemIndex, out DependentBlockConfig configNew))
            {
                for (int i = 0; i < configNew.Blocks.Length; i++)
                {
                    var inst = configNew.Blocks[i];
                    ServerManager.TryChangeBlock(blockPosition + inst.Offset, BuiltinBlocks.Types.air, inst.Type, requestOrigin, ESetBlockFlags.Default);
                }
            }
        }

        public class Callbacks : ModLoaderInterfaces.IOnTryChangeBlock, ModLoaderInterfaces.IModCallbackConsumer
        {
            public DependentBlockPlacement instance;
            /// <summary>
            /// Acts only while the change is still in the NoChange state, and cancels it if the new
            /// type's dependent blocks cannot all be placed.
            /// </summary>
            public void OnTryChangeBlock(ModLoader.OnTryChangeBlockData data)
            {
                if (data.CallbackState != ModLoader.OnTryChangeBlockData.ECallbackState.NoChange)
                {
                    return;
                }
                // The auto-loaded manager is looked up on first use and cached in instance; if
                // there is none, no check is made.
                if (instance == null)
                {
                    ServerManager.BlockEntityCallbacks.TryGetAutoLoadedInstance(out instance);
                    if (instance == null) return;
                }

                if (!instance.Configs.TryGetValue(data.TypeNew.ItemIndex, out var config))
                {
                    return;
                }

                for (int i = 0; i < config.Blocks.Length; i++)
                {
                    var inst = config.Blocks[i];
                    var pos = data.Position + inst.Offset;
                    // One failing position cancels the whole placement: the position lacks the
                    // attachments its block needs, its type cannot be read, or it is not air.
                    if (!ServerManager.HasNeededAttachmentsWhenPlaced(pos, inst.Type) ||
                        !World.TryGetTypeAt(pos, out ItemTypes.ItemType atpos) || atpos != BuiltinBlocks.Types.air)
                    {
                        data.CallbackState = ModLoader.OnTryChangeBlockData.ECallbackState.Cancelled;
                        return;
                    }
                }
            }
        }
    }
}

/*
 * Shows world markers at nearby meta-biome locations while a player has an astrolabe item
 * selected, and removes them when the selection moves away. Astrolabe item types are collected as
 * they are registered, and each player's marker indexes are kept so they can be removed later.
 * SendBiomePositions asks the terrain generator for biome areas around the player and sends one
 * marker, with an icon and a localized name, for each area whose biome type it handles.
 */
using BlockEntities.AbstractTrackers;
using BlockEntities.Helpers;
using ModLoaderInterfaces;
using Welremex;
using System;
using Unity.Mathematics;
using System.Collections.Generic;
using colonyserver.Assets.UIGeneration;
using static Inventory;
using static Players;
using Shared;
using TerrainGeneration2;

namespace BlockEntities.Implementations
{
    public class Astrolabe
    {
        public class Callbacks : IOnInventorySelectionChanged, IOnItemTypeRegistered, IOnPlayerDisconnected
        {
            /// <summary>
            /// Filled by OnItemTypeRegistered, so selection changes only recognise types registered
            /// before them.
            /// </summary>
            List<ItemTypes.ItemType> AstrolabeItems = new List<ItemTypes.ItemType>();
            /// <summary>
            /// Marker indexes per player, needed because removing a marker takes its index.
            /// </summary>
            Dictionary<Player, List<UIManager.WorldMarkerIndex>> ActiveAstrolabeMarkers = new Dictionary<Player, List<UIManager.WorldMarkerIndex>>();

            public void OnInventorySelectionChanged(InventorySelectionContext context)
            {
                // The markers are dropped when switching away from an astrolabe, before any new
                // ones are sent, so swapping between two astrolabe items does not stack markers.
                if (AstrolabeItems.Contains(context.OldType) && ActiveAstrolabeMarkers.Remove(context.Player, out var markerList))
                {
                    for (int i = 0; i < markerList.Count; i++)
                    {
                        UIManager.RemoveWorldMarker(markerList[i], context.Player);
                    }
                }
                if (AstrolabeItems.Contains(context.NewType))
                {
                    var list = SendBiomePositions(context.Player);
                    // If the player already has an entry, the new markers are appended to it
                    // instead of replacing it.
                    if (!ActiveAstrolabeMarkers.TryAdd(context.Player, list))
                    {
                        ActiveAstrolabeMarkers[context.Player].AddRange(list);
                    }
                }
            }
            /// <summary>
            /// A shared static buffer cleared on each call, so SendBiomePositions must not run
            /// concurrently or re-entrantly.
            /// </summary>
            static List<BiomeLocation> BiomeCache = new List<BiomeLocation>();
            public static List<UIManager.WorldMarkerIndex> SendBiomePositions(Player player)
            {
                BiomeCache.Clear();
                ServerManager.TerrainGenerator.GetMetaBiomeLocations(player.PositionVoxelStanding, BiomeCache);

                List<UIManager.WorldMarkerIndex> list = new List<UIManager.WorldMarkerIndex>();
                for (int i = 0; i < BiomeCache.Count; i++)
                {
                    BiomeLocation loc = BiomeCache[i];
                    // Centre of the area's bounds: Minimum (0,0) and Maximum (100,40) give
                    // (50,20), where float2.y becomes the world z and the height comes from
                    // RoughHeight.
                    float2 middle = 0.5f * (loc.Maximum - loc.Minimum) + loc.Minimum;
                    Vector3Int position = new Vector3Int(middle.x, loc.RoughHeight, middle.y);
                    FileTable.FileID icon;
                    string name;
                    if (loc.Type == EBiomeType.Marsh)
                    {
                        icon = BlockTypes.BuiltinBlocks.Types.hemp.Icon;
                        name = Localization.GetSentence(player.LastKnownLocale, "astrolabe.marsh");
                    }
                    else if (loc.Type == EBiomeType.Heath)
                    {
                        icon = BlockTypes.BuiltinBlocks.Types.silicasand.Icon;
                        name = Localization.GetSentence(player.LastKnownLocale, "astrolabe.heath");
                    }
                    else if (loc.Type == EBiomeType.Mountain)
                    {
                        icon = BlockTypes.BuiltinBlocks.Types.goldore.Icon;
                        name = Localization.GetSentence(player.LastKnownLocale, "astrolabe.mountain");
                    }
                    else if (loc.Type == EBiomeType.BigTree)
                    {
                        icon = BlockTypes.BuiltinBlocks.Types.sapling.Icon;
                        name = Localization.GetSentence(player.LastKnownLocale, "astrolabe.bigtree");
                    }
                    else continue;

                    list.Add(UIManager.SendWorldMarker(position, icon, player, name));
                }
                return list;
            }

            public void OnItemTypeRegistered(ItemTypes.ItemType type)
            {
                if (type.HasBehaviour("astrolabe"))
                {
                    AstrolabeItems.Add(type);
                }
            }

            public void OnPlayerDisconnected(Player player)
            {
                // Only the bookkeeping is dropped here; the marker indexes are not passed to
                // RemoveWorldMarker.
                ActiveAstrolabeMarkers.Remove(player);
            }
        }
    }
}

/*
 * Keeps the AI's per-item data (pathing impact and landmark type) and the set of landmark kinds,
 * each with access flags and a rule picking which item types it binds to. The constructor first
 * fills ItemTypeData from every known item type, then registers five built-in kinds; that order
 * matters because RegisterLandmark binds only items already present in ItemTypeData. Registration
 * hands out IDs from NextUniqueID and writes the resulting type both onto the ItemType and into
 * its AIItemTypeData entry. The static type fields are reassigned by each new manager.
 */
using System;
using System.Collections.Generic;
using Welremex;
using Welremex.Collections;
using System.Linq;
using Unity.Mathematics;
using UnityEngine;

namespace AI;

public class LandmarkManager
{
    public static LandmarkType NPCShopType;
    public static LandmarkType BedType;
    public static LandmarkType CrateType;
    public static LandmarkType BannerType;
    public static LandmarkType ToolShopType;

    /// <summary>
    /// Post-incremented on each registration, so the first kind registered gets 1; the counter
    /// advances even when TryCreateLandmarkType fails.
    /// </summary>
    ushort NextUniqueID = 1; // 0 is considered invalid, so skip it
    public Dictionary<LandmarkType, ILandmarkSettings> LandmarkSettings = new();
    public Dictionary<ushort, AIItemTypeData> ItemTypeData = new();

    public LandmarkManager()
    {
        foreach(var item in ItemTypes._TypeByUShort.Values)
            this.ItemTypeData[item.ItemIndex] = new AIItemTypeData(default, item.PathingImpact);
        CrateType = RegisterLandmark(new CrateSettings());
        BedType = RegisterLandmark(new BedSettings());
        NPCShopType = RegisterLandmark(new NPCShopSettings());
        BannerType = RegisterLandmark(new BannerSettings());
        ToolShopType = RegisterLandmark(new ToolShopSettings());
    }

    /// <summary>
    /// Returns the settings object itself: the first found in dictionary order whose Name matches
    /// case-sensitively and that is a T. A name match of another type is skipped and the search
    /// goes on.
    /// </summary>
    public bool TryGetLandmarkType<T>(string name, out T result)
        where T : ILandmarkSettings
    {
        foreach (ILandmarkSettings setting in LandmarkSettings.Values)
        {
            if (setting.Name == name && setting is T casted)
            {
                result = casted;
                return true;
            }
        }
        result = default;
        return false;
    }

    /// <summary>
    /// Same linear scan, but returns the dictionary key; with duplicate names the first entry
    /// enumerated wins.
    /// </summary>
    public bool TryGetLandmarkType(string name, out LandmarkType type)
    {
        foreach (var val in LandmarkSettings)
        {
            if (val.Value.Name == name)
            {
                type = val.Key;
                return true;
            }
        }
        type = default;
        return false;
    }

    public LandmarkType RegisterLandmark(ILandmarkSettings settings)
    {
        if(!LandmarkType.TryCreateLandmarkType(
            this.NextUniqueID++,
            settings.AllowLowNeighbourAccess,
            settings.AllowTopAccess,
            settings.AllowNeighbourAccess,
            settings.AllowSelfAccess,
            out LandmarkType type))
            throw new ArgumentOutOfRangeException("Ran out of landmark IDs");
        // Registering is what makes GetSettings and the name lookups find this kind.
        this.LandmarkSettings[type] = settings;
        foreach(var item in settings.GetItemTypesToBindTo())
        {
            // Items missing from ItemTypeData are skipped entirely, so neither the ItemType nor
            // the AI data gets the landmark.
            if(this.ItemTypeData.TryGetValue(item.ItemIndex, out var itemData))
            {
                item.LandmarkType = type;
                itemData.LandmarkType = type;
                // AIItemTypeData is a struct, so the modified copy has to be written back.
                this.ItemTypeData[item.ItemIndex] = itemData;
            }
        }
        return type;
    }

    public ILandmarkSettings GetSettings(LandmarkType type)
    {
        // Throws KeyNotFoundException for a type never registered with this manager.
        return this.LandmarkSettings[type];
    }

    public AIItemTypeData GetItemTypedata(ushort itemType)
    {
        if (this.ItemTypeData.TryGetValue(itemType, out var itemData))
            return itemData;
        // Unknown item types yield a default entry with default LandmarkType and default
        // PathingImpact.
        return default;
    }

    /// <summary>
    /// Crates allow neighbour and low-neighbour access but not top or self access; items match
    /// through HasBehaviour, unlike the shop kinds, which use HasBehaviourRecursive.
    /// </summary>
    class CrateSettings : ILandmarkSettings
    {
        public string Name => "crate";
        public bool AllowLowNeighbourAccess => true;
        public bool AllowTopAccess => false;
        public bool AllowSelfAccess => false;
        public bool AllowNeighbourAccess => true;

        public IEnumerable<ItemTypes.ItemType> GetItemTypesToBindTo()
        {
            return ItemTypes._TypeByUShort.Values
                .Where(item => item.HasBehaviour("crate"));
        }
    }

    /// <summary>
    /// Tool shops set only AllowNeighbourAccess; items are matched with HasBehaviourRecursive.
    /// </summary>
    class ToolShopSettings : ILandmarkSettings
    {
        public string Name => "toolshop";
        public bool AllowLowNeighbourAccess => false;
        public bool AllowTopAccess => false;
        public bool AllowSelfAccess => false;
        public bool AllowNeighbourAccess => true;

        public IEnumerable<ItemTypes.ItemType> GetItemTypesToBindTo()
        {
            return ItemTypes._TypeByUShort.Values
                .Where(item => item.HasBehaviourRecursive("toolshop"));
        }
    }

    /// <summary>
    /// Banners set only AllowSelfAccess and bind item types with the banner behaviour.
    /// </summary>
    class BannerSettings : ILandmarkSettings
    {
        public string Name => "banner";
        public bool AllowLowNeighbourAccess => false;
        public bool AllowTopAccess => false;
        public bool AllowSelfAccess => true;
        public bool AllowNeighbourAccess => false;

        public IEnumerable<ItemTypes.ItemType> GetItemTypesToBindTo()
        {
            return ItemTypes._TypeByUShort.Values
                .Where(item => item.HasBehaviour("banner"));
        }
    }

    /// <summary>
    /// Only bed item types whose custom data has bedpart equal to head, compared ignoring case,
    /// become landmarks; items without custom data are skipped by the null check.
    /// </summary>
    class BedSettings : ILandmarkSettings
    {
        public string Name => "bed";
        public bool AllowLowNeighbourAccess => false;
        public bool AllowTopAccess => false;
        public bool AllowSelfAccess => true;
        public bool AllowNeighbourAccess => false;

        public IEnumerable<ItemTypes.ItemType> GetItemTypesToBindTo()
        {
            return ItemTypes._TypeByUShort.Values
                .Where(item => item.CustomDataNode is not null && item.CustomDataNode.TryGetAs("bedpart", out string val) && string.Equals(val, "head", StringComparison.InvariantCultureIgnoreCase));
        }
    }

    /// <summary>
    /// Same access flags and HasBehaviourRecursive matching as the tool shop, under the npcshop
    /// behaviour.
    /// </summary>
    class NPCShopSettings : ILandmarkSettings
    {
        public string Name => "npcshop";
        public bool AllowLowNeighbourAccess => false;
        public bool AllowTopAccess => false;
        public bool AllowSelfAccess => false;
        public bool AllowNeighbourAccess => true;

        public IEnumerable<ItemTypes.ItemType> GetItemTypesToBindTo()
        {
            return ItemTypes._TypeByUShort.Values
                .Where(item => item.HasBehaviourRecursive("npcshop"));
        }
    }
}

/// <summary>
/// Value stored per item index in LandmarkManager.ItemTypeData.
/// </summary>
public struct AIItemTypeData
{
    public LandmarkType LandmarkType;
    public ItemTypes.PathingImpactValue PathingImpact;

    public AIItemTypeData(LandmarkType landmarkType, ItemTypes.PathingImpactValue pathingImpact)
    {
        LandmarkType = landmarkType;
        PathingImpact = pathingImpact;
    }
}

/// <summary>
/// A landmark kind plus its block index inside a chunk, packed as one ushort.
/// </summary>
public struct LandmarkLocation
{
    public LandmarkType Type;
    public ushort ChunkLocalIndex;

    public LandmarkLocation(LandmarkType type, ushort chunkLocalIndex)
    {
        this.Type = type;
        this.ChunkLocalIndex = chunkLocalIndex;
    }
}

/// <summary>
/// Pairs a landmark's chunk-local Location with the Start position it is reached from, both as byte
/// coordinates.
/// </summary>
public struct LandmarkConnection
{
    public LandmarkType Type;
    public Welremex.Vector3Byte Start;
    public Welremex.Vector3Byte Location;

    public LandmarkConnection(LandmarkLocation location)
    {
        this.Type = location.Type;
        // With no separate start given, Start equals Location.
        this.Location = this.Start = new Welremex.Vector3Byte(location.ChunkLocalIndex);
    }
    public LandmarkConnection(LandmarkLocation location, Welremex.Vector3Byte start)
    {
        this.Type = location.Type;
        this.Location = new Welremex.Vector3Byte(location.ChunkLocalIndex);
        this.Start = start;
    }
    public LandmarkConnection(Welremex.Vector3Byte start, Welremex.Vector3Byte location, LandmarkType type)
    {
        this.Type = type;
        this.Location = location;
        this.Start = start;
    }
}

/*
 * Reads the "wisteriatree" behaviour of each item type into a TreeSetting with harvest times,
 * drops and replacement type, then registers a pathing landmark bound to those item types. The
 * callback runs after the server manager trackers exist, since RegisterLandmark needs them, and
 * before the job registration that uses this data. Each type is parsed in its own try block, so
 * one bad config only drops that type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Welremex;
using Welremex.Collections;
using UnityEngine;
using AI;
using static ModLoader;
using ModLoaderInterfaces;

namespace BlockEntities.Implementations
{
    public class WisteriaTreeRegistration : IAfterItemTypesDefined
    {
        public struct TreeSetting
        {
            public float HarvestTimeMin;
            public float HarvestTimeMax;
            public ItemTypes.ItemTypeDrops DropType;
            public ItemTypes.ItemType ReplacementType;
        }

        /// <summary>
        /// Keyed by tree item type and filled once in AfterItemTypesDefined; the landmark settings
        /// read its keys.
        /// </summary>
        public Dictionary<ItemTypes.ItemType, TreeSetting> TreeSettings;

        public LandmarkType TreeLandmarkType;

        [ModLoader.ModCallback("wisteriatree_register")]
        [ModLoader.ModCallbackProvidesFor("welremex.blocknpcs.registerjobs")]
        [ModLoader.ModCallbackDependsOn("create_servermanager_trackers")]
        public void AfterItemTypesDefined()
        {
            TreeSettings = new Dictionary<ItemTypes.ItemType, TreeSetting>();
            // Read config
            foreach (var itemType in from type in ItemTypes._TypeByUShort.Values where type.HasBehaviour("wisteriatree") select type)
            {
                JObject behaviour;
                // Called a second time only to get the behaviour object. The LINQ filter has
                // already kept just types that have it.
                if (!itemType.HasBehaviour("wisteriatree", out behaviour)) continue;
                try
                {
                    // Every field is assigned before the struct is stored. A missing
                    // replacementType or dropType throws and is caught below, so the type is
                    // skipped.
                    TreeSetting setting;
                    setting.HarvestTimeMax = behaviour.Value<float>("harvestTimeMax");
                    setting.HarvestTimeMin = behaviour.Value<float>("harvestTimeMin");
                    setting.ReplacementType = ItemTypes.GetType(behaviour.Value<string>("replacementType"));
                    var drops = behaviour["dropType"] as JObject;
                    // Missing amount defaults to 1 and missing chance to 1f, so a drop always
                    // happens unless chance says otherwise.
                    setting.DropType = new ItemTypes.ItemTypeDrops(ItemTypes.GetType(drops.Value<string>("type")).ItemIndex, drops.GetAsOrDefault("amount", 1), drops.GetAsOrDefault("chance", 1f));
                    TreeSettings[itemType] = setting;
                }
                catch (Exception e)
                {
                    Welremex.Log.WriteException("Error parsing wisteriatree config for type " + itemType.Name, e);
                }
            }
            TreeLandmarkType = ServerManager.PathingManager.LandmarkManager.RegisterLandmark(new WisteriaTreeLandmarkSettings{Registration = this, Name = "wisteriatree"});
        }

        /// <summary>
        /// Unlike the trap landmark, top access is off. The tree is reached only from its side and
        /// lower neighbours.
        /// </summary>
        public class WisteriaTreeLandmarkSettings : ILandmarkSettings
        {
            public WisteriaTreeRegistration Registration;
            public string Name { get; set; }
            public bool AllowSelfAccess { get { return false; } }
            public bool AllowNeighbourAccess { get { return true; } }
            public bool AllowLowNeighbourAccess { get { return true; } }
            public bool AllowTopAccess { get { return false; } }
            public IEnumerable<ItemTypes.ItemType> GetItemTypesToBindTo()
            {
                // Returns the live key collection of TreeSettings, so it gives every tree type
                // that parsed successfully.
                return Registration.TreeSettings.Keys;
            }
        }
    }
}

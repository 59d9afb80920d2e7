/*
 * Plain data for a guard job's settings: NPC and sleep type, damage with its radius and optional
 * ticks, range, shot cooldown, audio names, items needed per shot and items produced, and hit
 * force.
 */
using ModLoaderInterfaces;
using Monsters;
using Newtonsoft.Json;
using Recipes;
using System.Collections.Generic;
using System.ComponentModel;

namespace Jobs
{
    public struct GuardJobSettingData
    {
        public string npcType;
        public GuardJobSettings.EGuardSleepType sleepType;

        public float damage;
        public int damageRadius;
        public GuardJobSettings.DamageTickData? damageTicks;

        public int range;

        public float cooldownShot;
        public string onShootAudio;
        public string onHitAudio;

        public List<InventoryItemUnresolved> shootRequirements;
        public ItemTypes.ItemTypeDrops onShootResult;

        public float hitForce;

        /// <summary>
        /// DefaultValue marks Any as the default for Newtonsoft settings that honour default
        /// values.
        /// </summary>
        [DefaultValue(MonsterTracker.EMonsterFilter.Any)]
        public MonsterTracker.EMonsterFilter filterType;
    }
}

using NPC;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Monsters
{
    // A monster as the trackers, traps, bombs and players see it.
    public interface IMonster
    {
        NPCID ID { get; }
        NPCType NPCType { get; }
        Welremex.Vector3Int Position { get; }
        Vector3 PositionToAimFor { get; }
        bool IsValid { get; }
        Colony OriginalGoal { get; }
        float CurrentHealth { get; }
        float MovementSpeedMultiplier { get; }
        double LastValidGoalTime { get; }

        // Steps the monster; false when it is gone and must leave the tracker.
        bool Update();
        void OnHit(float damage, Vector3? force, object hitSource = null, ModLoader.OnHitData.EHitSourceType hitSourceType = ModLoader.OnHitData.EHitSourceType.None);
        void OnFreeze(float seconds);
        void SetSpeed(float multiplier);
        JToken GetSaveMiscData();
    }

    // A monster that door-like blockers can be hit by.
    public interface IMonster2 : IMonster
    {
        float DoorHitDamage { get; }
    }

    // Decides when and where monsters spawn (MonsterTracker.MonsterSpawner).
    public interface IMonsterSpawner
    {
        void Update();
        void QueueCheckSiegeMode(BlockEntities.Implementations.BannerTracker.Banner banner);
    }
}

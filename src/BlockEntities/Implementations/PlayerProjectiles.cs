/*
 * Resolves a projectile hit reported by a player, reading the message fields from a ByteReader in
 * a fixed order: held item, hit type, direction, then a type-specific payload. Weapon stats come
 * from a static cache that is filled on first use from the item's client_weapon behaviour. A
 * monster, NPC or connected player takes direct damage. Then, when the weapon has a damage radius,
 * a sphere iterator is passed over the monsters, NPCs and standing players in a box around the hit
 * point.
 */
using System.Collections.Generic;
using BlockEntities.Implementations;
using Monsters;
using NPC;
using Welremex;
using UnityEngine;
using static ModLoader.OnHitData;

namespace BlockEntities.Implementations
{
   public class PlayerProjectiles
    {
        /// <summary>
        /// Keyed by item type index and shared by every call. A miss stores an entry even for items
        /// without weapon stats, so later hits skip the item lookup.
        /// </summary>
        public static readonly System.Collections.Generic.Dictionary<ushort, WeaponData> WeaponDamages = new Dictionary<ushort, WeaponData>();

        public struct WeaponData
        {
            public float Damage;
            public float HitForce;
            public float DamageRadius;
            
            public bool ShowExplosion;
        }

        public enum EWeaponHitType
        {
            NPC = 0,
            Block = 1,
            Player = 2,
        }

        public static void HandleProjectileHit(Players.Player player, ByteReader data)
        {
            var heldItemIndex = data.ReadVariableUShort();
            // Only a weapon in the player's inventory hits.
            if (player.Inventory.GetAmount(heldItemIndex) <= 0)
                return;
            // On a miss the out value is the struct default, so ShowExplosion stays false unless
            // the behaviour sets it.
            if (!WeaponDamages.TryGetValue(heldItemIndex, out WeaponData damage))
            {
                damage.Damage = 0;
                damage.HitForce = 0;
                damage.DamageRadius = 0;
                if (ItemTypes.TryGetType(heldItemIndex, out var InstrumentType))
                {
                    if (InstrumentType.HasBehaviour("client_weapon", out var bb))
                    {
                        damage.Damage = bb.GetAsOrDefault("damage", 0f);
                        damage.HitForce = bb.GetAsOrDefault("hitForce", 0f);
                        damage.DamageRadius = bb.GetAsOrDefault("damageRadius", 0f);
                        damage.ShowExplosion = bb.GetAsOrDefault("showExplosion", false);
                    }
                }
                // Zero stats are cached too: such an item deals no damage, and its radius of zero
                // skips the splash.
                WeaponDamages[heldItemIndex] = damage;
            }
            // These reads must follow the sender's byte order, since every later read depends on
            // the earlier ones.
            var hitType = (EWeaponHitType)data.ReadVariableInt();
            // Each signed byte is scaled by 1/127, so a component of 127 becomes 1 and -64 becomes
            // about -0.5.
            var hitDirection = new Vector3Byte(data.ReadS8(), data.ReadS8(), data.ReadS8()).Vector * (1f / sbyte.MaxValue);

            Vector3 hitPos;
            switch(hitType)
            {
                case EWeaponHitType.NPC:
                    Vector3? hitForce = null;
                    // A force of zero passes null, meaning no knockback. With a force of 10 and a
                    // direction of (1,0,0), the push is (10,0,0).
                    if (damage.HitForce != 0) hitForce = damage.HitForce * hitDirection;
                    var npcId = new NPC.NPCID(data.ReadVariableInt());
                    // The id is tried as a monster before it is tried as an NPC. An unknown id
                    // returns early, so no splash is applied.
                    if (MonsterTracker.TryGetMonsterByID(npcId, out var monster))
                    {
                        hitPos = monster.PositionToAimFor;
                        monster.OnHit(damage.Damage, hitForce, player, EHitSourceType.PlayerProjectile);
                    }
                    else if (NPCTracker.TryGetNPC(npcId, out var npc))
                    {
                        hitPos = npc.Position.Vector + new Vector3(0, 1, 0);
                        npc.OnHit(damage.Damage, hitForce, player, EHitSourceType.PlayerProjectile);
                    }
                    else 
                        return;
                    break;
                case EWeaponHitType.Block:
                    // A block hit deals no direct damage and only supplies the centre for the
                    // splash.
                    hitPos = data.ReadVector3Single();
                    break;
                case EWeaponHitType.Player:
                    var playerId = new Players.PlayerIDShort(data.ReadVariableInt());
                    // An unknown or not-ready player ends handling, so no splash is applied.
                    if (Players.TryGetPlayer(playerId, out var hitPlayer) && hitPlayer.IsConnectionReady)
                    {
                        Players.TakeHit(hitPlayer, damage.Damage, player, ModLoader.OnHitData.EHitSourceType.PlayerProjectile);
                        hitPos = hitPlayer.PositionStanding + new Vector3(0, 1, 0);
                    }else
                        return;
                    break;
                default: 
                    Log.WriteWarning($"Unhandled projectile type: {hitType} from player {player.Name}");
                    return;
            }

            if (damage.DamageRadius > 0)
            {
                var explosionIterator = new BombTracker.BombEntity.ExplosionIteratorSphere
                {
                    Center = hitPos,
                    DamageCenterNPC = damage.Damage,
                    DamageCenterPlayer = damage.Damage,
                    Force = damage.HitForce,
                    RadiusSqrd = damage.DamageRadius * damage.DamageRadius,
                    Source = player
                };
                // The box spans one radius on each axis. A hit at (10,5,10) with radius 3 gives
                // corners near (7,2,7) and (13,8,13).
                var min = new Welremex.Vector3Int(hitPos - damage.DamageRadius * Vector3.one);
                var max = new Welremex.Vector3Int(hitPos + damage.DamageRadius * Vector3.one);
                MonsterTracker.IterateMonsters(min, max, ref explosionIterator);
                NPCTracker.IterateNPCs(min, max, ref explosionIterator);
                Players.IteratePlayersStanding(min, max, ref explosionIterator);

                // The effect strength is 0.3 times the force, and its last argument is 0.15 times
                // the radius. A force of 10 gives 3, and a radius of 4 gives 0.6.
                if (damage.ShowExplosion) ServerManager.SendExplosionEffect(hitPos, damage.HitForce * 0.3f, damage.DamageRadius, 1.5f, damage.DamageRadius * 0.15f);
            }
        }
    }
}

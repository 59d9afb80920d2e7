/*
 * Block entity told when a monster is blocked moving between positions; it may change the
 * monster's cooldown and reports whether the blocker cleared.
 */
using Monsters;
using Welremex;

namespace BlockEntities
{
    public interface IBlockEntityMonsterBlocker : IBlockEntity
    {
        void OnMonsterBlocked(
            Vector3Int oldPosition, 
            Vector3Int newPosition, 
            IMonster2 monster, 
            ref float monsterCooldownSeconds, 
            out bool blockerCleared);
    }
}

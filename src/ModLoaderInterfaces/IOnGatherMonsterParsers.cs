using System;
using System.Collections.Generic;

namespace ModLoaderInterfaces
{
    /// <summary>Called to gather the parsers that rebuild saved monsters per NPC type.</summary>
    public interface IOnGatherMonsterParsers : IModCallbackConsumer
    {
        void OnGatherMonsterParsers(Dictionary<NPC.NPCType, Func<Saving.WorldDB.MonsterData, Monsters.IMonster>> parsers);
    }
}

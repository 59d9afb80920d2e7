/*
 * Target tree for the job, holding the tree block and where the NPC stands, plus a default,
 * searching or found state.
 */
using BlockEntities;
using Jobs.Implementations;
using NPC;
using Welremex;
using Welremex.JSON;
using Recipes;

namespace Jobs.Implementations.Wisteria {
    public struct TargetTree
    {
        public Vector3Int BlockPosition;
        public Vector3Int StandPosition;
    }

    public enum ETarget
    {
        Default,
        Searching,
        Found
    }
}

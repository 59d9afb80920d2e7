/*
 * Supplies the do-nothing defaults for NPC goals and the path-result codes they share. Derived
 * goals override only the hooks they need. HandleStartNotFound is the shared recovery step that
 * pathing actions call when their start position was unusable.
 */
using AI;
using BlockTypes;
using Jobs;
using NPC;
using Welremex;
using Shared;
using Unity.Mathematics;

namespace NPC
{
    public abstract class GoalBase : INPCGoal
    {
        /// <summary>
        /// Result slot shared between a goal's update and its queued pathing action. None means
        /// nothing is pending and IsQueued means a request is outstanding; the other values are
        /// outcomes that the action writes for the next update to consume.
        /// </summary>
        public enum EPathResult : byte
        {
            None,
            WaitUnloaded,
            AdjustPosition,
            NotFoundViaNavMesh,
            NotFoundPath,
            Success,
            IsQueued
        }
        
        public virtual void GetTransformData(ref Vector3Int position, ref UnityEngine.Vector2 directionXZ, ref UnityEngine.Vector3? positionFull, ref UnityEngine.Quaternion? rotationFull)
        {
            
        }
        
        public virtual void OnJobChange(NPCBase npc) {}
        public virtual void Clear()
        {
            
        }
        public virtual void OnNPCUpdate(NPCBase npc)
        {
            
        }
        public virtual void Setup(NPCBase npc)
        {
            
        }
        public virtual bool TryGetGoalLocationDebug(out Vector3Int goalLocation)
        {
            goalLocation = new Vector3Int();
            return false;
        }
        public virtual ENPCGoalState GetState(NPCBase npc)
        {
            return ENPCGoalState.Okay;
        }


        public virtual bool AllowGoalChange<T>() where T : INPCGoal
        {
            return true;
        }
        
        /// <summary>
        /// Sorts out a failed start in three ways. An unloaded start chunk gives WaitUnloaded. A
        /// standable spot in the start chunk or its direct neighbours gives AdjustPosition and
        /// overwrites the start with that spot. Anything else gives NotFoundPath.
        /// </summary>
        public static void HandleStartNotFound(ref PathingManager.PathingContext context, ref Vector3Int pathingThreadPathStart, ref EPathResult pathingThreadResult)
        {
            if (!context.NavWorld.HasLoaded((int3)pathingThreadPathStart.ToChunk()))
            {
                pathingThreadResult = EPathResult.WaitUnloaded;
            }
            else
            {
                if (context.NavWorld.TryGetClosestAIPosition(pathingThreadPathStart,
                        NavWorld.EAIClosestPositionSearchType.ChunkAndDirectNeighbours, out var standablePosition))
                {
                    pathingThreadResult = EPathResult.AdjustPosition;
                    pathingThreadPathStart = standablePosition;
                }
                else
                {
                    pathingThreadResult = EPathResult.NotFoundPath;
                }
            }
        }
    }
}

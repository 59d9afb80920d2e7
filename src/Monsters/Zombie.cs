/*
 * Runs one server-side monster that walks voxel by voxel toward a colony banner, a nearby NPC or
 * player, or a random wander point, and hits its target on arrival. Update acts only once the
 * nextUpdate cooldown has passed. It then either keeps the current ZombieDecision and calls Do,
 * which queues a ZombieMoveValidJob to check the next path step, or calls ReconsiderDecision,
 * which queues a ZombieGoalFindingJob to look for a better goal. Each job works out its result in
 * its pathing-thread method and stores it in its own fields; its ApplyResult then writes the
 * zombie's decision, position and cooldown. The decision struct is held in a field and changed in
 * place by Do and by both jobs, so a reset made during a call is seen by the caller. Clients hear
 * of movement through SendUpdate and of the end of the monster through a ragdoll or a removal
 * message.
 */
using static NetworkWrapper;
using Callbacks = ModLoader.Callbacks;
using System.Collections.Generic;
using NPC;
using Welremex;
using Welremex.Collections;
using AI;
using BlockEntities;
using BlockEntities.Implementations;
using static ModLoader;
using Newtonsoft.Json.Linq;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Profiling;
using Random = Welremex.Random;
using Vector3Int = Welremex.Vector3Int;

namespace Monsters
{
    /// <summary>
    /// Its state is changed both by Update and by the ApplyResult methods of the two pooled job
    /// classes below, so all three share the decision, position and nextUpdate fields.
    /// </summary>
    public class Zombie : IMonster2
    {
        /// <summary>
        /// SendUpdate sets nextSend to now plus this many seconds, so Update resends the basic
        /// state at least this often even while the zombie stands still.
        /// </summary>
        public static double   MaxTimeBetweenUpdateSends = 4.0;
        /// <summary>
        /// A banner decision with less path cost left than this is kept by ReconsiderDecision
        /// without starting a new goal search.
        /// </summary>
        public static int      MinPathCostToReconsiderBanner = 35;
        /// <summary>
        /// An NPC decision with less path cost left than this is kept, as long as the NPC has not
        /// moved too far from the path's end (see IsMovingTargetPathOkay).
        /// </summary>
        public static int      MinPathCostToReconsiderNPC = 46;
        /// <summary>
        /// Caps the NPC search radius in ZombieGoalFindingJob.Setup, which takes the smaller of
        /// this and the rounded-up path cost budget.
        /// </summary>
        public static int      MaxRadiusToNPCToConsider = 31;
        /// <summary>
        /// When a valid decision is reconsidered, the search budget is the smaller of half the
        /// remaining path cost and this value: 150 left gives 75, and 300 left gives 100.
        /// </summary>
        public static int      MaxPathCostToAlternativeGoal = 100;
        /// <summary>
        /// Squared distance, so players within 20 blocks qualify; Setup also caps it by the squared
        /// budget, so a budget of 10 only allows players within 10 blocks.
        /// </summary>
        public static float    MaxSqrdRadiusToPlayerToConsider = 20f * 20f;
        
        /// <summary>
        /// Damage the zombie takes on each punch it lands on an NPC, applied to the zombie before
        /// the NPC is hit.
        /// </summary>
        private const float    NPCReturnPunchDamage = 15f;

        /// <summary>
        /// Result of TrySetMovedPosition; ZombieMoveValidJob.ApplyResult treats SamePosition like
        /// Moved and passes Blocked to OnBlockedMoveTo.
        /// </summary>
        public enum ETrySetMovedPositionResult
        {
            Moved,
            Blocked,
            SamePosition
        }

        /// <summary>
        /// QueuedPathingAction means a goal search job is now pending, so Update does nothing more
        /// this tick; Continue means Update goes on with whatever decision is current.
        /// </summary>
        public enum EReconsiderDecisionResult
        {
            QueuedPathingAction,
            Continue
        }

        /// <summary>
        /// Invalid is the default value, so a default ZombieDecision is never IsValid and always
        /// leads to a new goal search.
        /// </summary>
        public enum EZombieGoal
        {
            Invalid,
            Banner,
            NPC,
            Player,
            IdleWander,
        }

        /// <summary>
        /// The zombie's current plan: a path, how far along it the zombie is, and which target it
        /// serves. Because Update calls Do on the zombie's own field, any reassignment of
        /// zombie.decision made during Do, for example by OnRagdoll, is visible through this inside
        /// Do.
        /// </summary>
        public struct ZombieDecision
        {
            /// <summary>
            /// Update handles these as follows: MoveJobSpawned returns at once, Discard removes the
            /// zombie, ResetDecision clears the path and installs a default decision, and Continue
            /// falls through to the send check.
            /// </summary>
            public enum EDecisionResult
            {
                Continue,
                ResetDecision,
                Discard,
                MoveJobSpawned
            }

            public EZombieGoal    goal;

            /// <summary>
            /// Index into path.pathPrecise of the voxel the zombie stands on; ZombieMoveValidJob
            /// moves to index + 1 and writes the new index back here.
            /// </summary>
            public int            pathIndex;
            public Path           path;
            /// <summary>
            /// Starts at the path's total MovementCost and drops by the block movement cost of each
            /// step taken, so it estimates the cost still to walk.
            /// </summary>
            public float          pathCostLeft;

            public NPCBase        goalNPC;
            public Players.Player goalPlayer;

            /// <summary>
            /// Compared with decisionInterval in ShouldReconsider; a value whose Milliseconds is
            /// zero (the default decision) turns the timer check off.
            /// </summary>
            public ServerTimeStamp lastDecisionTime;
            public ushort          decisionInterval;

            /// <summary>
            /// The path must not be null, since its MovementCost is read here. Clearing to default
            /// first leaves pathIndex, goalNPC and goalPlayer empty before the chaining
            /// constructors set a target.
            /// </summary>
            public ZombieDecision(Path path, EZombieGoal goal)
            {
                this = default(ZombieDecision);
                this.path         = path;
                this.goal         = goal;
                this.pathCostLeft = path.MovementCost;
                lastDecisionTime  = ServerTimeStamp.Now;
                // Random interval between the two server settings; for chasing a player or NPC it
                // is divided by three, so an interval of 3000 becomes 1000 and moving targets are
                // re-checked three times as often.
                decisionInterval  = (ushort)Random.Next(
                    ServerManager.ServerSettings.Zombies.ReconsiderDecisionTimeMinimum,
                    ServerManager.ServerSettings.Zombies.ReconsiderDecisionTimeMaximum);
                if (goal == EZombieGoal.Player || goal == EZombieGoal.NPC)
                {
                    decisionInterval /= 3;
                }
            }

            /// <summary>
            /// Chains to the main constructor with the NPC goal, so the shortened interval already
            /// applies before the target is stored.
            /// </summary>
            public ZombieDecision(NPCBase goalNPC, Path path) : this(path, EZombieGoal.NPC)
            {
                this.goalNPC = goalNPC;
            }

            public ZombieDecision(Players.Player goalPlayer, Path path) : this(path, EZombieGoal.Player)
            {
                this.goalPlayer = goalPlayer;
            }

            public Players.Player GoalPlayer
            {
                get
                {
                    return goalPlayer;
                }
            }

            public EZombieGoal GoalType
            {
                get
                {
                    return goal;
                }
            }

            /// <summary>
            /// Returns invalidPos when there is no path, which is the case for a default or cleared
            /// decision.
            /// </summary>
            public Vector3Int GoalLocation
            {
                get
                {
                    if (path != null)
                    {
                        return path.Goal;
                    }

                    return Vector3Int.invalidPos;
                }
            }

            /// <summary>
            /// An invalid decision reports a huge cost so it never passes the "close enough to
            /// keep" thresholds; some callers read the raw pathCostLeft field instead.
            /// </summary>
            public float PathCostLeft
            {
                get
                {
                    if (!IsValid)
                    {
                        return 2000000000f;
                    }

                    return pathCostLeft;
                }
            }

            /// <summary>
            /// The timer check comes first and ends it; after that each goal type checks only
            /// whether its target and path still exist, so for Invalid goals the answer is false.
            /// </summary>
            public bool ShouldReconsider
            {
                get
                {
                    bool durationViolation = 
                        (lastDecisionTime.Milliseconds != 0L) && 
                        (lastDecisionTime.TimeSinceThis > decisionInterval);
                    if (durationViolation)
                    {
                        return true;
                    }

                    switch (goal)
                    {
                        case EZombieGoal.NPC:
                            return goalNPC == null || !goalNPC.IsValid || path == null;
                        case EZombieGoal.Player:
                            // Unlike IsValid, a player with no health also triggers reconsidering
                            // here, even though the decision itself stays valid.
                            return goalPlayer == null || !goalPlayer.IsConnectionReady || goalPlayer.Health <= 0f || path == null;
                        case EZombieGoal.Banner:
                        case EZombieGoal.IdleWander:
                            return path == null;
                        default:
                            return durationViolation;
                    }
                }
            }

            /// <summary>
            /// Every goal type needs a path; NPC and Player goals also need their target object to
            /// exist and still be valid or connected.
            /// </summary>
            public bool IsValid
            {
                get
                {
                    switch (goal)
                    {
                        case EZombieGoal.Banner:
                        case EZombieGoal.IdleWander:
                            return path != null;
                        case EZombieGoal.NPC:
                            return path != null && goalNPC != null && goalNPC.IsValid;
                        case EZombieGoal.Player:
                            return path != null && goalPlayer != null && goalPlayer.IsConnectionReady;
                        default:
                            return false;
                    }
                }
            }

            /// <summary>
            /// Hands the path back to the shared Path pool and drops the reference, so the path
            /// object must not be used through this decision afterward.
            /// </summary>
            public void Clear()
            {
                AI.Path.Return(path);
                path = null;
            }

            /// <summary>
            /// Only restarts the reconsider timer; the goal and path stay as they are.
            /// </summary>
            public void Reconsidered()
            {
                lastDecisionTime = ServerTimeStamp.Now;
            }

            public bool IsGoingTo(NPCBase npc)
            {
                return goalNPC == npc;
            }

            public bool IsGoingTo(Players.Player player)
            {
                return goalPlayer == player;
            }

            /// <summary>
            /// The path must not be null. The exact voxel is checked against the target before the
            /// end-of-path test, so reaching the target wins over running out of path; with 5
            /// positions, index 4 is the end.
            /// </summary>
            public EDecisionResult Do(Zombie zombie)
            {
                bool atEndOfPath = pathIndex >= path.Count - 1;

                switch (goal)
                {
                    case EZombieGoal.NPC:
                        if (zombie.position == goalNPC.Position)
                        {
                            return OnReachedNPC(zombie);
                        }
                        else if (atEndOfPath)
                        {
                            return EDecisionResult.ResetDecision;
                        }
                        break;

                    case EZombieGoal.Player:
                        if (zombie.position == goalPlayer.PositionVoxelStanding)
                        {
                            return OnReachedPlayer(zombie);
                        }
                        else if (atEndOfPath)
                        {
                            return EDecisionResult.ResetDecision;
                        }
                        break;

                    case EZombieGoal.Banner:
                        if (zombie.position == GoalLocation)
                        {
                            return OnReachedBanner(zombie);
                        }
                        else if (atEndOfPath)
                        {
                            return EDecisionResult.ResetDecision;
                        }
                        break;
                        
                    // Wandering has no target, so the only thing checked is whether the path is
                    // used up.
                    case EZombieGoal.IdleWander:
                        if (atEndOfPath)
                        {
                            return EDecisionResult.ResetDecision;
                        }
                        break;
                }

                // Setup only stores the zombie; the next step is chosen and checked later in
                // PathingThreadAction, and the job is also added to MonsterTracker.ZombieMoveJobs.
                var job = ZombieMoveValidJob.Get();
                job.Setup(zombie);
                ServerManager.PathingManager.QueueAction(job);
                MonsterTracker.ZombieMoveJobs.Add(job);
                return EDecisionResult.MoveJobSpawned;
            }

            /// <summary>
            /// Zombie reached it's target NPC
            /// </summary>
            private EDecisionResult OnReachedNPC(Zombie zombie)
            {
                // The randomised cooldown is 0.8 to 1.2 times the punch cooldown in seconds, so
                // 1000 ms gives 0.8 to 1.2 s. It is set before the validity check, so a reset also
                // waits.
                zombie.SetCooldown(Random.NextFloat(0.8f, 1.2f) * zombie.monsterSettings.punchCooldownMS * 0.001f);

                if (!goalNPC.IsValid)
                {
                    goalNPC = null;
                    return EDecisionResult.ResetDecision;
                }

                // The zombie takes its return damage first. If that kills it, OnRagdoll replaces
                // zombie.decision with a default one, and since Do runs on that field, IsValid
                // below turns false and the zombie is discarded.
                zombie.OnHit(NPCReturnPunchDamage, goalNPC, OnHitData.EHitSourceType.MonsterReturnAttack);
                if (!IsValid)
                {
                    return EDecisionResult.Discard;
                }

                // The punch sound is played only once the zombie has survived the return damage.
                AudioManager.SendAudio(zombie.Position.Vector, "punch");

                goalNPC.OnHit(zombie.monsterSettings.punchDamage, zombie, OnHitData.EHitSourceType.MonsterHit);
                // Dropping a dead NPC makes the NPC case of ShouldReconsider true, so the next
                // Update searches for a new goal.
                if (!goalNPC.IsValid)
                {
                    goalNPC = null;
                }

                return EDecisionResult.Continue;
            }

            /// <summary>
            /// Zombie reached it's target player
            /// </summary>
            private EDecisionResult OnReachedPlayer(Zombie zombie)
            {
                // A dead player is dropped and the decision reset instead of being hit again.
                if (goalPlayer.Health <= 0f)
                {
                    goalPlayer = null;
                    return EDecisionResult.ResetDecision;
                }

                if (goalPlayer.PositionVoxelStanding == zombie.position)
                {
                    // Unlike NPC and banner hits, this cooldown is not randomised.
                    zombie.SetCooldown(zombie.monsterSettings.punchCooldownMS * 0.001);
                    Players.TakeHit(goalPlayer, zombie.monsterSettings.punchDamage, zombie, OnHitData.EHitSourceType.Monster);
                    AudioManager.SendAudio(zombie.Position.Vector, "punch");

                    // Knockback points from the zombie to the player. PunchHeight is added to y
                    // after normalising: a player one block east at the same height gives (1,
                    // PunchHeight, 0) before scaling by PunchForce.
                    Vector3 direction = goalPlayer.PositionStanding - zombie.Position.Vector;
                    direction = direction.normalized;
                    direction.y += ServerManager.ServerSettings.Zombies.PunchHeight;
                    ServerManager.SendForce(goalPlayer, direction * ServerManager.ServerSettings.Zombies.PunchForce);
                    return EDecisionResult.Continue;
                }
                else
                {
                    // Nulling the path makes the decision invalid, so Update starts a new search.
                    path = null;
                    pathIndex = 0;
                    return EDecisionResult.ResetDecision;
                }
            }

            /// <summary>
            /// Zombie reached it's target banner
            /// </summary>
            private EDecisionResult OnReachedBanner(Zombie zombie)
            {
                // The banner may have been moved or removed since the path was planned; if so the
                // zombie looks for a new goal.
                if (!zombie.originalGoal.Banners.ContainsPosition(GoalLocation))
                {
                    return EDecisionResult.ResetDecision;
                }

                zombie.SetCooldown(Random.NextFloat(0.8f, 1.2f) * zombie.monsterSettings.punchCooldownMS * 0.001);

                // A colony with no followers makes the zombie leave quietly without a ragdoll.
                // Otherwise the colony takes a hit, and if TakeMonsterHit reports true the zombie
                // dies after the punch.
                if (zombie.originalGoal.FollowerCount > 0)
                {
                    bool shouldStop = zombie.originalGoal.TakeMonsterHit(ServerTimeStamp.Now, zombie.monsterSettings.punchCooldownMS * 25);
                    AudioManager.SendAudio(zombie.Position.Vector, "punch");

                    if (shouldStop)
                    {
                        zombie.OnRagdoll();
                        return EDecisionResult.Discard;
                    }
                    else
                    {
                        return EDecisionResult.Continue;
                    }
                }
                else
                {
                    return EDecisionResult.Discard;
                }
            }
        }

        protected NPC.NPCID    id;
        protected NPC.NPCType  type;
        public NPCTypeMonsterSettings monsterSettings;
        /// <summary>
        /// Chunk the zombie was last recorded in; TrySetMovedPosition compares against it to move
        /// the zombie between MonsterTracker chunk lists.
        /// </summary>
        protected Vector3Int   lastChunkPosition;

        protected ZombieDecision decision;

        public virtual float CurrentHealth { get; set; }

        /// <summary>
        /// Cleared by OnRagdoll and OnDiscard; both use it so their messages and callbacks happen
        /// only once.
        /// </summary>
        protected bool         isValid = true;

        protected Colony originalGoal;

        /// <summary>
        /// Time on the ServerTime.SecondsSinceStart clock before which Update takes no action; set
        /// through SetCooldown and OnFreeze.
        /// </summary>
        protected double       nextUpdate;
        /// <summary>
        /// Time on the Welremex.Time frame clock after which Update sends a basic state update.
        /// </summary>
        protected double       nextSend;
        /// <summary>
        /// In TimeCycle.TotalHours. It is refreshed whenever a banner, NPC or player goal is taken
        /// or a search ends in Reconsidered; Update kills non-banner zombies after 20 hours without
        /// a refresh.
        /// </summary>
        protected double       lastValidGoalTime;

        protected Vector3Int   position;
        protected Vector3      direction;
        protected NPCSpeed     speed;

        public double LastValidGoalTime
        {
            get
            {
                return lastValidGoalTime;
            }
        }

        public NPCType NPCType
        {
            get
            {
                return type;
            }
        }
        public Vector3Int Position
        {
            get
            {
                return position;
            }
        }
        public NPC.NPCID ID
        {
            get
            {
                return id;
            }
        }
        public virtual float TotalHealth
        {
            get
            {
                return monsterSettings.initialHealth;
            }
        }
        /// <summary>
        /// Aims one block above the standing voxel.
        /// </summary>
        public virtual Vector3 PositionToAimFor
        {
            get
            {
                return position.Add(0, 1, 0).Vector;
            }
        }
        public virtual Vector3 Direction
        {
            get
            {
                return direction;
            }
        }
        public virtual bool IsValid
        {
            get
            {
                return isValid;
            }
            set
            {
                isValid = value;
            }
        }
        public virtual Colony OriginalGoal
        {
            get
            {
                return originalGoal;
            }
        }
        public virtual float MovementSpeed
        {
            get
            {
                return this.speed.Speed;
            }
        }
        public virtual float MovementSpeedMultiplier
        {
            get
            {
                return this.speed.Multiplier;
            }
        }

        /// <summary>
        /// The zombie starts on the given path toward a banner of originalGoal, standing at the
        /// path's start. nextUpdate is left at zero, so the first Update acts at once. If the type
        /// has no monster settings, health and speed keep their default values.
        /// </summary>
        public Zombie(NPC.NPCType type, Path path, Colony originalGoal)
        {
            this.type         = type;
            this.originalGoal = originalGoal;
            this.decision     = new ZombieDecision(path, EZombieGoal.Banner);
            this.id           = NPC.NPCID.GenerateID();
            this.position     = path.Start;
            this.direction    = Vector3.forward;
            this.lastChunkPosition = path.Start.ToChunk();
            this.lastValidGoalTime = TimeCycle.TotalHours;
            
            if (type.TryGetSettings<NPCTypeMonsterSettings>(out monsterSettings))
            {
                this.CurrentHealth = monsterSettings.initialHealth;
                this.speed = new NPCSpeed(1f, monsterSettings.movementSpeed);
            }
        }

        /// <summary>
        /// Restores a saved monster. A GoalColonyID of zero or less means no colony, and the empty
        /// decision makes the first Update start a goal search.
        /// </summary>
        public Zombie(Saving.WorldDB.MonsterData data)
        {
            type               = new NPC.NPCType(data.NpcType);
            originalGoal       = data.GoalColonyID > 0 ? ServerManager.ColonyTracker.Get(new ColonyID(data.GoalColonyID)) : null;
            id                 = new NPC.NPCID(data.NpcID);
            decision           = new ZombieDecision();
            position           = new Welremex.Vector3Int(data.PosX, data.PosY, data.PosZ);
            direction          = Vector3.forward;
            lastChunkPosition  = position.ToChunk();
            lastValidGoalTime  = data.LastValidGoalTime;
            this.CurrentHealth = data.Health;

            type.TryGetSettings<NPCTypeMonsterSettings>(out monsterSettings);
            // Saved health above the type's initial health is cut down to it.
            this.CurrentHealth = Math.Min(this.CurrentHealth, monsterSettings.initialHealth);
            
            // Reads back the multiplier written by GetSaveMiscData; when it is missing the default
            // of 1 applies.
            if (data.Misc is JObject misc && misc.ContainsKey("speedMulti"))
            {
                this.speed = new NPCSpeed(misc.Value<float>("speedMulti"), monsterSettings.movementSpeed);
            }
            else
            {
                this.speed = new NPCSpeed(1f, monsterSettings.movementSpeed);
            }

            // Delays the first action by up to one step's duration, since 1/movementSpeed is the
            // time to move one block: a speed of 2 gives 0 to 0.5 s, which spreads loaded zombies
            // over different ticks.
            nextUpdate = ServerTime.SecondsSinceStart + Random.NextFloat(0f, 1f / monsterSettings.movementSpeed);
        }

        public float DoorHitDamage
        {
            get
            {
                return monsterSettings.doorHitDamage;
            }
        }
        public float DoorHitCooldownSeconds
        {
            get
            {
                return monsterSettings.doorHitCooldown;
            }
        }

        /// <summary>
        /// Keeps the type's base speed and replaces only the multiplier, which GetSaveMiscData then
        /// saves when it differs from 1.
        /// </summary>
        public void SetSpeed(float multiplier)
        {
            this.speed = new NPCSpeed(multiplier, monsterSettings.movementSpeed);
        }

        public void InternalSetID(NPC.NPCID ID)
        {
            this.id = ID;
        }

        public virtual void OnHit(float damage, object hitSource = null, OnHitData.EHitSourceType hitSourceType = OnHitData.EHitSourceType.None)
        {
            OnHit(damage, null, hitSource, hitSourceType);
        }
        
        /// <summary>
        /// Callbacks may change ResultDamage and HitForce before they are applied. A negative
        /// result heals; it is refused when health would go above twice the initial health, for
        /// example initial 100, current 150 and result -60 gives 210, which is over 200. The pooled
        /// data is returned in finally on every path.
        /// </summary>
        public virtual void OnHit(float damage, Vector3? force, object hitSource = null, OnHitData.EHitSourceType hitSourceType = OnHitData.EHitSourceType.None)
        {
            var onHitData = OnHitData.ObjectPool.Get();
            try
            {
                onHitData.HitDamage = damage;
                onHitData.HitSourceType = hitSourceType;
                onHitData.HitSourceObject = hitSource;
                onHitData.ResultDamage = damage;
                onHitData.HitForce = force;

                Callbacks.OnMonsterHit.Invoke(this, onHitData);

                if (onHitData.ResultDamage < 0f && CurrentHealth - onHitData.ResultDamage > monsterSettings.initialHealth * 2f)
                {
                    Log.WriteWarning($"Healing monster for {onHitData.ResultDamage} dmg? SourceType = {hitSourceType}. Likely undesired behaviour");
                    return;
                }
                CurrentHealth -= onHitData.ResultDamage;
                force = onHitData.HitForce;
            }
            finally
            {
                OnHitData.ObjectPool.Return(onHitData);
            }

            // At zero or below the zombie dies using the force the callbacks left; otherwise
            // nearby clients within 5 units get the health fraction, such as 40 / 100 = 0.4.
            if (CurrentHealth <= 0f)
            {
                OnRagdoll(force);
            }
            else
            {
                Indicator.SendHealthToAllNear(id, 5f, CurrentHealth / TotalHealth, position);
            }
        }

        public virtual void OnRagdoll()
        {
            OnRagdoll(null);
        }

        /// <summary>
        /// Runs at most once because of the isValid guard: it fires the death callback, cancels
        /// health indicators and sends the ragdoll. The next Update then returns false, and its
        /// OnDiscard sends nothing because isValid is already false.
        /// </summary>
        public virtual void OnRagdoll(Vector3? ragdollForce)
        {
            if(!isValid)
            {
                return;
            }

            Callbacks.OnMonsterDied.Invoke(this);
            Indicator.CancelIndicatorNear(id, position);
            NPCUpdates.SendRagdoll(ID, Position, ragdollForce);
            isValid = false;
            decision = new ZombieDecision();
        }

        /// <summary>
        /// Extends a pending cooldown only while less than one second of it remains. With now at 10
        /// and freeze 2, a nextUpdate of 10.5 becomes 12.5 because that is below 13, while 11.5
        /// stays as it is because 13.5 is not. An expired cooldown becomes now plus seconds.
        /// </summary>
        public virtual void OnFreeze(float seconds)
        {
            double currentSeconds = ServerTime.SecondsSinceStart;
            if (nextUpdate >= currentSeconds)
            {
                double extended = nextUpdate + seconds;
                if (extended < currentSeconds + seconds + 1.0)
                {
                    this.nextUpdate = extended;
                    return; // Only update if we're not jamming (already jammed too much)
                }
            }
            else
            {
                this.nextUpdate = currentSeconds + seconds;
            }
        }

        /// <summary>
        /// Returns false once the zombie is no longer valid and true otherwise.
        /// </summary>
        public virtual bool Update()
        {
            if (!isValid)
            {
                OnDiscard();
                return false;
            }

            // Before the cooldown ends only the send check below runs.
            if (!(ServerTime.SecondsSinceStart < nextUpdate))
            {
                // An invalid decision's path goes back to the pool before the default decision
                // replaces it.
                if (!decision.IsValid)
                {
                    decision.Clear();
                    decision = new ZombieDecision();
                }

                // Short-circuit order matters: a valid decision that is not due is used directly,
                // and otherwise ReconsiderDecision runs. If that queues a search job, this block
                // is skipped until the job's result has been applied.
                if ((decision.IsValid && !decision.ShouldReconsider) || ReconsiderDecision() == EReconsiderDecisionResult.Continue)
                {
                    // Reaching here with no valid decision means the search ended without a goal,
                    // so the zombie dies.
                    if (!decision.IsValid)
                    {
                        OnRagdoll();
                        return false;
                    }

                    // Twenty in-game hours without a valid goal kills a zombie that is not heading
                    // for a banner, for example one that has only wandered since the last refresh.
                    if (TimeCycle.TotalHours - lastValidGoalTime > 20.0 && 
                        decision.goal != EZombieGoal.Banner && 
                        decision.path.HasPositions)
                    {
                        OnRagdoll();
                        return false;
                    }

                    // Continue and unhandled results fall through to the send check; a reset
                    // leaves a default decision for the next Update to replace.
                    switch (decision.Do(this))
                    {
                        case ZombieDecision.EDecisionResult.MoveJobSpawned:
                            return true;
                        
                        case ZombieDecision.EDecisionResult.Discard:
                            OnDiscard();
                            return false;

                        case ZombieDecision.EDecisionResult.ResetDecision:
                            decision.Clear();
                            decision = new ZombieDecision();
                            break;
                    }
                }
            }

            // This uses the frame clock, unlike the ServerTime clock that the cooldown uses.
            if (Welremex.Time.SecondsSinceStartDoubleThisFrame > nextSend)
            {
                SendUpdate();
            }

            return true;
        }

        public virtual void SendUpdate()
        {
            SendUpdate(1f);
        }

        /// <summary>
        /// The client speed is the zombie's own multiplier times the given factor, which the move
        /// job sets to the stepped block's movement speed. Direction is sent as its x and z parts
        /// only.
        /// </summary>
        public virtual void SendUpdate(float speedMultiplier)
        {
            nextSend = Welremex.Time.SecondsSinceStartDoubleThisFrame + MaxTimeBetweenUpdateSends;
            var speed = new NPCSpeed(this.speed.Multiplier * speedMultiplier, this.speed.Speed);
            NPCUpdates.SendBasic(type, ID, speed, Position, new Vector2(direction.x, direction.z));
        }
        
        /// <summary>
        /// Unlike OnRagdoll this sends a removal without the death callback, and only while the
        /// zombie is still valid.
        /// </summary>
        public virtual void OnDiscard()
        {
            if(isValid)
            {
                NPCUpdates.SendRemoval(ID, Position);
                isValid = false;
                decision = new ZombieDecision();
            }
        }

        /// <summary>
        /// Keeps the direction horizontal. A vector whose xz length squared is already within 0.999
        /// to 1.001 is stored unchanged, including any y part. A longer one such as (3, 0, 4), with
        /// 25 squared, becomes (0.6, 0, 0.8), and a near-zero one falls back to forward.
        /// </summary>
        public virtual void SetDirection(Vector3 value)
        {
            float squareMag = value.x * value.x + value.z * value.z;
            if (squareMag >= 0.999f && squareMag <= 1.001f)
            {
                direction = value;
            }
            else if (squareMag > 0.001f)
            {
                var newValue = new Vector3(value.x, 0f, value.z);
                float inverseMagnitude = 1f / math.sqrt(squareMag);
                direction = new Vector3(newValue.x * inverseMagnitude, 0f, newValue.z * inverseMagnitude);
            }
            else
            {
                direction = Vector3.forward;
            }
        }

        /// <summary>
        /// Stored without checks, so callers must pass a unit horizontal vector.
        /// </summary>
        public virtual void SetDirectionNormalized(Vector3 value)
        {
            direction = value;
        }

        /// <summary>
        /// Schedules the next action relative to the current server time, in seconds.
        /// </summary>
        protected void SetCooldown(double cooldown)
        {
            nextUpdate = ServerTime.SecondsSinceStart + cooldown;
        }

        /// <summary>
        /// A blocker that is not an IBlockEntityMonsterBlocker drops the decision and waits 3 s. A
        /// block entity blocker may change the cooldown, which starts at the door hit cooldown, and
        /// may ask for the decision to be dropped so the zombie searches again.
        /// </summary>
        public virtual void OnBlockedMoveTo(Vector3Int oldPosition, Vector3Int newPosition, object blockingObject)
        {
            if (!(blockingObject is IBlockEntityMonsterBlocker entityBlocker))
            {
                decision = new ZombieDecision();
                this.SetCooldown(3.0);
                return;
            }

            float cooldown = DoorHitCooldownSeconds;
            entityBlocker.OnMonsterBlocked(oldPosition, newPosition, this, ref cooldown, out bool iShouldShareMyChill);
            if (iShouldShareMyChill)
            {
                decision = new ZombieDecision();
            }

            SetCooldown(cooldown);
        }

        /// <summary>
        /// Tries to set the move position, returns whether it moved, was blocked or the position is the same
        /// </summary>
        protected ETrySetMovedPositionResult TrySetMovedPosition(Vector3Int newPosition, out object blocker)
        {
            blocker = null;
            // Staying in place skips the position callbacks completely.
            if (newPosition == position)
            {
                return ETrySetMovedPositionResult.SamePosition;
            }

            // Block entity callbacks may veto the move and report the blocking object; on Blocked
            // the position stays unchanged.
            ServerManager.BlockEntityCallbacks.EntityPositionCallbacks.TriggerCallbacks(
                position, 
                newPosition,
                this, 
                out BlockEntities.EntityPositionCallbackManager.EResult result,
                out blocker);

            if (result == BlockEntities.EntityPositionCallbackManager.EResult.Blocked)
            {
                return ETrySetMovedPositionResult.Blocked;
            }

            // Facing uses only the horizontal step: a straight step such as (1, 0, 0) is already
            // unit length, a diagonal (1, 0, 1) times 0.70710677 (1/√2) has length 1, and any
            // other step is normalised.
            Vector3Int delta = newPosition - position;
            delta.y = 0;
            var absDist = math.abs(delta.x) + math.abs(delta.z);
            if (absDist == 1)
            {
                this.SetDirectionNormalized(delta.Vector);
            }
            else if (absDist == 2)
            {
                this.SetDirectionNormalized(delta.Vector * 0.70710677f);
            }
            else
            {
                this.SetDirectionNormalized(delta.Vector.normalized);
            }

            position = newPosition;
            Vector3Int chunkPosition = newPosition.ToChunk();
            // Crossing a chunk border moves the zombie's entry in MonsterTracker; if the chunk it
            // entered is not loaded, the zombie is removed.
            if (chunkPosition != lastChunkPosition)
            {
                MonsterTracker.UpdateMonsterChunk(lastChunkPosition, chunkPosition, ID);
                this.lastChunkPosition = chunkPosition;
                
                if (World.GetChunk(lastChunkPosition) == null)
                {
                    OnDiscard();
                }
            }
            return ETrySetMovedPositionResult.Moved;
        }

        /// <summary>
        /// Keeps the current decision when it is close enough to its goal, otherwise queues a goal
        /// search. Returns Continue when nothing was queued.
        /// </summary>
        protected virtual EReconsiderDecisionResult ReconsiderDecision()
        {
            float pathMaxCost;
            bool decisionIsValid = decision.IsValid;
            if (decisionIsValid)
            {
                switch (decision.GoalType)
                {
                    case EZombieGoal.Banner:
                        if (decision.PathCostLeft < MinPathCostToReconsiderBanner)
                        {
                            decision.Reconsidered();
                            return EReconsiderDecisionResult.Continue;
                        }
                        break;

                    case EZombieGoal.NPC:
                        // NPC targets move, so the decision is kept only when little cost is left
                        // and the NPC is still close to the path's end.
                        if (decision.PathCostLeft < MinPathCostToReconsiderNPC && IsMovingTargetPathOkay(decision.goalNPC.Position))
                        {
                            decision.Reconsidered();
                            return EReconsiderDecisionResult.Continue;
                        }
                        break;

                    case EZombieGoal.Player:
                        Players.Player player = decision.goalPlayer;
                        // A player decision is kept, whatever its cost, while the player's
                        // standing voxel can be stood on and the player has not moved too far from
                        // the path's end.
                        if (PathingManager.TryCanStandAt(player.PositionVoxelStanding, out bool canStand) && canStand &&
                            IsMovingTargetPathOkay(player.PositionVoxelStanding))
                        {
                            decision.Reconsidered();
                            return EReconsiderDecisionResult.Continue;
                        }
                        break;
                }

                // Alternatives must cost at most half of what is left, capped at
                // MaxPathCostToAlternativeGoal.
                pathMaxCost = Math.Min(decision.pathCostLeft / 2f, (float)MaxPathCostToAlternativeGoal);
            }
            else
            {
                // Without a valid decision the search budget is large, so any reachable goal
                // qualifies.
                pathMaxCost = 10000f;
            }

            var job = ZombieGoalFindingJob.Get();
            if (job.Setup(this, pathMaxCost, decisionIsValid))
            {
                MonsterTracker.ZombiePathJobs.Add(job);
                return EReconsiderDecisionResult.QueuedPathingAction;
            }

            // Setup returned false, which it does only when a valid decision has no other
            // candidate; it has already reset the timer, so the unused job goes back to the pool.
            job.Return();
            return EReconsiderDecisionResult.Continue;
        }

        /// <summary>
        /// Decides whether a path planned toward an older target position is still worth following.
        /// </summary>
        protected virtual bool IsMovingTargetPathOkay(Vector3Int newTarget)
        {
            if (decision.GoalLocation == newTarget)
            {
                return true;
            }

            float costLeft = decision.pathCostLeft;
            // With under 3 cost left the zombie is nearly there, so any movement of the target is
            // accepted.
            if (costLeft < 3f)
            {
                return true;
            }

            // The target may have moved less than 20% of the remaining cost: with 40 left, a shift
            // of under 8 blocks keeps the path.
            return (newTarget - decision.GoalLocation).Magnitude < 0.2f * costLeft;
        }

        /// <summary>
        /// Returns null when the multiplier is exactly 1, so nothing extra is saved; the load
        /// constructor reads back "speedMulti".
        /// </summary>
        public virtual JToken GetSaveMiscData()
        {
            if (speed.Multiplier != 1f)
            {
                return new JObject
                {
                    { "speedMulti", speed.Multiplier }
                };
            }

            return null;
        }

        /// <summary>
        /// Checks one step along the zombie's path. PathingThreadAction only fills the job's
        /// fields, and ApplyResult then moves the zombie or drops its decision.
        /// </summary>
        public class ZombieMoveValidJob : PathingManager.IPathingThreadAction
        {
            private static readonly CustomSampler sampler = CustomSampler.Create("ZombieStepIsValid?");

            /// <summary>
            /// Pool of reusable jobs; 256 is only the stack's starting capacity, and Get creates a
            /// new job when the stack is empty.
            /// </summary>
            private static readonly Stack<ZombieMoveValidJob> Pool = new Stack<ZombieMoveValidJob>(256);


            public Zombie zombie;
            /// <summary>
            /// Null means no step was approved, which makes ApplyResult clear the decision.
            /// </summary>
            public Vector3Int? newPosition;
            public int newIndex;
            public float durationToMove;
            public float blockMovementSpeed;
            public float blockMovementCost;

            public static ZombieMoveValidJob Get()
            {
                if (Pool.Count > 0)
                {
                    return Pool.Pop();
                }

                return new ZombieMoveValidJob();
            }

            public void Return()
            {
                // Reset must clear newPosition, since a reused job with a stale position would
                // move its next zombie.
                Reset();
                Pool.Push(this);
            }
            
            public void Setup(Zombie zombie)
            {
                this.zombie = zombie;
            }

            public void Reset()
            {
                zombie = null;
                this.newPosition = null;
            }

            public void PathingThreadAction(PathingManager.PathingContext context)
            {
                // For an invalid zombie newPosition stays null.
                if (!zombie.IsValid)
                {
                    return;
                }

                ref StructList<Vector3Int> positions = ref zombie.decision.path.pathPrecise;
                // Only the next index is tried; when it falls past the end of the path nothing is
                // approved.
                int nextIndex = zombie.decision.pathIndex + 1;
                if (nextIndex >= 0 && nextIndex < positions.Count)
                {
                    var pos = positions[nextIndex];
                    var currentPos = zombie.Position;
                    // Both ordinary moves and teleport moves are accepted, and the pathing impact
                    // of the target block sets the step's cost and speed.
                    var validPath = PathingManager.CanMove(ref context, currentPos, pos, out ItemTypes.PathingImpactValue result);
                    if (validPath == PathingManager.ECanMoveResult.Yes ||
                        validPath == PathingManager.ECanMoveResult.YesTeleport)
                    {
                        this.newPosition = pos;
                        this.newIndex = nextIndex;
                        this.blockMovementCost = PathFinder.PathingSettings.DefaultMonster.movementCosts.GetMovementCost(result);
                        var diff = pos - currentPos;
                        float distance = diff.Vector.magnitude;
                        this.blockMovementSpeed = PathFinder.PathingSettings.DefaultMonster.movementSpeeds.GetMovementSpeed(result);
                        // Step time is distance divided by the zombie's speed times the block
                        // speed factor: a straight step of 1 at speed 2 on a 0.5 block takes 1 s,
                        // and a diagonal step is √2 long.
                        this.durationToMove = distance / (zombie.MovementSpeed * blockMovementSpeed);
                    }
                }
            }

            public void ApplyResult()
            {
                // On success the cost and index advance together and the step duration becomes the
                // cooldown. TrySetMovedPosition may have discarded the zombie after it entered an
                // unloaded chunk, hence the IsValid check before sending.
                if (this.newPosition != null)
                {
                    ETrySetMovedPositionResult moveResult = zombie.TrySetMovedPosition(this.newPosition.Value, out object blocker);
                    if (moveResult == ETrySetMovedPositionResult.Moved || 
                        moveResult == ETrySetMovedPositionResult.SamePosition)
                    {
                        zombie.decision.pathCostLeft -= blockMovementCost;
                        zombie.decision.pathIndex = newIndex;
                        if (zombie.IsValid) zombie.SendUpdate(blockMovementSpeed);
                        zombie.SetCooldown(durationToMove);
                        return;
                    }
                    
                    if (moveResult == ETrySetMovedPositionResult.Blocked)
                    {
                        // Blocked steps leave pathIndex unchanged, so after the blocker's cooldown
                        // the same step is tried again.
                        zombie.OnBlockedMoveTo(zombie.position, newPosition.Value, blocker);
                        return;
                    }
                    
                    Log.WriteWarning($"Unhandled ETrySetMovedPositionResult: {moveResult}");
                    return;
                }

                // No approved step: the path goes back to the pool and the next Update starts a
                // goal search.
                zombie.decision.Clear();
                zombie.decision = new ZombieDecision();
            }
        }

        /// <summary>
        /// Gathers candidate goals in Setup, then in the pathing step tries them in order of
        /// estimated distance and keeps the cheapest path found. ApplyResult installs that path as
        /// the zombie's new decision.
        /// </summary>
        public class ZombieGoalFindingJob : PathingManager.IPathingThreadActionFlowfield
        {
            /// <summary>
            /// None means no result is pending. Fail and Reconsidered are only search outcomes and
            /// are never added as candidates.
            /// </summary>
            public enum EGoalType : byte 
            {
                None, 
                Player, 
                Banner, 
                NPC, 
                IdleWander, 
                Fail, 
                Reconsidered 
            }

            public struct PathingGoal
            {
                public object Goal;
                public Vector3Int GoalLocation;
                public EGoalType GoalType;
            }

            private static readonly CustomSampler samplerZombieGoalFinding = CustomSampler.Create("ZombieGoalFinding");
            private static readonly CustomSampler samplerZombieGoalMiscFinding = CustomSampler.Create("ZombieGoalMiscFinding");
            private static readonly CustomSampler samplerZombieGoalBannerFinding = CustomSampler.Create("ZombieGoalBannerFinding");

            private static readonly ObjectPool<ZombieGoalFindingJob> Pool = new ObjectPool<ZombieGoalFindingJob>(null, 1000, obj =>
            {
                obj.Reset();
            });

            /// <summary>
            /// Candidates keyed by estimated distance. Setup trims from the last entry and stops at
            /// the first key within ALT_GOAL_DIST_MAX, and ActualPathing tries them from the first
            /// index.
            /// </summary>
            public Zombie              zombie;
            public PathingResult       queuedPathingResult;
            public readonly Welremex.Collections.SortedList<float, PathingGoal> goals;
            /// <summary>
            /// True when the zombie already has a valid decision: candidates must then beat its
            /// remaining cost, and finding nothing yields Reconsidered instead of Fail.
            /// </summary>
            public bool                goalsAreOptional;

            /// <summary>
            /// Distance and cost cap for alternative goals while a valid decision exists.
            /// </summary>
            private const int          ALT_GOAL_DIST_MAX = 120;

            /// <summary>
            /// Any banner candidate means the search needs a banner flowfield.
            /// </summary>
            public bool HasFlowfieldGoal
            {
                get
                {
                    for (int i = 0; i < this.goals.Count; i++)
                    {
                        ref PathingGoal pathingGoal = ref this.goals.GetValueAtIndexRef(i);
                        if (pathingGoal.GoalType == EGoalType.Banner)
                        {
                            return true;
                        }
                    }
                    return false;
                }
            }

            /// <summary>
            /// Key of the first banner candidate, built from its position and the default monster
            /// movement costs; default when there is none.
            /// </summary>
            public PathingManager.FlowfieldKey FlowfieldGoal
            {
                get
                {
                    for (int i = 0; i < this.goals.Count; i++)
                    {
                        ref PathingGoal pathingGoal = ref this.goals.GetValueAtIndexRef(i);
                        if (pathingGoal.GoalType == EGoalType.Banner)
                        {
                            return new PathingManager.FlowfieldKey(
                                pathingGoal.GoalLocation, PathFinder.PathingSettings.DefaultMonster.movementCosts);
                        }
                    }
                    return default(PathingManager.FlowfieldKey);
                }
            }

            public ZombieGoalFindingJob()
            {
                goals = new Welremex.Collections.SortedList<float, PathingGoal>(3, null);
            }

            public static ZombieGoalFindingJob Get()
            {
                return Pool.Get();
            }

            public void Return()
            {
                Pool.Return(this);
            }

            private void Reset()
            {
                zombie = null;
                queuedPathingResult = default(PathingResult);
                goals.Clear();
            }

            public FlowfieldWrapper FieldConstructor()
            {
                var flowfieldGoal = this.FlowfieldGoal;
                return FlowfieldWrapper.NewBannerField(
                    flowfieldGoal.CenterPosition, flowfieldGoal.MovementCosts);
            }
            
            /// <summary>
            /// Returns false without queuing only when a valid decision has no candidate; otherwise
            /// it queues this job on the pathing manager and returns true.
            /// </summary>
            public bool Setup(Zombie zombie, float pathMaxCost, bool decisionIsValid)
            {
                this.zombie = zombie;
                if (zombie.originalGoal != null)
                {
                    var banner = zombie.originalGoal.GetClosestBanner(zombie.position);
                    // The banner the zombie already walks to is not added again.
                    if (banner != null && zombie.decision.GoalLocation != banner.Position)
                    {
                        float distSqr = PathFinder.EstimatedWalkDistance(zombie.position, banner.Position);
                        this.goals.Add(distSqr, new PathingGoal
                        {
                            Goal = banner,
                            GoalLocation = banner.Position,
                            GoalType = EGoalType.Banner
                        });
                    }
                }

                {
                    // Radius is the smaller of the rounded-up budget and MaxRadiusToNPCToConsider:
                    // a budget of 10000 gives 31 and 12.5 gives 13.
                    if (NPCTracker.TryGetNear(zombie.position.Vector, Math.Min(Math.CeilToInt(pathMaxCost), MaxRadiusToNPCToConsider), out NPCBase npc))
                    {
                        // The NPC already being chased is skipped, since re-pathing to it gives
                        // nothing new.
                        if (zombie.decision.GoalType != EZombieGoal.NPC || zombie.decision.goalNPC != npc)
                        {
                            float distSqr = PathFinder.EstimatedWalkDistance(zombie.position, npc.Position);
                            this.goals.Add(distSqr, new PathingGoal
                            {
                                Goal = npc,
                                GoalLocation = npc.Position,
                                GoalType = EGoalType.NPC
                            });
                        }
                    }
                }

                if (Players.FindClosestAlive(zombie.position.Vector, out Players.Player player, out double playerDistSqr))
                {
                    if (zombie.decision.GoalType != EZombieGoal.Player || zombie.decision.goalPlayer != player)
                    {
                        // The closest living player must be within both the squared budget and
                        // MaxSqrdRadiusToPlayerToConsider and must have a voxel to stand on; its
                        // key is the plain distance, the square root of playerDistSqr.
                        if (playerDistSqr < Math.Min(pathMaxCost * pathMaxCost, MaxSqrdRadiusToPlayerToConsider) &&
                            PathingManager.TryCanStandAt(player.PositionVoxelStanding, out bool valid) && valid)
                        {
                            this.goals.Add((float)Math.Sqrt(playerDistSqr), new PathingGoal
                            {
                                Goal = player,
                                GoalLocation = player.PositionVoxelStanding,
                                GoalType = EGoalType.Player
                            });
                        }
                    }
                }

                //if last decision and now empty, update decision timing and return
                if (decisionIsValid && goals.Count == 0)
                {
                    zombie.decision.Reconsidered();
                    return false;
                }

                if (decisionIsValid)
                {
                    // Candidates whose estimate exceeds ALT_GOAL_DIST_MAX are dropped from the
                    // end. This may leave none, in which case the search reports Reconsidered.
                    for (int i = goals.Count - 1; i >= 0; i--)
                    {
                        if (goals.GetKeyAtIndex(i) <= ALT_GOAL_DIST_MAX)
                        {
                            break;
                        }
                        goals.RemoveAt(i, 1);
                    }
                }
                else
                {
                    // A zombie with no valid decision always gets a wander candidate, keyed high
                    // so real targets are tried first.
                    float maxDistSqr = 100000f;
                    goals.Add(maxDistSqr, new PathingGoal
                    {
                        Goal = null,
                        GoalLocation = zombie.position,
                        GoalType = EGoalType.IdleWander
                    });
                }

                this.goalsAreOptional = decisionIsValid;
                ServerManager.PathingManager.QueueAction(this);
                return true;
            }

            public void OnFlowfieldPathing(ref PathingManager.PathingContext context, ref PathFinder.Flowfield flowField)
            {
                ActualPathing(ref context, ref flowField, true);
            }

            /// <summary>
            /// Runs when no flowfield is available; the null flowfield reference is never read
            /// because banner candidates are skipped when hasFlowField is false.
            /// </summary>
            public unsafe void PathingThreadAction(PathingManager.PathingContext context)
            {
                ActualPathing(ref context, ref UnsafeUtility.AsRef<PathFinder.Flowfield>(null), false);
            }

            private void ActualPathing(ref PathingManager.PathingContext context, ref PathFinder.Flowfield flowField, bool hasFlowField)
            {
                // A zombie off the navigation mesh cannot path. The job instead records the
                // closest AI position in its chunk and the neighbouring ones, or invalidPos, for
                // ApplyResult.
                if (!context.NavWorld.TryGetAssociatedList(zombie.position, out NavMeshPointer _))
                {
                    this.queuedPathingResult.isPositionChange = true;
                    if (context.NavWorld.TryGetClosestAIPosition(
                        zombie.position, NavWorld.EAIClosestPositionSearchType.ChunkAndDirectNeighbours,
                        out Vector3Int vector3Int))
                    {
                        this.queuedPathingResult.newPosition = vector3Int;
                    }
                    else
                    {
                        this.queuedPathingResult.newPosition = Vector3Int.invalidPos;
                    }
                    return;
                }

                // With a valid decision the budget is its remaining cost capped at 120, so 80 left
                // gives 80 and 300 left gives 120; otherwise it is effectively unlimited.
                float currentPathMovementCost = goalsAreOptional
                    ? Math.Min(zombie.decision.pathCostLeft, ALT_GOAL_DIST_MAX)
                    : 2000000f;

                Path resultPath = null;
                EGoalType resultGoalType = EGoalType.None;
                object resultGoal = null;

                for (int i = 0; i < this.goals.Count; i++)
                {
                    var kvp = this.goals.GetAtIndex(i);
                    float distance = kvp.Item1;
                    var goal = kvp.Item2;
                    // The budget drops each time a cheaper path is found, so later and farther
                    // candidates are skipped by their estimate without a search.
                    if (distance >= currentPathMovementCost)
                    {
                        continue;
                    }

                    switch (goal.GoalType)
                    {
                        case EGoalType.Banner:
                            if (!hasFlowField)
                            {
                                continue;
                            }

                            HandleBannerGoal(
                                ref context, ref flowField, ref currentPathMovementCost, ref resultPath, 
                                ref resultGoalType, ref resultGoal, goal);
                            break;

                        case EGoalType.Player:
                        case EGoalType.NPC:
                            HandleMiscGoal(
                                ref context, ref currentPathMovementCost, ref resultPath, ref resultGoalType, 
                                ref resultGoal, goal);
                            break;

                        case EGoalType.IdleWander:
                            HandleIdleWanderGoal(
                                context, ref currentPathMovementCost, ref resultPath, ref resultGoalType);
                            break;
                    }
                }

                // An optional search that finds nothing keeps the current decision; a required one
                // makes ApplyResult discard the zombie.
                if (resultPath == null)
                {
                    this.queuedPathingResult.pathGoalType = goalsAreOptional ? EGoalType.Reconsidered : EGoalType.Fail;
                    return;
                }

                this.queuedPathingResult.path = resultPath;
                this.queuedPathingResult.pathGoal = resultGoal;
                this.queuedPathingResult.pathGoalType = resultGoalType;
            }

            /// <summary>
            /// Paths from the zombie through the banner flowfield within the current budget and
            /// keeps the result only if it beats the best so far. The replaced best path and any
            /// losing path go back to the pool.
            /// </summary>
            private void HandleBannerGoal(
                ref PathingManager.PathingContext context, ref PathFinder.Flowfield flowField, 
                ref float currentPathMovementCost, ref Path resultPath, ref EGoalType resultGoalType,
                ref object resultGoal, PathingGoal goal)
            {
                // Checks the estimate to the field's centre against the budget first, to avoid a
                // path search that cannot win.
                float distance = PathFinder.EstimatedWalkDistance(zombie.position, (Vector3Int)flowField.Center);
                if (distance >= currentPathMovementCost)
                {
                    return;
                }

                var result = context.Pathing.TryFindFlowfieldPath(
                    ref context, ref flowField, zombie.position, 
                    out Path pathResult, 1.2f, 6000, currentPathMovementCost, false);
                if (result != PathFinder.EFlowFieldPathResult.Success)
                {
                    Path.Return(pathResult);
                    return;
                }

                if (pathResult.MovementCost < currentPathMovementCost)
                {
                    Path.Return(resultPath);
                    currentPathMovementCost = pathResult.MovementCost;
                    resultPath = pathResult;
                    resultGoal = goal.Goal;
                    resultGoalType = goal.GoalType;
                }
                else
                {
                    Path.Return(pathResult);
                }
            }

            /// <summary>
            /// Finds a direct path to an NPC or player with the budget as the maximum cost, and
            /// keeps it only if it is cheaper than the best so far.
            /// </summary>
            private void HandleMiscGoal(
                ref PathingManager.PathingContext context, ref float currentPathDistance, 
                ref Path resultPath, ref EGoalType resultGoalType, ref object resultGoal, 
                PathingGoal goal)
            {
                PathFinder.PathingSettings settings = PathFinder.PathingSettings.DefaultMonster;
                settings.maxMovementCost = currentPathDistance;

                var result = context.Pathing.TryFindPath(
                    ref context, zombie.position, goal.GoalLocation, 
                    out Path pathResult, ref settings);
                if (result != PathFinder.EPathFindingResult.Success)
                {
                    Path.Return(pathResult);
                    return;
                }

                if (pathResult.MovementCost < currentPathDistance)
                {
                    Path.Return(resultPath);
                    currentPathDistance = pathResult.MovementCost;
                    resultPath = pathResult;
                    resultGoal = goal.Goal;
                    resultGoalType = goal.GoalType;
                }
                else
                {
                    Path.Return(pathResult);
                }
            }

            /// <summary>
            /// Picks a random walk target from the zombie's position, or its own position if none
            /// is found, and paths there with a fixed cost limit of 150.
            /// </summary>
            private void HandleIdleWanderGoal(
                PathingManager.PathingContext context, ref float currentPathDistance, 
                ref Path resultPath, ref EGoalType resultGoalType)
            {
                if (!context.Pathing.TryRandomWalk(ref context, zombie.position, 60, out Vector3Int goalRandom))
                {
                    goalRandom = zombie.position;
                }

                PathFinder.PathingSettings settings = PathFinder.PathingSettings.DefaultMonster;
                settings.maxMovementCost = 150f;

                var result = context.Pathing.TryFindPath(
                    ref context, zombie.position, goalRandom, 
                    out Path pathResult, ref settings);
                if (result != PathFinder.EPathFindingResult.Success)
                {
                    Path.Return(pathResult);
                    return;
                }

                // Even a wander path must be cheaper than the current best, so it loses to any
                // real target path of lower cost.
                if (pathResult.MovementCost < currentPathDistance)
                {
                    Path.Return(resultPath);
                    currentPathDistance = pathResult.MovementCost;
                    resultPath = pathResult;
                    resultGoalType = EGoalType.IdleWander;
                }
                else
                {
                    Path.Return(pathResult);
                }
            }

            public void ApplyResult()
            {
                // The zombie is moved onto the navigation mesh when a position was found, though
                // position callbacks may still block it. Its decision is cleared and a 1 s
                // cooldown set, so the next Update searches again from there.
                if (queuedPathingResult.isPositionChange)
                {
                    this.queuedPathingResult.isPositionChange = false;
                    if (queuedPathingResult.newPosition != Vector3Int.invalidPos)
                    {
                        zombie.TrySetMovedPosition(
                            queuedPathingResult.newPosition, out object _);
                    }

                    zombie.decision.Clear();
                    zombie.SetCooldown(1.0);
                    return;
                }

                // Each goal type replaces the decision after returning the old path to the pool.
                // Wandering does not refresh lastValidGoalTime, so a zombie that only wanders
                // reaches Update's 20-hour limit.
                if (queuedPathingResult.pathGoalType != EGoalType.None)
                {
                    switch (queuedPathingResult.pathGoalType)
                    {
                        case EGoalType.Banner:
                            zombie.decision.Clear();
                            zombie.decision = new ZombieDecision(
                                queuedPathingResult.path, EZombieGoal.Banner);
                            zombie.lastValidGoalTime = TimeCycle.TotalHours;
                            break;

                        case EGoalType.IdleWander:
                            zombie.decision.Clear();
                            zombie.decision = new ZombieDecision(
                                this.queuedPathingResult.path, EZombieGoal.IdleWander);
                            break;

                        case EGoalType.Fail:
                            zombie.decision.Clear();
                            // A required search that found nothing removes the zombie.
                            zombie.OnDiscard();
                            return;

                        case EGoalType.NPC:
                            zombie.decision.Clear();
                            zombie.decision = new ZombieDecision(
                                this.queuedPathingResult.pathGoal as NPCBase, 
                                this.queuedPathingResult.path);
                            zombie.lastValidGoalTime = TimeCycle.TotalHours;
                            break;

                        case EGoalType.Player:
                            zombie.decision.Clear();
                            zombie.decision = new ZombieDecision(
                                this.queuedPathingResult.pathGoal as Players.Player, 
                                this.queuedPathingResult.path);
                            zombie.lastValidGoalTime = TimeCycle.TotalHours;
                            break;

                        case EGoalType.Reconsidered:
                            // The old decision stays in place, but both its timer and
                            // lastValidGoalTime are refreshed.
                            zombie.decision.Reconsidered();
                            zombie.lastValidGoalTime = TimeCycle.TotalHours;
                            break;
                    }

                    // Resetting to None makes any later ApplyResult call on this result do
                    // nothing.
                    this.queuedPathingResult.pathGoalType = EGoalType.None;
                }
            }
        }

        public struct PathingResult
        {
            //the result for the job is not only a path, it sets up the monster to reconsider soon otherwise.
            public Path           path;
            public object         pathGoal; //the goal this path is created for, if something.
            public ZombieGoalFindingJob.EGoalType pathGoalType;

            /// <summary>
            /// Set when the zombie was off the navigation mesh; ApplyResult then handles only
            /// newPosition and ignores the path fields.
            /// </summary>
            public bool           isPositionChange;
            /// <summary>
            /// invalidPos when no usable position was found nearby.
            /// </summary>
            public Vector3Int     newPosition;
        }
    }
}

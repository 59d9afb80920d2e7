/*
 * Keeps the server-side state of one colony NPC: its position, facing, health, job, active goal,
 * shop-visit timers and the pooled path it walks. UpdateSim and UpdateReal each receive the time
 * they were queued for and return the next time through out parameters. A queued time that no
 * longer matches queuedNextUpdateSimTIme or queuedNextUpdateRealTime is treated as outdated and
 * dropped, so code that moves a cooldown earlier re-adds the NPC to NPCTracker.updateQueueSim
 * itself. Damage goes through OnHit, which lets mod callbacks change the damage before health
 * drops. OnDeath and OnColonyClear detach the goal, job, colony and inventory, then mark the NPC
 * invalid.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Welremex;
using AI;
using BlockEntities;
using BlockEntities.Implementations;
using BlockTypes;
using Chatting;
using Jobs;
using Jobs.Implementations;
using static ModLoader;
using Newtonsoft.Json.Linq;
using NPC;
using Recipes;
using Shared.Networking;
using Shared.Notifications;
using ModLoaderInterfaces;
using Math = Welremex.Math;
using Random = Welremex.Random;
using Time = Welremex.Time;
using Vector3Int = Welremex.Vector3Int;

namespace NPC
{
    public class NPCBase
    {
        /// <summary>
        /// A mutable struct, so its methods change only the copy they are called on; it has to be
        /// used through a field or by ref for SetPath, Clear and TryMoveOne to take effect.
        /// </summary>
        public struct NPCPath
        {
            /// <summary>
            /// Pooled path owned by this struct; SetPath and Clear hand it back through Path.Return
            /// before dropping the reference.
            /// </summary>
            public Path path;
            /// <summary>
            /// Index of the NPC's current position in the path; with Count 5 the walk is finished
            /// once this reaches 4.
            /// </summary>
            public int pathIndex;

            /// <summary>
            /// Simple wrapper that checks whether the npc has a valid, existing path
            /// </summary>
            public bool Exists
            {
                get { return path != null && path.HasPositions; }
            }

            /// <summary>
            /// Wrapper that checks whether the path is null or the path index is at the end (or beyond, should that happen)
            /// </summary>
            public bool IsDone
            {
                // A one-position path counts as done at index 0, because Count - 1 is 0.
                get { return path == null || pathIndex >= path.Count - 1; }
            }

            /// <summary>
            /// Returns the amount of positions left in this npc's path
            /// </summary>
            public int CountLeft
            {
                get
                {
                    if (path != null)
                        return path.Count - pathIndex - 1;
                    // A missing path reports int.MaxValue, so checks such as "fewer than N steps
                    // left" never pass without a path.
                    return int.MaxValue;
                }
            }

            public void SetPath(Path path)
            {
                // The previous path goes back to the pool before the new one is stored, and the
                // index restarts at the first position.
                Path.Return(this.path);
                this.path = path;
                this.pathIndex = 0;
            }

            public bool HasGoal(Vector3Int g)
            {
                return this.path != null && this.path.Goal == g;
            }

            public void Clear()
            {
                if (path != null)
                {
                    Path.Return(path);
                    this.path = null;
                }
            }

            /// <summary>
            /// Tries to move the npc forward 1 step on the path. Returns Path.NPCPath.EMoveResult.PathInvalid if that's not possible.
            /// Returns the last position of the path if npc is at end of path.
            /// </summary>
            public EMoveResult TryMoveOne(out Vector3Int position, out ItemTypes.PathingImpactValue stepImpact)
            {
                // Both out values must be set on every return, including the early PathInvalid
                // exit.
                position = default(Vector3Int);
                stepImpact = default(ItemTypes.PathingImpactValue);
                if (path == null)
                    return EMoveResult.PathInvalid;
                // A step needs a following position; with three precise positions and pathIndex 1
                // it checks [1] to [2], and at index 2 it falls through to the end-of-path branch.
                if (pathIndex + 1 < this.path.pathPrecise.Count)
                {
                    Vector3Int position2 = this.path.pathPrecise[this.pathIndex];
                    Vector3Int position3 = this.path.pathPrecise[this.pathIndex + 1];
                    // CanMove checks the single step from the current to the next precise position
                    // and fills stepImpact for the caller.
                    switch (ServerManager.PathingManager.CanMove((Unity.Mathematics.int3)position2, (Unity.Mathematics.int3)position3, out stepImpact))
                    {
                        case AI.PathingManager.ECanMoveResult.Yes:
                        case AI.PathingManager.ECanMoveResult.YesTeleport:
                            // On success the index moves only after position has been set to the
                            // next block, so the returned position and pathIndex agree.
                            position = position3;
                            this.pathIndex++;
                            return EMoveResult.Success;
                        case AI.PathingManager.ECanMoveResult.No:
                        default:
                            // path no longer valid
                            this.Clear();
                            // The path was already returned to the pool by Clear, so the caller
                            // must search for a new one.
                            return EMoveResult.PathInvalid;
                        // NotLoaded leaves both path and index alone, so the same step is tried
                        // again on a later call.
                        case AI.PathingManager.ECanMoveResult.NotLoaded:
                            // path cannot currently be figured out, because one of the blocks isn't loaded. Try again later!
                            return EMoveResult.NotLoaded;
                    }
                }
                // Guards an empty precise list; position then stays at its default value.
                if (path.pathPrecise.Count > 0)
                    position = this.path.pathPrecise[this.path.pathPrecise.Count - 1];
                // path is done
                this.Clear();
                // Returned after the path has been cleared; the out position is the last precise
                // position, for the caller to use as the final stop.
                return EMoveResult.AtEnd;
            }

            /// <summary>
            /// Called when something has changed in the inventory, or goal, which might mean we need to recalculate the path to the goal
            /// </summary>
            public bool NeedsRecalculation(Vector3Int jobGoalLocationStanding)
            {
                // This is the IsDone test plus checks for an empty path and for a changed standing
                // goal; any one of them asks for a new path.
                return path == null || !path.HasPositions || path.Goal != jobGoalLocationStanding || pathIndex >= path.Count - 1;
            }

            public enum EMoveResult
            {
                PathInvalid,
                NotLoaded,
                Success,
                AtEnd
            }
        }
        /// <summary>
        /// Stored by value in NPCBase.state, so NPCBase mutates it through that field rather than
        /// through a copy.
        /// </summary>
        public struct NPCState
        {
            /// <summary>
            /// Holds time till this npc is 'cool' and can do more complex stuff (such as searching for paths)
            /// </summary>
            public ServerTimeStamp CooldownTill;
            /// <summary>
            /// Set by the constructor and by UpdateSim's shop checks, cleared by OnNPCAtNPCShop;
            /// while set it wins over a pending tool-shop trip.
            /// </summary>
            public bool ShouldMoveToNPCShop { get; set; }
            /// <summary>
            /// if set, npc will move to the tool shop for this tool type
            /// if set to notools, it is cleared on the next update
            /// </summary>
            public ushort? ShouldMoveToToolShop;

            /// <summary>
            /// Set to null by OnDeath and OnColonyClear.
            /// </summary>
            public NPCInventory Inventory;
            public Shared.IndicatorState IndicatorState;

            /// <summary>
            /// Starts true in both constructors and is set true again after tool-shop and NPC-shop
            /// visits.
            /// </summary>
            public bool JobIsDone;

            /// <summary>
            /// With setcooldown, the NPC stays busy until the indicator's show time, and the stored
            /// indicator is pushed 100 ms past it; an indicator due at T gives a cooldown of T and
            /// a show time of T + 100.
            /// </summary>
            public void SetIndicator(Shared.IndicatorState state, bool setcooldown = true)
            {
                if (setcooldown)
                {
                    CooldownTill = state.TimeToShowIndicator.ToTimeStamp();
                    // to prevent oversend, lets say it happens at least 100ms after the cooldown is finished.
                    state.TimeToShowIndicator = state.TimeToShowIndicator.Add(100);
                }
                // Replaces any indicator not yet sent; SendIndicatorIfSet sends it and resets its
                // time.
                IndicatorState = state;
            }

            public void SetCooldown(ServerTimeSpan delta)
            {
                // Replaces any existing cooldown rather than adding to it.
                CooldownTill = delta.ToTimeStamp();
            }

            public void SetCooldown(double seconds)
            {
                SetCooldown(ServerTimeSpan.FromSeconds(seconds));
            }

            public void SetCooldown(float seconds)
            {
                SetCooldown(ServerTimeSpan.FromSeconds(seconds));
            }

            public void SetCooldownWalking(float oneOverSpeed, Vector3Int posDelta)
            {
                // step is also counted
                float seconds = oneOverSpeed * AI.PathFinder.EstimatedStepDistance(posDelta);
                // Walk time is the reciprocal speed times the estimated step distance; with
                // movementSpeed 2 (oneOverSpeed 0.5) and a step estimate of 1, the cooldown is 0.5
                // s.
                SetCooldown(ServerTimeSpan.FromSeconds(seconds));
            }

            public void SetCooldown(double minSeconds, double maxSeconds)
            {
                // Picks a random cooldown between the two bounds, which spreads out NPCs that
                // would otherwise wake at the same moment.
                SetCooldown(Random.NextDouble(minSeconds, maxSeconds));
            }

            /// <summary>
            /// The dummy gets a real inventory so code that reads Inventory on it does not hit
            /// null.
            /// </summary>
            public static NPCState MakeDummy()
            {
                return new NPCState
                {
                    Inventory = new NPCInventory()
                };
            }
        }

        /// <summary>
        /// Mod callback for NPC hits: a player click or melee hit with positive damage on a laborer
        /// whose goal is idling around the banner is cut to 40% and wakes the NPC at once.
        /// </summary>
        public class Callbacks : ModLoaderInterfaces.IOnNPCHit, ModLoaderInterfaces.IModCallbackConsumer
        {
            public void OnNPCHit(NPCBase npc, OnHitData hit)
            {
                if (hit.HitSourceType != OnHitData.EHitSourceType.PlayerClick && hit.HitSourceType != OnHitData.EHitSourceType.Melee)
                {
                    return;
                }
                LaborerJob lj = npc.Job as LaborerJob;
                if (lj == null)
                {
                    return;
                }
                GoalIdleAroundBanner ig = npc.ActiveGoal as GoalIdleAroundBanner;
                if (ig == null)
                {
                    return;
                }

                if (hit.HitDamage <= 0f)
                {
                    return;
                }

                // Scales ResultDamage, which may already have been changed by other callbacks; 10
                // becomes 4.
                hit.ResultDamage = hit.ResultDamage * 0.4f;

                // Runs the idle goal's update right away, which can set a new cooldown before the
                // requeue below.
                ig.OnNPCUpdate(npc);

                // Storing the new key first makes any earlier queue entry fail UpdateSim's match
                // check, so only this entry runs.
                npc.queuedNextUpdateSimTIme = npc.state.CooldownTill.Milliseconds;
                NPCTracker.updateQueueSim.Add(npc.queuedNextUpdateSimTIme, npc);
            }
        }

        /// <summary>
        /// Bounds in seconds of the random interval between real-time position sends.
        /// </summary>
        const double maxUpdateSentTimerMin = 3.8;
        const double maxUpdateSentTimerMax = 4.2;
        /// <summary>
        /// Ticks since the last successful shop visit; past the smaller value the NPC is sent to
        /// the shop, past the larger one UpdateSim kills it as starving.
        /// </summary>
        const long SHOP_CRITICAL_TICKS = 2160000000000L;
        const long SHOP_NEARLY_CRITICAL_TICKS = 2052000000000L;

        /// <summary>
        /// Reciprocal of the type's movement speed, set by SetType and used by SetCooldownWalking.
        /// </summary>
        public float oneOverSpeed;
        public ServerTimeStamp TimeToReconsiderShop;
        public float health;
        /// <summary>
        /// Horizontal facing kept with y at 0 and near-unit length by TrySetDirection and
        /// SetDirection.
        /// </summary>
        public UnityEngine.Vector3 direction;
        /// <summary>
        /// Chunk last reported to NPCTracker; SetPosition compares against it to notice chunk
        /// changes.
        /// </summary>
        public Vector3Int lastChunkPosition;

        public NPCState state;
        public NPCSpeed speed;
        private string name ;

        //activeGoal is the short term goal NPC is actively going for
        public INPCGoal ActiveGoal;

        /// <summary>
        /// Holds the in-game time for the next time this npc is allowed to visit a shop
        /// </summary>
        public long NextNPCShopVisitTimeGameTicks { get; set; }

        /// <summary>
        /// Holds the in-game time for the last time this npc *successfully* visited a shop
        /// </summary>
        public long LastNPCShopVisitSuccessTimeGameTicks { get; set; }

        /// <summary>
        /// Holds the RealTime that this NPC's position was send to the neighbouring players, and the calculated NextUpdateRealTime that we currently hold in the updateQueueReal.
        /// </summary>
        public double queuedNextUpdateRealTime;
        /// <summary>
        ///  Holds the same updateCooldown of the NPC, used to check whether the actual NPC has been reupdated since (which is a NOP, since its already waiting in the queue).
        /// </summary>
        public long queuedNextUpdateSimTIme;
        /// <summary>
        /// Holds whether this npc is currently holding a lower RealTime in its queuedNextUpdateRealTime than the one that is second in its list.
        /// </summary>
        public bool queuedNextUpdateRealTimeIsDirty;

        public string Name { get { return name; } }
        public Vector3Int Position { get; private set; }
        public Colony Colony { get; private set; }
        public NPCID ID { get; }
        public Jobs.IJob Job { get; private set; }
        public NPCType NPCType { get; private set; }
        // is this npc still active and valid?
        public bool IsValid { get; set; }

        /// <summary>
        /// Loads with the name from NPCNames.GetNameLoading.
        /// </summary>
        public NPCBase(Colony colony, NPCID npcID, Vector3Int position, JToken inventory, float health, long nextVisitTicks, long lastVisitTicks, JToken miscToken) : this(colony, npcID, position, inventory, health, nextVisitTicks, lastVisitTicks, miscToken, NPCNames.GetNameLoading(colony, npcID))
        {
        }

        public NPCBase(Colony colony, NPCID npcID, Vector3Int position, JToken inventory, float health, long nextVisitTicks, long lastVisitTicks, JToken miscToken, string name)
        {
            // Blank or whitespace-only saved names fall back to the loaded name.
            if (string.IsNullOrWhiteSpace(name) == true)
            {
                name = NPCNames.GetNameLoading(colony, npcID);
            }
            this.name = name;
            this.state.JobIsDone = true;
            this.ID = npcID;
            this.Position = position;
            // Must be set together with Position so the first SetPosition compares against the
            // right chunk.
            this.lastChunkPosition = this.Position.ToChunk();
            this.health = health;
            this.Colony = colony;
            this.direction = UnityEngine.Vector3.forward;
            this.NextNPCShopVisitTimeGameTicks = nextVisitTicks;
            this.LastNPCShopVisitSuccessTimeGameTicks = lastVisitTicks;
            {
                // A saved next-visit time already in the past sends the NPC to the shop on its
                // first update.
                this.state.ShouldMoveToNPCShop = this.NextNPCShopVisitTimeGameTicks < TimeCycle.TotalTime.Value.Ticks;
                // Every loaded NPC starts as a laborer; TakeJob later switches the type to that of
                // its job.
                this.SetType(NPCType.LaborerType);
                this.state.Inventory = new NPCInventory();
                this.state.Inventory.AddJSON(inventory);
                // Validity needs a colony, a valid type, a non-negative y and a valid ID;
                // UpdateSim and UpdateReal do nothing for an invalid NPC.
                this.IsValid = colony != null && this.NPCType.IsValid && position.y >= 0 && this.ID.IsValid;
                this.ActiveGoal = new GoalDummy();
                JObject jmisc = miscToken as JObject;
                // Restores a pending tool-shop trip written by GetMiscJSON under the "tool" key.
                if (jmisc != null && jmisc.TryGetValue("tool", out JToken itemIndexJ))
                {
                    this.state.ShouldMoveToToolShop = itemIndexJ.Value<ushort>();
                }
            }
        }

        public NPCBase(Colony colony, Vector3Int pos)
        {
            this.state.JobIsDone = true;
            this.ID = NPCID.GenerateID();
            this.Position = pos;
            this.lastChunkPosition = this.Position.ToChunk();
            this.Colony = colony;
            this.direction = UnityEngine.Vector3.forward;
            this.health = colony.ColonyGroup.NPCHealthMax;
            this.SetType(NPCType.LaborerType);
            {
                // Backdates the last successful visit by ten hours, so a new NPC already carries
                // some shop deficit toward the thresholds.
                this.LastNPCShopVisitSuccessTimeGameTicks = TimeCycle.TotalTime.Value.Ticks - TimeSpan.TicksPerHour * 10; // 10 hours ago
                // The first visit falls in the window from the sleep end hour to the sleep start
                // hour.
                this.NextNPCShopVisitTimeGameTicks = CalculateNextNPCShopVisitTime(TimeCycle.Settings.SleepTimeEnd, TimeCycle.Settings.SleepTimeStart);
                this.IsValid = colony != null && this.NPCType.IsValid && pos.y >= 0;
                this.ActiveGoal = new GoalDummy();
                this.state.Inventory = new NPCInventory();
                // New NPCs get a fresh name from GetName, while loaded ones use GetNameLoading.
                this.name = NPCNames.GetName(colony, this.ID);
            }
        }

        public NPCInventory Inventory
        {
            get { return state.Inventory; }
        }

        /// <summary>
        /// The default timestamp clears the cooldown set by SetCooldown or SetIndicator.
        /// </summary>
        public void ResetCooldown()
        {
            this.state.CooldownTill = default(ServerTimeStamp);
        }

        public void SetName(string newName)
        {
            this.name = newName;
            // Broadcasts the message type, variable-length ID and new name to players within
            // NPCNames.UpdateSendRadius.
            using (ByteBuilder bb = ByteBuilder.Get())
            {
                bb.Write(ClientMessageType.NPCSetName);
                bb.WriteVariable(ID.id);
                bb.Write(newName);
                Players.SendToNearby(this.Position, bb, NPCNames.UpdateSendRadius);
            }
        }

        /// <summary>
        /// Returns null when no tool trip is pending, so only NPCs that still need a tool carry
        /// extra data.
        /// </summary>
        public JObject GetMiscJSON()
        {
            JObject miscJobj = null;
            if (this.state.ShouldMoveToToolShop.HasValue)
            {
                miscJobj = new JObject();
                miscJobj["tool"] = this.state.ShouldMoveToToolShop.Value;
            }
            return miscJobj;
        }

        public bool TryGetLastGoal(out Vector3Int goal)
        {
            goal = default(Vector3Int);
            // A goal that is not Okay gives no location, and goal keeps its default value.
            if (this.ActiveGoal.GetState(this) != ENPCGoalState.Okay)
                return false;
            return this.ActiveGoal.TryGetGoalLocationDebug(out goal);
        }

        /// <summary>
        /// Writes ID, position and goal location only when both checks pass; on false nothing is
        /// written to the builder.
        /// </summary>
        public bool TryGatherDebugData(ByteBuilder b)
        {
            if (this.ActiveGoal.GetState(this) != ENPCGoalState.Okay)
                return false;
            Vector3Int vector3Int;
            if (!this.ActiveGoal.TryGetGoalLocationDebug(out vector3Int))
                return false;
            b.WriteVariable(this.ID.id);
            b.Write(this.Position);
            b.Write(vector3Int);
            return true;
        }

        public void SetPosition(Vector3Int position)
        {
            this.SetPosition(position, 1f);
        }

        public void SetPosition(Vector3Int position, float movementSpeedMultiplier)
        {
            // Setting the same position does nothing: no chunk update, no callbacks and no network
            // send.
            if (this.Position == position)
                return;
            Vector3Int pos = this.Position;
            this.Position = position;
            Vector3Int toChunk = position.ToChunk();
            // NPCTracker is told only when the NPC crosses into another chunk.
            if (toChunk != this.lastChunkPosition)
            {
                NPCTracker.UpdateNPCChunk(this.ID, this.lastChunkPosition, toChunk);
                this.lastChunkPosition = toChunk;
            }
            // Dropping below y 0 invalidates the NPC, so its next updates return early.
            if (position.y < 0)
                this.IsValid = false;
            EntityPositionCallbackManager.EResult eresult;
            object obj;
            // Callbacks get the old and new positions; a Blocked result is only logged, because
            // the move has already happened.
            ServerManager.BlockEntityCallbacks.EntityPositionCallbacks.TriggerCallbacks(pos, position, this, out eresult, out obj);
            if (eresult == EntityPositionCallbackManager.EResult.Blocked)
                Log.WriteWarning("NPC currently can't deal with movement blockers!");
            // The send also reschedules the real-time update through queuedNextUpdateRealTime.
            this.SendPositionUpdate(movementSpeedMultiplier);
        }

        /// <summary>
        /// Unlike SetGoal&lt;T&gt;, this neither asks AllowGoalChange nor calls Setup on the new
        /// goal.
        /// </summary>
        public void SetGoal(INPCGoal newGoal)
        {
            this.ActiveGoal.Clear();
            this.ActiveGoal = newGoal;
        }

        public void SetGoal<T>() where T : INPCGoal, new()
        {
            // Asking for the goal type already active does nothing, so UpdateSim can call this on
            // every tick without restarting the goal.
            if (!(this.ActiveGoal is T))
            {
                // The current goal may refuse the change, which leaves it active.
                if (this.ActiveGoal.AllowGoalChange<T>())
                {
                    this.ActiveGoal.Clear();
                    this.ActiveGoal = Activator.CreateInstance<T>();
                    this.ActiveGoal.Setup(this);
                }
            }
        }

        public void TakeJob(IJob jobNew)
        {
            // The old job is detached only if still valid, and the new one is attached after the
            // type changes to the job's NPC type.
            IJob job = this.Job;
            this.Job = jobNew;
            if (job != null && job.IsValid)
                job.SetNPC(null);
            this.SetType(jobNew.NPCType);
            jobNew.SetNPC(this);
            // Recomputed only when unset (0 or less) or disabled (long.MaxValue), so an already
            // scheduled visit is kept.
            if (this.NextNPCShopVisitTimeGameTicks <= 0L || this.NextNPCShopVisitTimeGameTicks == long.MaxValue)
                this.NextNPCShopVisitTimeGameTicks = NPCBase.CalculateNextNPCShopVisitTime(this.Job.NPCShopGameHourMinimum, this.Job.NPCShopGameHourMaximum);
            this.ActiveGoal.OnJobChange(this);
            // Mods get the NPC, the previous job (possibly null) and the new job.
            ModLoader.Callbacks.OnNPCJobChanged.Invoke(ValueTuple.Create<NPCBase, IJob, IJob>(this, job, this.Job));
            //if the next update is scheduled further in the future, requeue us to an earlier time
            if (this.state.CooldownTill.TimeTillThis > 300)
            {
                // Pulls a far-off cooldown in to 300 (in TimeTillThis's units) and requeues; the
                // older queue entry no longer matches and is dropped.
                this.state.CooldownTill.EnsureAtMost(300);
                this.queuedNextUpdateSimTIme = this.state.CooldownTill.Milliseconds;
                NPCTracker.updateQueueSim.Add(this.queuedNextUpdateSimTIme, this);
            }
        }

        /// <summary>
        /// Resets the npc's job to LaborerJob, calls OnJobChange() and sets a new gameHour visitTime
        /// </summary>
        public void ClearJob()
        {
            // An NPC that already has a LaborerJob keeps it, so ClearJob does not fire job-change
            // callbacks for nothing.
            if (this.Job == null || this.Job.GetType() != typeof(LaborerJob))
                this.TakeJob(new LaborerJob(Colony));
        }

        /// <summary>
        /// Helper function to calculate next NPC shop visit, can return long.MaxValue
        /// </summary>
        public static long CalculateNextNPCShopVisitTime(float shopHoursMin, float shopHoursMax)
        {
            // A negative hour bound disables visits; long.MaxValue makes TakeJob compute the time
            // again later.
            if (shopHoursMin < 0f || shopHoursMax < 0f)
                return long.MaxValue;
            float currTime = TimeCycle.TimeOfDayHours;
            //find hours from currTime
            float minDelta = (shopHoursMin - currTime) + (currTime <= shopHoursMin ? 0f : 24f);
            // The window is counted from the next occurrence of the minimum hour; at 20:00 with
            // hours 6–9, minDelta is 6 - 20 + 24 = 10 and maxDelta 13, and at 05:00 they are 1 and
            // 4.
            float maxDelta = minDelta + (shopHoursMax - shopHoursMin);
            float hoursToAdd = Welremex.Random.NextFloat(minDelta, maxDelta);
            // The random hour offset is added to total game time, so the result is in the same
            // ticks as the shop timers.
            long result = TimeCycle.TotalTime.Value.Add(TimeSpan.FromHours(hoursToAdd)).Ticks;
            return result;
        }

        public void LookAt(UnityEngine.Vector3 lookPosition)
        {
            // Only a real change of facing costs a network send.
            if (this.TrySetDirection(lookPosition - this.Position.Vector))
                this.SendPositionUpdate();
        }

        public void SendPositionUpdate()
        {
            this.SendPositionUpdate(1f);
        }

        public void SendPositionUpdate(float movementSpeedMultiplier)
        {
            //send a new update at RealTime
            double timeToAdd = Random.NextDouble(maxUpdateSentTimerMin, maxUpdateSentTimerMax);

            // Moving the real-time schedule forward sets the dirty flag, so the next update call
            // returns the new time for requeuing.
            double nextUpdateRealTime = Time.SecondsSinceStartDoubleThisFrame + timeToAdd;
            if (nextUpdateRealTime != this.queuedNextUpdateRealTime)
            {
                this.queuedNextUpdateRealTime = nextUpdateRealTime;
                this.queuedNextUpdateRealTimeIsDirty = true;
            }

            Vector3Int position = this.Position;
            Vector2 dir2 = new Vector2(this.direction.x, this.direction.z);

            Vector3? pos = null;
            Quaternion? quat = null;
            // The active goal may replace the block position and 2D facing, or supply an exact
            // float position and rotation.
            this.ActiveGoal.GetTransformData(ref position, ref dir2, ref pos, ref quat);
            // The send uses a per-call speed, so the movement multiplier does not change
            // this.speed.
            NPCSpeed speed = new NPCSpeed(this.speed.Multiplier * movementSpeedMultiplier, this.speed.Speed);

            // A full update goes out when the goal gave a float position or rotation; the missing
            // part comes from the block position or a rotation built from dir2.
            if (pos != null || quat != null)
            {
                NetworkWrapper.NPCUpdates.SendFull(
                     this.NPCType,
                     this.ID,
                     speed,
                     pos.HasValue ? pos.GetValueOrDefault() : position.Vector,
                     quat.HasValue ? quat.GetValueOrDefault() : UnityEngine.Quaternion.LookRotation(new Vector3(dir2.x, 0, dir2.y), UnityEngine.Vector3.up)
                    );
            }
            else
            {
                NetworkWrapper.NPCUpdates.SendBasic(this.NPCType, this.ID, speed, position, dir2);
            }
        }

        #region update

        /// <summary>
        /// Sends a position update every few seconds if players are nearby.
        /// Only updates if NPC is actually still in queue at proper usedUpdateTime
        /// </summary>
        public void UpdateReal(double usedUpdateTime, out double nextUpdateRealTime)
        {
            if (this.IsValid == false)
            {
                // -1 tells the caller that an invalid NPC needs no further real-time updates.
                nextUpdateRealTime = -1;
                return;
            }
            // A mismatch means this queue entry is outdated; if a newer time is pending it is
            // returned once, otherwise 0 is returned instead.
            if (usedUpdateTime != this.queuedNextUpdateRealTime)
            {
                if (queuedNextUpdateRealTimeIsDirty)
                {
                    queuedNextUpdateRealTimeIsDirty = false;
                    nextUpdateRealTime = queuedNextUpdateRealTime;
                }
                else
                {
                    nextUpdateRealTime = 0;
                }
                return;
            }
            //check if we should send or not, and requeue at assigned time.
            List<Players.Player> connectedPlayers = Players.ConnectedPlayers;
            Vector3Int pos = this.Position;
            bool shouldSendUpdate = false;
            for (int i = 0; i < connectedPlayers.Count; i++)
            {
                Players.Player player = connectedPlayers[i];
                if (player.IsConnectionReady == false)
                    continue;

                // Send range is the player's draw distance capped at 140, measured as the largest
                // axis distance; an offset of (100, -20, 150) gives 150, which is out of range.
                int sendDist = Math.Min(140, player.DrawDistance);
                Vector3Int diff = player.PositionVoxelCamera - pos;
                if (diff.MaxPartAbs <= sendDist)
                {
                    shouldSendUpdate = true;
                    break;
                }
            }
            if (shouldSendUpdate)
            {
                // SendPositionUpdate has already picked a new queued time; the dirty flag is
                // cleared because that time is returned here directly.
                this.SendPositionUpdate();
                queuedNextUpdateRealTimeIsDirty = false;
                nextUpdateRealTime = queuedNextUpdateRealTime;
                return;
            }

            double timeToAdd = Random.NextDouble(maxUpdateSentTimerMin, maxUpdateSentTimerMax);

            // With nobody in range no data is sent, but the NPC is rescheduled with the same
            // random interval.
            nextUpdateRealTime = this.queuedNextUpdateRealTime = Time.SecondsSinceStartDoubleThisFrame + timeToAdd;
        }

        /// <summary>
        /// See UpdateReal for requeues
        /// </summary>
        public void UpdateSim(long usedSimTime, out long nextUpdateSimTime, out double nextUpdateRealTime)
        {
            if (IsValid == false)
            {
                nextUpdateRealTime = -1;
                // Invalid NPCs return sim time 0 and real time -1 and clear their stored sim key.
                this.queuedNextUpdateSimTIme = nextUpdateSimTime = 0;
                return;
            }
            // The cooldown changed after this entry was queued, so the entry is ignored without
            // running job or goal logic.
            if (usedSimTime != this.queuedNextUpdateSimTIme)//updateCooldown changed, so queued update is invalid
            {
                nextUpdateRealTime = 0;
                nextUpdateSimTime = 0;
                return;
            }
            #region update
            // Makes sure a valid Job exists before the shop code and Job.OnNPCUpdate below use it.
            if (this.Job == null || this.Job.IsValid == false)
            {
                this.ClearJob();
            }

            // Shop rules are checked only at the reconsider time, not on every update.
            if (this.TimeToReconsiderShop.IsPassed)
            {
                long curTicks = TimeCycle.TotalTime.Value.Ticks;
                //reconsider shop condition
                if (this.state.ShouldMoveToNPCShop == false && this.NextNPCShopVisitTimeGameTicks < curTicks)
                {
                    // The next visit time is rolled forward right away, so this check does not
                    // fire again at once.
                    this.state.ShouldMoveToNPCShop = true;
                    this.NextNPCShopVisitTimeGameTicks = NPCBase.CalculateNextNPCShopVisitTime(this.Job.NPCShopGameHourMinimum, this.Job.NPCShopGameHourMaximum);
                }
                //'should-have been visited' condition
                long ticksDiff = curTicks - this.LastNPCShopVisitSuccessTimeGameTicks;
                // Far enough since the last successful visit, the shop trip is forced even if its
                // scheduled time has not come.
                if (ticksDiff > SHOP_NEARLY_CRITICAL_TICKS)
                {
                    //notify if needed
                    if (this.state.ShouldMoveToNPCShop == false)
                    {
                        this.state.ShouldMoveToNPCShop = true;
                        this.NextNPCShopVisitTimeGameTicks = NPCBase.CalculateNextNPCShopVisitTime(this.Job.NPCShopGameHourMinimum, this.Job.NPCShopGameHourMaximum);
                    }
                    //die if needed
                    if (ticksDiff > SHOP_CRITICAL_TICKS)
                    {
                        // Starvation death happens only after the larger threshold; the NPC
                        // returns without running its job or goal.
                        this.OnDeath(NPCDeath.EReason.Starving);
                        nextUpdateRealTime = -1;
                        this.queuedNextUpdateSimTIme = nextUpdateSimTime = 0;
                        return;
                    }
                }

                //calc new timetoreconsidershop
                int Min = ServerManager.ServerSettings.NPCs.ReconsiderDecisionTimeMinimum;
                int Max = ServerManager.ServerSettings.NPCs.ReconsiderDecisionTimeMaximum;
                // The next check falls a random delay ahead, with the bounds from the server NPC
                // settings.
                this.TimeToReconsiderShop = ServerTimeStamp.Now.Add(Random.Next(Min, Max));
            }

            //HandleSpecialStates
            if (this.state.ShouldMoveToNPCShop)
            {
                // A shop visit wins over a tool-shop trip; the tool trip waits until
                // ShouldMoveToNPCShop is cleared.
                this.SetGoal<GoalNPCShop>();
            }
            else if (this.state.ShouldMoveToToolShop.HasValue)
            {
                // notools means no tool trip is needed, so the request is dropped and the job may
                // go on.
                if (this.state.ShouldMoveToToolShop.Value == BuiltinBlocks.Indices.notools)
                {
                    this.state.ShouldMoveToToolShop = null;
                    this.state.JobIsDone = true;
                }
                else
                {
                    this.SetGoal<GoalToolShop>();
                    // SetGoal<T> may have been refused, so the cast is checked before the tool
                    // type is passed on.
                    GoalToolShop tsg = this.ActiveGoal as GoalToolShop;
                    if (tsg != null)
                    {
                        tsg.ToolTypeTaken = this.state.ShouldMoveToToolShop.Value;
                    }
                }

            }

            //perform all queued up work
            Job.OnNPCUpdate(this);
            // The job runs before the goal, and either may set the cooldown that is read below.
            ActiveGoal.OnNPCUpdate(this);
            SendIndicatorIfSet();
            #endregion
            //update simTime/requeue update if an update was not necessary.
            this.queuedNextUpdateSimTIme = nextUpdateSimTime = this.state.CooldownTill.Milliseconds;

            // Passes on any real-time reschedule made during this update, once.
            if (this.queuedNextUpdateRealTimeIsDirty)
            {
                nextUpdateRealTime = this.queuedNextUpdateRealTime;
                this.queuedNextUpdateRealTimeIsDirty = false;
            }
            else
            {
                nextUpdateRealTime = 0;
            }
        }
        #endregion

        /// <summary>
        /// Deals the npc the specified damage from the given source.
        /// HandleOnHitForceCall must be the last thing called!
        /// </summary>
        public void OnHit(float damage, Vector3? force, object hitSource = null, OnHitData.EHitSourceType hitSourceType = OnHitData.EHitSourceType.None)
        {
            // The hit data comes from a pool and goes back in finally, even if a callback throws,
            // so callbacks must not keep it.
            OnHitData onHitData = OnHitData.ObjectPool.Get();
            try
            {
                onHitData.HitDamage = damage;
                onHitData.HitSourceType = hitSourceType;
                onHitData.HitSourceObject = hitSource;
                onHitData.ResultDamage = damage;
                onHitData.HitForce = force;
                // Mod callbacks can change ResultDamage and HitForce before health is reduced.
                ModLoader.Callbacks.OnNPCHit.Invoke(this, onHitData);
                this.health -= onHitData.ResultDamage;
                // Copied out before the pooled object is returned, so the death ragdoll uses the
                // force as changed by callbacks.
                force = onHitData.HitForce;
            }
            finally
            {
                OnHitData.ObjectPool.Return(onHitData);
            }
            if (this.health <= 0f)
            {
                // killed!
                NPCDeath.EReason reason;
                // Player sources, NPC, monster and trap hits map to their own death reasons; misc,
                // fall damage and anything else count as Misc.
                switch (hitSourceType)
                {
                    case OnHitData.EHitSourceType.PlayerProjectile:
                    case OnHitData.EHitSourceType.PlayerClick:
                    case OnHitData.EHitSourceType.Melee:
                        reason = NPCDeath.EReason.Player;
                        break;
                    case OnHitData.EHitSourceType.NPC:
                        reason = NPCDeath.EReason.NPC;
                        break;
                    case OnHitData.EHitSourceType.Monster:
                    case OnHitData.EHitSourceType.MonsterHit:
                        reason = NPCDeath.EReason.Monster;
                        break;
                    case OnHitData.EHitSourceType.Trap:
                    case OnHitData.EHitSourceType.Traps:
                        reason = NPCDeath.EReason.Trap;
                        break;
                    case OnHitData.EHitSourceType.Misc:
                    case OnHitData.EHitSourceType.FallDamage:
                    default:
                        reason = NPCDeath.EReason.Misc;
                        break;
                }
                this.OnDeath(force, reason);
                return;
            }
            // Shows health as a fraction of the colony maximum; 30 health of 100 gives 0.3.
            Indicator.SendHealthToAllNear(this.ID, 5, this.health / this.Colony.ColonyGroup.NPCHealthMax, this.Position);
        }

        public void OnHit(float damage, object hitSource = null, OnHitData.EHitSourceType hitSourceType = OnHitData.EHitSourceType.None)
        {
            this.OnHit(damage, null, hitSource, hitSourceType);
        }

        /// <summary>
        /// Removes the NPC from the world. No explosion, no sound.
        /// Used for when the colony is destroyed.
        /// </summary>
        public void OnColonyClear()
        {
            // Only valid NPCs are torn down, so a second call does nothing.
            if (this.IsValid)
            {
                ModLoader.Callbacks.OnNPCDied.Invoke(this);
                Indicator.CancelIndicatorNear(this.ID, this.Position);
                // Removed without ragdoll, sound or death notification, unlike OnDeath.
                NetworkWrapper.NPCUpdates.SendRemoval(this.ID, Position);
                this.ActiveGoal.Clear();
                if (this.Job != null && this.Job.IsValid)
                    this.Job.SetNPC(null);
                this.Job = null;
                this.NPCType = new NPCType(0);
                this.Colony = null;
                this.state.Inventory = null;
                this.IsValid = false;
            }
        }

        /// <summary>
        /// NPC dies. Pretty self explanatory.
        /// </summary>
        public void OnDeath(Vector3? force, NPCDeath.EReason? reason = null)
        {
            // The validity check makes repeated deaths do nothing.
            if (this.IsValid)
            {
                // Only deaths with a reason raise a colony notification.
                if (reason.HasValue){
                    Colony.ColonyGroup.NotificationManager.TriggerNPCDiedNotification(Colony.ColonyID, reason.Value, this.NPCType);
                }

                ModLoader.Callbacks.OnNPCDied.Invoke(this);
                Indicator.CancelIndicatorNear(this.ID, this.Position);
                // A fired NPC is simply removed; every other death plays a grunt and sends a
                // ragdoll with the hit force.
                if (!reason.HasValue || reason.Value != NPCDeath.EReason.Fired)
                {
                    AudioManager.SendAudio(Position.Vector, "grunt");
                    NetworkWrapper.NPCUpdates.SendRagdoll(this.ID, this.Position, force);
                }
                else
                {
                    NetworkWrapper.NPCUpdates.SendRemoval(this.ID, Position);
                }
                this.ActiveGoal.Clear();
                // ClearJob gives the NPC a LaborerJob, which detaches the old job through TakeJob
                // while the colony link still exists.
                this.ClearJob();
                this.NPCType = new NPCType(0);
                // Must run before Colony is set to null, because it is called through that
                // reference.
                Colony.RemoveNPC(this);
                this.Colony = null;
                this.state.Inventory = null;
                this.IsValid = false;
            }
        }

        public void OnDeath(NPCDeath.EReason? reason = null)
        {
            OnDeath(null, reason);
        }


        /// <summary>
        /// replaces the active npc state indicator (such as an error message or goal completed) with the new state.
        /// </summary>
        public void SetIndicatorState(Shared.IndicatorState indicatorState, bool setCooldown = true)
        {
            // With setCooldown the NPC stays busy until the indicator is due.
            this.state.SetIndicator(indicatorState, setCooldown);
        }

        /// <summary>
        /// Sends the current indicator of this NPC, if set, to players nearby
        /// </summary>
        public void SendIndicatorIfSet()
        {
            // Only indicators with a non-instant time are sent, and Reset below makes each one go
            // out once.
            if (this.state.IndicatorState.TimeToShowIndicator.IsNonInstant)
            {
                List<Players.Player> cP = Players.ConnectedPlayers;
                ColonyGroup cG = Colony.ColonyGroup;
                for (int i = 0; i < cP.Count; i++)
                {
                    Players.Player player = cP[i];
                    // Only players who own a colony in this NPC's colony group and are within
                    // Indicator.NearbyRadius on every axis receive it.
                    if (player.IsConnectionReady && player.OwnsColony(cG))
                    {
                        Vector3Int diff = player.PositionVoxelCamera - this.Position;
                        if (diff.MaxPartAbs < Indicator.NearbyRadius)
                        {
                            Indicator.SendIconIndicatorToPlayer(this.ID.id, this.state.IndicatorState, player);
                        }
                    }
                }

                //set to default instant and 0.
                this.state.IndicatorState.TimeToShowIndicator.Reset();
            }
        }

        /// <returns>Whether the direction has changed</returns>
        public bool TrySetDirection(UnityEngine.Vector3 newDirection)
        {
            // Facing is horizontal only, so the vertical part is dropped before measuring length.
            newDirection.y = 0f;
            float num = newDirection.x * newDirection.x + newDirection.z * newDirection.z;
            // A squared length within 0.001 of 1 is used as is; otherwise it is normalized, so (3,
            // 0, 4) has squared length 25, scale 0.2 and becomes (0.6, 0, 0.8).
            if (num <= 0.999f || num >= 1.001f)
            {
                if (num > 0.01f)
                {
                    float magnitudeOpposite = 1f / Welremex.Math.Sqrt(num);
                    newDirection = new Vector3(newDirection.x * magnitudeOpposite, 0f, newDirection.z * magnitudeOpposite);
                }
                else
                {
                    // A near-zero vector has no usable direction, so the facing is kept and no
                    // change is reported.
                    return false;
                }
            }
            // The return value tells LookAt whether a network update is needed.
            if (this.direction != newDirection)
            {
                this.direction = newDirection;
                return true;
            }
            return false;
        }

        public void SetDirection(UnityEngine.Vector3 newDirection)
        {
            newDirection.y = 0f;
            float num = newDirection.x * newDirection.x + newDirection.z * newDirection.z;
            // Same normalization as TrySetDirection but reports nothing; a near-zero vector leaves
            // the facing unchanged.
            if (num > 0.999f && num < 1.001f)
            {
                this.direction = newDirection;
                return;
            }
            if (num > 0.01f)
            {
                float magnitudeOpposite = 1f / Welremex.Math.Sqrt(num);
                newDirection = new Vector3(newDirection.x * magnitudeOpposite, 0f, newDirection.z * magnitudeOpposite);
                this.direction = newDirection;
            }
        }

        public void SetType(NPCType newType)
        {
            NPCType npctype = this.NPCType;
            NPCTypeStandardSettings settings;
            // Changes happen only for a different type that has standard settings; otherwise type,
            // speed and oneOverSpeed are kept.
            if (npctype.Type != newType.Type && newType.TryGetSettings<NPCTypeStandardSettings>(out settings))
            {
                this.NPCType = newType;
                this.oneOverSpeed = 1f / settings.movementSpeed;
                // Rebuilding speed from the settings replaces any multiplier set earlier by
                // SetSpeedMultiplier.
                this.speed = new NPCSpeed(settings.movementSpeed);
            }
        }

        public void SetSpeedMultiplier(float multiplier)
        {
            NPCTypeStandardSettings settings;
            if (this.NPCType.TryGetSettings<NPCTypeStandardSettings>(out settings))
            {
                // The multiplier is applied to the type's base movement speed, not to the current
                // speed.
                this.speed = new NPCSpeed(multiplier, settings.movementSpeed);
            }
        }

        /// <summary>
        /// Can be called when the npc moves to a certain block
        /// </summary>
        public void OnNPCAtToolShop(ushort toolTypeTaken)
        {
            // Clearing the request stops UpdateSim from choosing GoalToolShop again.
            this.state.ShouldMoveToToolShop = null;
            this.state.JobIsDone = true;
            // Shows the tool taken, with a random 1.6–2.2 s cooldown through SetIndicator.
            this.state.SetIndicator(Shared.IndicatorState.NewItemIndicator(Random.NextFloat(1.6f, 2.2f), toolTypeTaken));
        }

        /// <summary>
        /// Can be called when the npc moves to a certain block
        /// </summary>
        public void OnNPCAtNPCShop()
        {
            // Worked out before the colony visit, so it reflects the deficit the NPC arrived with.
            bool wasCritical = TimeCycle.TotalTime.Value.Ticks - this.LastNPCShopVisitSuccessTimeGameTicks > SHOP_NEARLY_CRITICAL_TICKS;
            ushort? itemPicked = this.Colony.OnNPCShopVisit(this);
            // An NPC in critical need that gets nothing shows a long missing-item indicator and
            // keeps its shop flag, so it tries the shop again.
            if (wasCritical && itemPicked == null)
            {
                this.state.SetIndicator(Shared.IndicatorState.NewMissingItemIndicator(Random.NextFloat(8f, 15f), BuiltinBlocks.Indices.npcshop2));
                return;
            }
            else
            {
                //heal automatically at NPC shop.
                float maxHealth = this.Colony.ColonyGroup.NPCHealthMax;
                // Healing happens on any other visit, whether or not an item was picked.
                if (this.health < maxHealth)
                {
                    this.health = maxHealth;
                    Indicator.SendHealthToAllNear(this.ID, 1f, 1f, this.Position);
                }
                if (itemPicked != null)
                {
                    this.state.SetIndicator(Shared.IndicatorState.NewItemIndicator(Random.NextFloat(1f, 3f), itemPicked.Value));
                }
                else
                {
                    this.state.SetIndicator(Shared.IndicatorState.NewMissingItemIndicator(Random.NextFloat(1f, 3f), BuiltinBlocks.Indices.npcshop2));
                }
            }
            // Reached only when the visit counts, which ends the shop trip and lets the job go on.
            this.state.ShouldMoveToNPCShop = false;
            this.state.JobIsDone = true;
        }
    }
}

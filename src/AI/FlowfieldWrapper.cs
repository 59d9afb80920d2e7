/*
 * Holds one Flowfield with its refresh schedule and a queue of flowfield actions, and serves as a
 * pathing-thread action that hands the field to context.Pathing.TryBakeFlowfield. Callers poll
 * CheckState to learn whether to bake, dispose or wait. PrepareBake readies the field and sets
 * NextRefresh to now plus RefreshDelay. A field left unbaked for more than
 * REFRESH_DISPOSE_MULTIPLIER delays past its due time is reported for disposal instead of a bake.
 */
using System;
using Welremex;
using Welremex.Collections;
using Unity.Mathematics;
using static AI.PathFinder;
namespace AI;

public class FlowfieldWrapper : IDisposable, PathingManager.IPathingThreadAction
{
    public Flowfield Flowfield;
    public StructList<PathingManager.IPathingThreadActionFlowfield> Actions = new(10);
    public ServerTimeStamp NextRefresh;
    public ServerTimeSpan RefreshDelay;
    /// <summary>
    /// With a 30000 ms RefreshDelay, CheckState reports disposal once NextRefresh is more than
    /// 240000 ms in the past.
    /// </summary>
    public const int REFRESH_DISPOSE_MULTIPLIER = 8;

    public bool RequiresBake => NextRefresh.IsPassed;
    public bool HasActions => Actions.Count > 0;
    public int ActionCount => Actions.Count;

    public static FlowfieldWrapper NewBannerField(Welremex.Vector3Int position, ItemTypes.PathingImpactMovementCostLUT movementCosts)
    {
        // Banner fields get a refresh delay picked at random between 25000 and 35000 ms.
        return new FlowfieldWrapper(
            position,
            ServerManager.ServerSettings.Banner.MonsterPathingRadius,
            25 * 1000,
            35 * 1000,
            movementCosts);
    }

    public FlowfieldWrapper(Vector3Int target,
        int maxRadius,
        int refreshMSMin,
        int refreshMSMax,
        ItemTypes.PathingImpactMovementCostLUT movementCosts)
        : this(target, maxRadius, ServerTimeSpan.FromRandom(refreshMSMin, refreshMSMax), movementCosts) { }

    public FlowfieldWrapper(Vector3Int target,
        int maxRadius,
        ServerTimeSpan refreshDelay,
        ItemTypes.PathingImpactMovementCostLUT movementCosts)
        : this(refreshDelay)
    {
        // Runs after the chained constructor has created the Flowfield with Flowfield.New().
        Flowfield.Setup((int3)target, maxRadius, movementCosts);
        this.NextRefresh = new ServerTimeStamp();
    }

    public FlowfieldWrapper(ServerTimeSpan refreshDelay)
    {
        this.NextRefresh = new ServerTimeStamp();
        this.RefreshDelay = refreshDelay;
        this.Flowfield = Flowfield.New();
    }

    public void CheckState(out bool hasActions, out bool requiresBake, out bool requiresDisposal)
    {
        hasActions = this.Actions.Count > 0;
        long ms = this.NextRefresh.TimeSinceThis;
        if (this.NextRefresh.IsPassed)
        {
            // We should do a rebake!
            if (this.NextRefresh.Milliseconds > 0 && ms > this.RefreshDelay.Milliseconds * REFRESH_DISPOSE_MULTIPLIER)
            {
                // Reached only when the stamp's Milliseconds is above zero and it is overdue by
                // more than 8 delays; a stamp with Milliseconds of zero or less is reported for
                // baking instead, however late.
                requiresDisposal = true;
                requiresBake = false;
                return;
            }

            requiresBake = true;
            requiresDisposal = false;
            return;
        }

        requiresDisposal = false;
        // Only checked while the schedule is not yet due; the flag is cleared here, so one request
        // yields one bake report.
        if (Flowfield.NeedsRefresh)
        {
            requiresBake = true;
            Flowfield.NeedsRefresh = false;
            return;
        }

        requiresBake = false;
    }

    public void QueueAction(PathingManager.IPathingThreadActionFlowfield action)
    {
        this.Actions.Add(action);
    }

    public void Reset(Vector3Int target,
        int maxRadius,
        ItemTypes.PathingImpactMovementCostLUT movementCosts)
    {
        // Actions already queued are kept; only the schedule and the field setup change.
        this.NextRefresh = new ServerTimeStamp();
        this.Flowfield.Setup((int3)target, maxRadius, movementCosts);
    }

    public void Dispose()
    {
        // Queued actions are dropped without being run.
        this.Actions.Clear();
        this.Flowfield.Dispose();
    }

    public void PathingThreadAction(PathingManager.PathingContext context)
    {
        context.Pathing.TryBakeFlowfield(ref context, ref Flowfield);
    }

    public void PrepareBake()
    {
        // The next refresh is timed from when the bake is prepared, not from when it finishes.
        Flowfield.PrepareBake();
        this.NextRefresh = ServerTimeStamp.Now.Add(RefreshDelay);
    }
}

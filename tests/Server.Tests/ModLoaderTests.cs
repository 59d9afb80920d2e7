/*
 * Checks the mod loader's callback ordering and the main-thread queue, both without a running
 * server. Callbacks must run in ascending priority unless a dependency puts one elsewhere, and a
 * callback that throws must not stop the others. Queued main-thread actions must each run once,
 * even when one of them throws.
 */
using System.Collections.Generic;
using Xunit;

public class ModLoaderTests
{
    [Fact]
    public void CallbacksRunByDependenciesThenPriorityAndSurviveAFailure()
    {
        var ran = new List<string>();
        var list = new ModLoader.Callback();
        list.AddCallback(() => ran.Add("a"), new ModLoader.ModCallbackDescription("a") { Priority = 5 });
        var b = new ModLoader.ModCallbackDescription("b") { Priority = -10 };
        b.DependsOn.Add("a");
        list.AddCallback(() => ran.Add("b"), b);
        var c = new ModLoader.ModCallbackDescription("c") { Priority = 0 };
        c.ProvidesFor.Add("a");
        // c runs first and throws, yet d, a and b still run, and Invoke does not pass the
        // exception on.
        list.AddCallback(() => { ran.Add("c"); throw new System.InvalidOperationException("fails"); }, c);
        list.AddCallback(() => ran.Add("d"), new ModLoader.ModCallbackDescription("d") { Priority = 1 });
        list.Sort();
        list.Invoke();
        // Priorities order c (0), d (1) and a (5); b's -10 would put it first, but it depends on a
        // and so runs last.
        Assert.Equal(new[] { "c", "d", "a", "b" }, ran);
    }

    [Fact]
    public void MainThreadActionsQueuedFromAnotherThreadRunOnceThoughOneFails()
    {
        var ran = new List<string>();
        ThreadManager.InvokeOnMainThreadFrameOffset(() => { ran.Add("a"); throw new System.InvalidOperationException("fails"); }, -1);
        ThreadManager.InvokeOnMainThreadFrameOffset(() => ran.Add("b"), 0);
        // The throwing action's exception escapes from the first ExecuteMainThread call.
        Assert.Throws<System.InvalidOperationException>(ThreadManager.ExecuteMainThread);
        ThreadManager.ExecuteMainThread();
        ThreadManager.ExecuteMainThread();
        // Over three calls each action ran exactly once, in order, so the one that failed was not
        // run again.
        Assert.Equal(new[] { "a", "b" }, ran);
    }
}

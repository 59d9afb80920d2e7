/*
 * Runs ordered shutdown work and tracks background shutdown tasks. OnQuit stores actions under an
 * order key. Kill sets the quitting flag, drains the heap under its lock and then clears isAlive,
 * so a second Kill does nothing. StartAsyncQuitToComplete runs work on the thread pool and bumps
 * two shared counters, and WaitForQuits polls their difference until every started task has
 * finished.
 */
namespace Welremex {
  [ModLoader.ModManager]
  public static class Application {
    public static bool IsAlive {
      get {
        return Application.isAlive;
      }
    }

    public static bool IsQuiting {
      get {
        return Application.isQuiting;
      }
    }

    public static bool IsQuitQueued {
      get {
        return Application.isQuitQueued;
      }
    }

    /// <summary>
    /// ToComplete is raised before the task starts, so a waiter never sees zero pending while the
    /// task is still queued. The continuation raises Completed even when the action throws, so a
    /// failing task is logged rather than holding WaitForQuits forever.
    /// </summary>
    public static void StartAsyncQuitToComplete(System.Action action) {
      System.Threading.Interlocked.Increment(ref Application.OnQuitWaitsToComplete);
      System.Threading.Tasks.Task.Run(action).ContinueWith(task => {
        if(task.IsFaulted) {
          Log.WriteException("Error executing async quit method:", task.Exception);
        }

        System.Threading.Interlocked.Increment(ref Application.OnQuitWaitsCompleted);
      });
    }

    public static void OnQuit(int order, System.Action doThing, string description) {
      lock(Application.OnQuitActions) {
        Application.OnQuitActions.Add(order, new Application.OnQuitAction(doThing, description));
      }
    }

    public static void QueueKill() {
      if(!Application.isQuitQueued) {
        Application.isQuitQueued = true;
      }
    }

    public static void Kill() {
      if(Application.isAlive) {
        Application.isQuiting = true;
        lock(Application.OnQuitActions) {
          var beginSize = Application.OnQuitActions.Count;     // for log purposes
          var index = 0;
          // Monitor locks are reentrant, so an action that calls OnQuit on this thread adds to the
          // heap and is run by this same loop, because the loop rechecks Count. beginSize stays
          // the starting count, so the logged #n/m can then exceed m.
          while(Application.OnQuitActions.Count > 0) {
            // A throwing action is logged and skipped so the remaining actions still run.
            try {
              Application.OnQuitActions.ExtractValueMin().Invoke(index, beginSize);
            }
            catch(System.Exception ex) {
              Log.WriteException("Exception in OnQuit action: ", ex);
            }

            index++;
          }
        }

        Log.Write("OnQuit complete.");
        Application.isAlive = false;
      }
    }

    [ModLoader.ModCallback(ModLoader.EModCallbackType.OnQuit, "welremex.shared.waitforasyncquitsearly", -1000)]
    [ModLoader.ModCallback(ModLoader.EModCallbackType.OnQuit, "welremex.shared.waitforasyncquitslate", 1000)]
    [ModLoader.ModDocumentation("Waits for async items to complete (mostly from autosaving)")]
    public static void WaitForQuits() {
      for(; ; ) {
        // Example: three async quits started and one finished gives 3 - 1 = 2, so it logs and
        // sleeps 100 ms. It returns only once the difference reaches zero or below.
        var size = Application.ReadVariable(ref OnQuitWaitsToComplete)  - Application.ReadVariable(ref OnQuitWaitsCompleted);
        if(size <= 0) {
          break;
        }

        Log.Write("Waiting for {0} async onquits to complete", size);
        System.Threading.Thread.Sleep(100);
      }
    }

    public static void WaitForQuitsNoLogging() {
      for(; ; ) {
        var size = Application.ReadVariable(ref OnQuitWaitsToComplete) - Application.ReadVariable(ref OnQuitWaitsCompleted);
        if(size <= 0) {
          break;
        }
        System.Threading.Thread.Sleep(25);
      }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    static int ReadVariable(ref int var) {
      // Swapping in 0 only when the value already is 0 leaves it unchanged either way, so this is
      // an atomic read of the current value.
      return System.Threading.Interlocked.CompareExchange(ref var, 0, 0);
    }

    static bool isQuitQueued  = false;
    static bool isAlive       = true;
    static bool isQuiting     = false;

    static Welremex.Collections.BinaryHeap<int, Application.OnQuitAction> OnQuitActions = new Welremex.Collections.BinaryHeap<int, Application.OnQuitAction>(20, null);

    public static int OnQuitWaitsToComplete  = 0;
    public static int OnQuitWaitsCompleted   = 0;

    struct OnQuitAction {
      readonly System.Action action;
      readonly string description;

      public OnQuitAction(System.Action action, string description) {
        this.action       = action;
        this.description  = description;
      }

      public void Invoke(int idx, int idxMax) {
        Log.Write("Invoking OnQuitAction #{0}/{1}: {2}", idx + 1, idxMax, this.description);
        this.action?.Invoke();
      }
    }
  }
}

/*
 * Lets any thread schedule actions to run on the main thread right away, at a later Welremex.Time
 * second, or at a Unity frame number. ExecuteMainThread runs them, and a mod callback calls it at
 * the start and end of each update. Callers on the main thread go to plain heaps and a queue;
 * other threads go to the threadsafe counterparts, so the main-thread set needs no locking.
 * SetMainThread must run on the main thread first, since IsMainThread compares against the id it
 * stores. QueueUserWorkItem instead hands work to the thread pool, with exceptions logged.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Welremex.Collections;
using Welremex.Collections.Threadsafe;

public static class ThreadManager
{
	private static int mainThreadID;

	// threadsafe collections, filled from other threads
	private static ThreadedBinaryHeap<double, Action> actionsFuture = new ThreadedBinaryHeap<double, Action>(32, null);
	private static ThreadedBinaryHeap<int, Action> actionsFutureFrame = new ThreadedBinaryHeap<int, Action>(32, null);
	private static ThreadedQueue<Action> actionsThisFrame = new ThreadedQueue<Action>(4);

	// main thread only collections
	private static BinaryHeap<double, Action> mainActionsFuture = new BinaryHeap<double, Action>(32, null);
	private static BinaryHeap<int, Action> mainActionsFutureFrame = new BinaryHeap<int, Action>(32, null);
	private static Queue<Action> mainActionsThisFrame = new Queue<Action>();

	/// <summary>
	/// Due threaded timed actions, collected under the lock and run afterwards; kept across calls
	/// so entries left behind by a throwing action run first next time.
	/// </summary>
	private static List<Action> actionsBuffer = new List<Action>();

	public static bool IsMainThread
	{
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		get { return Environment.CurrentManagedThreadId == mainThreadID; }
	}

	/// <summary>
	/// With UNITY_ASSERTIONS undefined, calls to these Conditional methods, arguments included, are
	/// removed at compile time.
	/// </summary>
	[System.Diagnostics.Conditional("UNITY_ASSERTIONS")]
	public static void BeginSampleMainThread(string sample)
	{
		_ = IsMainThread;
	}

	[System.Diagnostics.Conditional("UNITY_ASSERTIONS")]
	public static void EndSampleMainThread()
	{
		_ = IsMainThread;
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	[System.Diagnostics.Conditional("UNITY_ASSERTIONS")]
	public static void AssertIsMainThread()
	{
	}

	/// <summary>
	/// Checks even in builds without assertions, and only logs, so the caller keeps running.
	/// </summary>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static void AssertIsMainThreadUncoditional(string context)
	{
		if (!IsMainThread)
		{
			Welremex.Log.WriteError("Method is mainthread only! context: " + context);
		}
	}

	public static void QueueUserWorkItem(Action action)
	{
		System.Threading.ThreadPool.QueueUserWorkItem(obj =>
		{
			try
			{
				action();
			}
			catch (Exception e)
			{
				Welremex.Log.WriteException("Error in ThreadPool item:", e);
			}
		});
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static void InvokeOnMainThread(Action action)
	{
		if (IsMainThread)
		{
			mainActionsThisFrame.Enqueue(action);
			return;
		}
		actionsThisFrame.Enqueue(action);
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static void InvokeOnMainThread(Action action, double secondsTillInvoke)
	{
		// Stored as an absolute time: at 10.0 s with a 2.5 s delay the key is 12.5, and the action
		// runs on the first pass where now exceeds 12.5.
		double invokeTime = Welremex.Time.SecondsSinceStartDouble + secondsTillInvoke;
		if (IsMainThread)
		{
			mainActionsFuture.Add(invokeTime, action);
			return;
		}
		actionsFuture.Add(invokeTime, action);
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static void InvokeOnMainThreadTime(Action action, double secondsSinceStart)
	{
		if (IsMainThread)
		{
			mainActionsFuture.Add(secondsSinceStart, action);
			return;
		}
		actionsFuture.Add(secondsSinceStart, action);
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static void InvokeOnMainThreadFrameNumber(Action action, int frameCount)
	{
		if (IsMainThread)
		{
			mainActionsFutureFrame.Add(frameCount, action);
			return;
		}
		actionsFutureFrame.Add(frameCount, action);
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static void InvokeOnMainThreadFrameOffset(Action action, int frameOffset)
	{
		// An offset of 0 keys the current frame, which passes the <= test on the next pass,
		// possibly the end-of-update pass in this same frame.
		frameOffset += UnityEngine.Time.frameCount;
		if (IsMainThread)
		{
			mainActionsFutureFrame.Add(frameOffset, action);
			return;
		}
		actionsFutureFrame.Add(frameOffset, action);
	}

	public static void SetMainThread()
	{
		mainThreadID = Environment.CurrentManagedThreadId;
	}

	/// <summary>
	/// actionsBuffer is not emptied here.
	/// </summary>
	public static void Clear()
	{
		actionsFuture.Clear();
		actionsFutureFrame.Clear();
		actionsThisFrame.Clear();
		mainActionsFuture.Clear();
		mainActionsFutureFrame.Clear();
		mainActionsThisFrame.Clear();
	}

	public static void ExecuteMainThread()
	{
		double now = Welremex.Time.SecondsSinceStartDouble;
		int frame = UnityEngine.Time.frameCount;

		// collect due actions under the lock, invoke them after releasing it
		ref Welremex.Threading.ReadWriteSpinLock futureLock = ref actionsFuture.UnsafeInternalSpinLock;
		futureLock.EnterWriter();
		try
		{
			ref BinaryHeap<double, Action> futureHeap = ref actionsFuture.UnsafeInternalBinaryHeap;
			// Timed keys are due only when strictly before now; frame keys below are due at or
			// before the current frame.
			while (futureHeap.IsNotEmpty && futureHeap.PeekMinKey() < now)
			{
				actionsBuffer.Add(futureHeap.ExtractValueMin());
			}
		}
		finally
		{
			futureLock.ExitWriter();
		}

		ref Welremex.Threading.ReadWriteSpinLock futureFrameLock = ref actionsFutureFrame.UnsafeInternalSpinLock;
		futureFrameLock.EnterWriter();
		try
		{
			ref BinaryHeap<int, Action> futureFrameHeap = ref actionsFutureFrame.UnsafeInternalBinaryHeap;
			while (futureFrameHeap.IsNotEmpty && futureFrameHeap.PeekMinKey() <= frame)
			{
				actionsBuffer.Add(futureFrameHeap.ExtractValueMin());
			}
		}
		finally
		{
			futureFrameLock.ExitWriter();
		}

		int done = 0;
		try
		{
			for (; done < actionsBuffer.Count; done++)
			{
				actionsBuffer[done]();
			}
		}
		finally
		{
			// drop the actions that ran (including one that threw); any left run on the next call
			actionsBuffer.RemoveRange(0, Math.Min(done + 1, actionsBuffer.Count));
		}

		// Order per pass: threaded timed, threaded frame, threaded immediate, then the main-thread
		// timed, frame and immediate sets. An exception from an action here propagates out, and
		// items not yet taken wait for the next pass.
		while (actionsThisFrame.TryDequeue(out Action threadedAction))
		{
			threadedAction();
		}

		while (mainActionsFuture.IsNotEmpty && mainActionsFuture.PeekMinKey() < now)
		{
			mainActionsFuture.ExtractValueMin()();
		}

		while (mainActionsFutureFrame.IsNotEmpty && mainActionsFutureFrame.PeekMinKey() <= frame)
		{
			mainActionsFutureFrame.ExtractValueMin()();
		}

		// An action queued onto mainActionsThisFrame while this loop runs is dequeued and run in
		// the same pass.
		while (mainActionsThisFrame.TryDequeue(out Action mainAction))
		{
			mainAction();
		}
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static void Sleep(int ms)
	{
		System.Threading.Thread.Sleep(ms);
	}

	private class Callbacks : ModLoaderInterfaces.IOnUpdateStart, ModLoaderInterfaces.IModCallbackConsumer, ModLoaderInterfaces.IOnUpdateEnd
	{
		/// <summary>
		/// Both hooks drain the actions, so work queued during an update runs before that update
		/// ends instead of a frame later.
		/// </summary>
		[ModLoader.ModCallback("mainthreadactions", -100f)]
		public void OnUpdateStart()
		{
			ThreadManager.ExecuteMainThread();
		}

		[ModLoader.ModCallback("mainthreadactions", 100f)]
		public void OnUpdateEnd()
		{
			ThreadManager.ExecuteMainThread();
		}
	}
}

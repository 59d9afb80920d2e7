/*
 * Keeps the server's simulated clock, which moves forward in whole milliseconds once per frame,
 * and broadcasts it to players. StartFrame runs at the start of each update and EndFrame runs late
 * in it. The real time between them is the last frame's cost, which StartFrame compares with a
 * per-frame budget to nudge ReachedSimSpeed down, or up toward GoalSimSpeed. Each frame's delta
 * goes out as a small tick packet, while speed or pause changes send the full state through
 * WriteFullTickPacket. Reset must run before the first frame.
 */
using Welremex;
using Shared.Networking;

public static class ServerTime
{
	/// <summary>
	/// Real ticks at the end of the last unpaused StartFrame and at the last EndFrame; their
	/// difference, at 10,000 ticks per millisecond, is the measured frame cost.
	/// </summary>
	private static long RealTicksStartFrame;
	private static long RealTicksEndFrame;
	/// <summary>
	/// Fraction of a millisecond left over by rounding, added to the next frame's delta so sim time
	/// does not drift.
	/// </summary>
	private static double LastSimLeftover;
	private static float? _GoalSimSpeedOverride;
	private static bool _IsPaused;

	public static long MillisecondsSinceStart
	{
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		get;
		private set;
	}

	public static int LastDelta
	{
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		get;
		private set;
	}

	public static int DeltaPerTickMax
	{
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		get;
		private set;
	}

	public static float ReachedSimSpeed
	{
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		get;
		private set;
	}

	public static double SecondsSinceStart
	{
		get { return MillisecondsSinceStart * 0.001; }
	}

	public static float? GoalSimSpeedOverride
	{
		get { return _GoalSimSpeedOverride; }
		set
		{
			_GoalSimSpeedOverride = value;
			float tickRate = ServerManager.ServerSettings.Time.ServerTickRate;
			// Raises the frame rate above the tick rate only for speeds above 1: with 20 ticks a
			// second, an override of 3 gives 60 frames and an override of 0.5 keeps 20.
			UnityEngine.Application.targetFrameRate = Math.RoundToInt(tickRate * Math.Max(value ?? 1f, 1f));
			SendFullData();
		}
	}

	public static bool IsPaused
	{
		get { return _IsPaused; }
		set
		{
			if (_IsPaused != value)
			{
				_IsPaused = value;
				SendFullData();
			}
		}
	}

	public static float GoalSimSpeed
	{
		get
		{
			if (!IsPaused)
			{
				return GoalSimSpeedOverride ?? 1f;
			}
			return 0f;
		}
	}

	public static void Reset(ref ServerManager.ServerSettingsData settings)
	{
		DeltaPerTickMax = settings.Time.ServerTimeMillisecondsPerTickMax;
		MillisecondsSinceStart = -1L;
		RealTicksEndFrame = RealTicksStartFrame = Time.TicksSinceStart;
		LastSimLeftover = 0d;
		ReachedSimSpeed = 1f;
	}

	public static void StartFrame()
	{
		// Re-evaluated every frame: paused until the chunk queue exists and has finished its first
		// load, or while players ask for a pause; the setter only broadcasts on a change.
		IsPaused = ServerManager.ChunkQueue == null || !ServerManager.ChunkQueue.CompletedInitialLoad || Players.GetPauseState();
		float simSpeed = GoalSimSpeed;
		// Above speed 1 the frame rate is raised by the speed instead (GoalSimSpeedOverride), so a
		// frame then takes and advances one normal tick's share.
		float frameRateScale = Math.Max(simSpeed, 1f);
		long deltaMilliseconds;
		if (IsPaused || simSpeed <= 0f)
		{
			deltaMilliseconds = 0L;
			UnityEngine.Time.timeScale = 0f;
			LastDelta = 0;
		}
		else
		{
			double lastFrameMilliseconds = (RealTicksEndFrame - RealTicksStartFrame) * 0.0001;
			// Budget for one frame's real time. With 20 ticks a second (50 ms) it is 50 ms at
			// speed 1, 25 ms at speed 0.5, and also 25 ms at speed 2, where the frame rate is
			// doubled.
			double goalFrameMilliseconds = Math.Min(simSpeed, 1f / frameRateScale) * (1000d / ServerManager.ServerSettings.Time.ServerTickRate);
			if (lastFrameMilliseconds > goalFrameMilliseconds)
			{
				// frame took too long, slow the simulation down
				simSpeed = Math.Min(ReachedSimSpeed * 0.995f, simSpeed);
			}
			else if (lastFrameMilliseconds < goalFrameMilliseconds * 0.800000011920929)
			{
				// enough headroom, speed back up towards the goal
				if (ReachedSimSpeed < simSpeed)
				{
					simSpeed = Math.Min(ReachedSimSpeed * 1.005f, simSpeed);
				}
			}
			else
			{
				// Between 80% and 100% of the budget, the previous speed is kept.
				simSpeed = ReachedSimSpeed;
			}

			// Sim milliseconds for this frame: speed 2 at 40 frames gives 1 × 50 = 50 ms per
			// frame, or 2,000 ms per real second; speed 0.5 gives 25 ms per frame.
			double simMilliseconds = simSpeed / frameRateScale * (1000d / ServerManager.ServerSettings.Time.ServerTickRate);
			simMilliseconds += LastSimLeftover;
			// Rounds to the nearest millisecond: 12.3 ms plus a 0.4 leftover is 12.7, sent as 13,
			// with -0.3 carried.
			deltaMilliseconds = (long)(simMilliseconds + 0.5);
			// A delta is never below 1 ms while unpaused, so sim time always moves forward; the
			// leftover is kept as it was rather than carried negative. The speed is the one 1 ms a frame gives at the
			// raised frame rate, so the speed climbs back from it.
			if (deltaMilliseconds < 1L)
			{
				deltaMilliseconds = 1L;
				simSpeed = frameRateScale * ServerManager.ServerSettings.Time.ServerTickRate / 1000f;
			}
			else
			{
				LastSimLeftover = simMilliseconds - deltaMilliseconds;
			}
			ReachedSimSpeed = simSpeed;
			UnityEngine.Time.timeScale = ReachedSimSpeed;
			LastDelta = (int)deltaMilliseconds;
			MillisecondsSinceStart += LastDelta;
			RealTicksStartFrame = Time.TicksSinceStart;
		}

		using (ByteBuilder builder = ByteBuilder.Get())
		{
			builder.Write(ClientMessageType.ServerTimeTick);
			builder.WriteVariable((int)deltaMilliseconds);
			// Clients get speed 0 for a paused frame and the reached speed otherwise.
			builder.Write(deltaMilliseconds == 0L ? 0f : ReachedSimSpeed);
			Players.SendToAll(builder);
		}
	}

	public static void EndFrame()
	{
		RealTicksEndFrame = Time.TicksSinceStart;
	}

	public static void SendFullData(Players.Player player)
	{
		using (ByteBuilder builder = ByteBuilder.Get())
		{
			WriteFullTickPacket(builder);
			NetworkWrapper.Send(builder, player);
		}
	}

	public static void SendFullData()
	{
		using (ByteBuilder builder = ByteBuilder.Get())
		{
			WriteFullTickPacket(builder);
			Players.SendToAll(builder);
		}
	}

	public static void WriteFullTickPacket(ByteBuilder b)
	{
		b.Write(ClientMessageType.ServerTimeFull);
		b.WriteVariable(MillisecondsSinceStart);
		b.WriteVariable(LastDelta);
		b.WriteVariable(DeltaPerTickMax);
		b.Write(GoalSimSpeed);
	}

	public class ServerCallbacks : ModLoaderInterfaces.IOnUpdateStart, ModLoaderInterfaces.IModCallbackConsumer, ModLoaderInterfaces.IOnLateUpdate
	{
		[ModLoader.ModCallback("servertime.startframe", -1000f)]
		public void OnUpdateStart()
		{
			ServerTime.StartFrame();
		}

		[ModLoader.ModCallback("servertime.endframe", 1000f)]
		public void OnLateUpdate()
		{
			ServerTime.EndFrame();
		}
	}
}

/*
 * Keeps the game clock as a TimeSpan. Load sets it from the world's saved ticks, and its callback
 * depends on load_worldsettings, so WorldSettings.Time is already loaded. Update then grows it on
 * every server update, and SendHeartBeat reports it with the scale to one client.
 */
using System;
using Shared.Networking;
using Welremex;

/// <summary>
/// The in-game clock: advances with server time times the settings' GameTimeScale; saved in WorldSettings.Time.
/// </summary>
[ModLoader.ModManager]
public static class TimeCycle
{
    public struct GameTimeSpan
    {
        public TimeSpan Value;

        public GameTimeSpan(TimeSpan value)
        {
            Value = value;
        }

        public static GameTimeSpan FromGameTicks(long ticks) => new GameTimeSpan(new TimeSpan(ticks));

        public static double InverseLerpClamped(GameTimeSpan a, GameTimeSpan b, GameTimeSpan value)
        {
            // When the range is empty or reversed, the result becomes a step: 1 once value reaches
            // b, otherwise 0.
            if (b.Value.Ticks <= a.Value.Ticks)
                return value.Value.Ticks >= b.Value.Ticks ? 1.0 : 0.0;
            // Example: a = 10, b = 30, value = 25 gives 15/20 = 0.75. A value of 40 is clamped to
            // 1.
            return System.Math.Clamp((double)(value.Value.Ticks - a.Value.Ticks) / (b.Value.Ticks - a.Value.Ticks), 0.0, 1.0);
        }

        public static bool operator <(GameTimeSpan a, GameTimeSpan b) => a.Value < b.Value;
        public static bool operator >(GameTimeSpan a, GameTimeSpan b) => a.Value > b.Value;
        public static bool operator <=(GameTimeSpan a, GameTimeSpan b) => a.Value <= b.Value;
        public static bool operator >=(GameTimeSpan a, GameTimeSpan b) => a.Value >= b.Value;
    }

    public static GameTimeSpan TotalTime;

    public static ServerManager.ServerSettingsData.TimeSettings Settings => ServerManager.ServerSettings.Time;

    public static double TotalHours => TotalTime.Value.TotalHours;

    /// <summary>
    /// Ticks within the current day, expressed in hours. For example, 1.5 days gives 12.0.
    /// </summary>
    public static float TimeOfDayHours => (float)(TotalTime.Value.Ticks % TimeSpan.TicksPerDay / (double)TimeSpan.TicksPerHour);

    /// <summary>
    /// TimeSpan.Days counts from 0, so a clock at zero reads "Day 1, 00:00".
    /// </summary>
    public static string FullDate => $"Day {TotalTime.Value.Days + 1}, {TotalTime.Value.Hours:00}:{TotalTime.Value.Minutes:00}";

    [ModLoader.ModCallback(ModLoader.EModCallbackType.AfterSelectedWorld, "welremex.timecycle.load")]
    [ModLoader.ModCallbackDependsOn("load_worldsettings")]
    static void Load()
    {
        TotalTime = GameTimeSpan.FromGameTicks(ServerManager.WorldSettings.Time);
    }

    [ModLoader.ModCallback(ModLoader.EModCallbackType.OnUpdate, "welremex.timecycle.update")]
    static void Update()
    {
        // LastDelta is taken as milliseconds. A GameTimeScale of 60 makes one real second advance
        // one game minute.
        TotalTime.Value += TimeSpan.FromMilliseconds((double)ServerTime.LastDelta * Settings.GameTimeScale);
    }

    /// <summary>
    /// Answers a client's heartbeat: echoes its timestamp with the game clock.
    /// </summary>
    public static void SendHeartBeat(Players.Player player, double clientTime)
    {
        using (ByteBuilder builder = ByteBuilder.Get())
        {
            builder.Write(ClientMessageType.TimeOfDay);
            // The client must read the fields in this order: the echoed client time, total ticks
            // as a long, then the scale as a float.
            builder.Write(clientTime);
            builder.Write(TotalTime.Value.Ticks);
            builder.Write((float)Settings.GameTimeScale);
            NetworkWrapper.Send(builder, player);
        }
    }
}

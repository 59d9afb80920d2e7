/// <summary>
/// A point in server time (ServerTime.MillisecondsSinceStart); default counts as passed.
/// </summary>
public struct ServerTimeStamp
{
    /// <summary>
    /// Milliseconds since server start. A stamp of 0, the default, counts as passed whatever the
    /// clock reads.
    /// </summary>
    public long Milliseconds;

    public ServerTimeStamp(long milliseconds)
    {
        Milliseconds = milliseconds;
    }

    public static ServerTimeStamp Now => new ServerTimeStamp(ServerTime.MillisecondsSinceStart);

    /// <summary>
    /// With the clock at 5000, a stamp of 5000 is passed and a stamp of 5001 is not.
    /// </summary>
    public bool IsPassed => Milliseconds == 0 || Milliseconds <= ServerTime.MillisecondsSinceStart;

    /// <summary>
    /// This is positive once the stamp is passed.
    /// </summary>
    public long TimeSinceThis => ServerTime.MillisecondsSinceStart - Milliseconds;

    /// <summary>
    /// This is negative once the stamp is passed.
    /// </summary>
    public long TimeTillThis => Milliseconds - ServerTime.MillisecondsSinceStart;

    public ServerTimeStamp Add(long milliseconds) => new ServerTimeStamp(Milliseconds + milliseconds);

    public ServerTimeStamp Add(ServerTimeSpan span) => new ServerTimeStamp(Milliseconds + span.Milliseconds);

    /// <summary>
    /// Moves the stamp earlier so it is at most the given milliseconds from now.
    /// </summary>
    public void EnsureAtMost(long millisecondsFromNow)
    {
        // The stamp can only move earlier. With the clock at 1000, a stamp of 5000 and an argument
        // of 2000 becomes 3000, while a stamp of 2500 is left as it is.
        Milliseconds = System.Math.Min(Milliseconds, ServerTime.MillisecondsSinceStart + millisecondsFromNow);
    }

    public static bool operator <(ServerTimeStamp a, ServerTimeStamp b) => a.Milliseconds < b.Milliseconds;
    public static bool operator >(ServerTimeStamp a, ServerTimeStamp b) => a.Milliseconds > b.Milliseconds;
    public static bool operator <=(ServerTimeStamp a, ServerTimeStamp b) => a.Milliseconds <= b.Milliseconds;
    public static bool operator >=(ServerTimeStamp a, ServerTimeStamp b) => a.Milliseconds >= b.Milliseconds;

    /// <summary>
    /// The difference is cast to int for the span, and it is negative if earlier is actually the
    /// later stamp.
    /// </summary>
    public ServerTimeSpan TimeSince(ServerTimeStamp earlier) => new ServerTimeSpan((int)(Milliseconds - earlier.Milliseconds));
}

/*
 * Holds a length of server sim time in whole milliseconds. It converts from seconds or a random
 * range, to an absolute ServerTimeStamp against ServerTime's clock, and to and from the
 * variable-length int wire form.
 */
using Welremex;

public struct ServerTimeSpan
{
	public int Milliseconds;

	public float Seconds
	{
		get { return Milliseconds * 0.001f; }
	}

	public bool IsNonInstant
	{
		get { return Milliseconds > 0; }
	}

	public static ServerTimeSpan CurrentDelta
	{
		// The last frame's advance, which is 0 while paused.
		get { return new ServerTimeSpan(ServerTime.LastDelta); }
	}

	public ServerTimeSpan(int milliseconds)
	{
		Milliseconds = milliseconds;
	}

	public void Reset()
	{
		Milliseconds = 0;
	}

	public ServerTimeSpan Add(int milliseconds)
	{
		return new ServerTimeSpan(Milliseconds + milliseconds);
	}

	public ServerTimeStamp ToTimeStamp()
	{
		// The absolute stamp is the current sim time plus this span.
		return new ServerTimeStamp(ServerTime.MillisecondsSinceStart + Milliseconds);
	}

	public void Serialize(ByteBuilder b)
	{
		b.WriteVariable(Milliseconds);
	}

	public static ServerTimeSpan FromDeserialize(ByteReader r)
	{
		return new ServerTimeSpan(r.ReadVariableInt());
	}

	public static ServerTimeSpan FromRandom(int minimumMilliseconds, int maximumMilliseconds)
	{
		return new ServerTimeSpan(Random.Next(minimumMilliseconds, maximumMilliseconds));
	}

	public static ServerTimeSpan FromSeconds(float seconds)
	{
		return new ServerTimeSpan(Math.RoundToInt(seconds * 1000f));
	}

	public static ServerTimeSpan FromSeconds(double seconds)
	{
		// The double is narrowed to float before scaling, e.g. 0.0167 s becomes 16.7 and then 17
		// ms.
		return new ServerTimeSpan(Math.RoundToInt((float)seconds * 1000f));
	}

	public void Deserialize(ByteReader r)
	{
		Milliseconds = r.ReadVariableInt();
	}
}

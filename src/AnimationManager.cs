/*
 * Sends an animation state for a block position to nearby players as a type 76 client message.
 * Every public method funnels into one of two writers, which differ only in whether a layer and
 * progress pair is included. Overloads without timeLeft pass -1f in its place.
 */
using Welremex;
using Shared.Networking;

public class AnimationManager
{
	/// <summary>
	/// Pausing sends isAnimating and isLooping as false with timeLeft -1f, to players within
	/// targetPlayerRange (default 150) of position.
	/// </summary>
	public void PauseAnimation(Vector3Int position, ushort type, int targetPlayerRange = 150)
	{
		SetAnimationState(position, type, false, false, -1f, targetPlayerRange);
	}
	// Continue an animation from its previous position. You can also use ContinueAnimation(position, type, isLooping, timeLeft, targetPlayerRange) to set the timeLeft manually
	public void ContinueAnimation(Vector3Int position, ushort type, bool isLooping, int targetPlayerRange = 150)
	{
		SetAnimationState(position, type, true, isLooping, -1f, targetPlayerRange);
	}
	// Continue an animation from its previous position and setting the remaining animation time
	public void ContinueAnimation(Vector3Int position, ushort type, bool isLooping, float timeLeft, int targetPlayerRange = 150)
	{
		SetAnimationState(position, type, true, isLooping, timeLeft, targetPlayerRange);
	}
	/// <summary>
	/// This is the short form with no layer or progress, and -1f is sent as timeLeft.
	/// </summary>
	public void SetAnimationState(Vector3Int position, ushort type, bool isAnimating, bool isLooping, int targetPlayerRange = 150)
	{
		SetAnimationState(position, type, isAnimating, isLooping, -1f, targetPlayerRange);
	}
	public void SetAnimationState(Vector3Int position, ushort type, bool isAnimating, bool isLooping, float timeLeft, int targetPlayerRange = 150)
	{
		using (ByteBuilder byteBuilder = ByteBuilder.Get())
		{
			byteBuilder.Write((ClientMessageType)(ushort)76);
			byteBuilder.WriteVariable(position);
			byteBuilder.WriteVariable(type);
			// This leading flag marks whether a layer and progress pair follows. Here it is false,
			// so isAnimating comes straight after type.
			byteBuilder.Write(false);
			byteBuilder.Write(isAnimating);
			byteBuilder.Write(isLooping);
			byteBuilder.Write(timeLeft); // Time left in seconds
			Players.SendToNearbyDrawDistance(position, byteBuilder, targetPlayerRange);
		}
	}
	/// <summary>
	/// This is the layered form with -1f passed as timeLeft.
	/// </summary>
	public void SetAnimationState(Vector3Int position, ushort type, bool isAnimating, bool isLooping, int currentLayer, float currentProgress, int targetPlayerRange = 150)
	{
		SetAnimationState(position, type, isAnimating, isLooping, currentLayer, currentProgress, -1f, targetPlayerRange);
	}
	public void SetAnimationState(Vector3Int position, ushort type, bool isAnimating, bool isLooping, int currentLayer, float currentProgress, float timeLeft, int targetPlayerRange = 150)
	{
		using (ByteBuilder byteBuilder = ByteBuilder.Get())
		{
			byteBuilder.Write((ClientMessageType)(ushort)76);
			byteBuilder.WriteVariable(position);
			byteBuilder.WriteVariable(type);
			// The flag is true here, so currentLayer is written as a variable-length int and
			// currentProgress as a float before the state, loop and timeLeft fields shared with
			// the short form.
			byteBuilder.Write(true);
			byteBuilder.WriteVariable(currentLayer);
			byteBuilder.Write(currentProgress);
			byteBuilder.Write(isAnimating);
			byteBuilder.Write(isLooping);
			byteBuilder.Write(timeLeft); // Time left in seconds
			Players.SendToNearbyDrawDistance(position, byteBuilder, targetPlayerRange);
		}
	}
}

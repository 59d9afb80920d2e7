using NPC;
using Welremex;

namespace Shared
{
	/// <summary>
	/// Used exclusively for client-side knowledge of unlocked options, sent at Login and whenever a player unlocks some thing.
	/// See ClientMessageData.
	/// </summary>
	public struct ScienceUnlockClient
	{
		/// <summary>
		/// The meaning of Payload depends on this type; Invalid is 0 so a default-constructed value
		/// reads as invalid.
		/// </summary>
		public enum EType : byte
		{
			Invalid = 0,
			Recipe,
			NPCType,
			ThreatIncrease,
		}

		public EType UnlockType;
		public uint Payload;

		public ScienceUnlockClient(EType unlockType, uint payload)
		{
			this.UnlockType = unlockType;
			this.Payload = payload;
		}
	}
}

using Lua;
using Newtonsoft.Json;
using Welremex;

namespace Shared
{
	/// <summary>
	/// Sent by players to the server whenever they click on something.
	/// Has wide ranging interfaces from raycasts to crop harvesting to input to UI.
	/// Players can generate a fake one and send it to server to trigger UI's etc,
	/// UI's are built on the knowledge this could have come from anywhere so will only use the given data.
	/// </summary>
	public class PlayerClickedData
	{
		private static ObjectPool<PlayerClickedData> PoolClick = new ObjectPool<PlayerClickedData>(null);
		private static ObjectPool<VoxelHit> PoolBlockHit = new ObjectPool<VoxelHit>(null);
		private static ObjectPool<ControlledMeshHit> PoolControlledMeshHit = new ObjectPool<ControlledMeshHit>(null);
		private static ObjectPool<NPCHit> PoolNPCHit = new ObjectPool<NPCHit>(null);

		public enum EClickSource : byte
		{
			/// <summary>
			/// The player did a raycast from their eyes into the world.
			/// This means they clicked on visible stuff that way in first-person mode.
			/// </summary>
			FirstPerson,

			/// <summary>
			/// The player is in top-down mode and the crosshair ray was not originating from the eyes.
			/// Done in top-down mode because the player can only build through plane intersects in that mode.
			/// Determines what the raycast can hit and prevents things that should only be huddable from first-person.
			/// </summary>
			TopDown,
		}

		public enum EClickType : byte
		{
			/// <summary>The left button on a mouse, or the primary button on the build bar</summary>
			Left   ,

			/// <summary>The right button on a mouse, or the alternate button on the build bar</summary>
			Right  ,

			/// <summary>Reserved for things that can be done when hovering over a target</summary>
			Hover  ,
		}

		public enum EHitType : byte
		{
			/// <summary>
			/// Player did a general air press ie targeted an open sky or pressed a button on the bar
			/// </summary>
			Missed,

			/// <summary>
			/// Player hit a block
			/// </summary>
			Block,

			/// <summary>
			/// Player hit an NPC
			/// </summary>
			NPC,

			/// <summary>
			/// Player hit something inside a mesh controlled by the Controller ItemType
			/// </summary>
			ControlledMesh,
		}

		public enum EConsumedType : byte
		{
			/// <summary>No one has done it yet</summary>
			Not,

			/// <summary>The player triggered a valid UIHook and the UI is now open on their end</summary>
			TriggeredUI,

			/// <summary>The player used the item as a tool; doesn't mean the tool had a function, just that the player thought it was usable as a tool</summary>
			UsedAsTool,

			/// <summary>The player modified terrain with this click in the moddable sense (not crops or block planters)</summary>
			ChangedBlock,

			/// <summary>The player tried building something but it was invalid</summary>
			InvalidBuild,

			/// <summary>Used by third-party code (ie mods), meaning generally "we did something, don't continue handling this"</summary>
			UsedByMod,

			/// <summary>Used for future compatibility, previously</summary>
			Reserved,
		}

		/// <summary>
		/// Any value other than Not counts as consumed, including InvalidBuild and Reserved.
		/// </summary>
		public bool IsConsumed => ConsumedType != EConsumedType.Not;

		/// <summary>
		/// Field order here must match PoolGet(ByteReader) exactly, since the reader consumes the
		/// stream positionally with no tags or lengths.
		/// </summary>
		public void WriteTo(ByteBuilder data)
		{
			data.Write(PlayerEyePosition);
			data.Write(PlayerAimDirection);
			data.WriteVariable(TypeSelected);
			data.Write(InventoryIndexSelected);
			data.WriteVariable(TypeToBuild);
			data.Write((byte)HitType);
			data.Write((byte)ClickSource);
			data.Write((byte)ClickType);
			data.Write((byte)ConsumedType);
			data.Write(OnBuildCooldown);
			data.Write(IsHoldingButton);
			// Hit data is written only when present; the reader decides whether to read it from
			// HitType, so HitType must agree with hitData or the stream desynchronises.
			hitData?.Write(data);
			// RotationTool comes after the hit payload, so it can only be read once the hit data
			// has been consumed.
			data.Write((byte)RotationTool);
		}

		/// <summary>
		/// The common base for hit payloads; each subclass writes DistanceToHit first and reads it
		/// back first.
		/// </summary>
		public abstract class BaseHitData
		{
			public float DistanceToHit = 0;

			public abstract void Write(ByteBuilder builder);
			public abstract void Read(ByteReader reader);
		}

		public class VoxelHit : BaseHitData
		{
			public Vector3Int BlockHit;
			public VoxelSide SideHit;
			public ushort TypeHit;
			public ushort TypeBuildCurrent;
			public int TypeColliderIndexHit;

			public void SetData(float distance, Vector3Int blockHit, VoxelSide sideHit, ushort typeHit, int colliderIndexHit, ushort typeBuildCurrent)
			{
				DistanceToHit = distance;
				BlockHit = blockHit;
				SideHit = sideHit;
				TypeHit = typeHit;
				TypeColliderIndexHit = colliderIndexHit;
				TypeBuildCurrent = typeBuildCurrent;
			}

			/// <summary>Calculate what the build position would be if Build were to happen this tick</summary>
			public Vector3Int PositionBuild => SideHit switch {
				VoxelSide.xMin => BlockHit.Add(-1,  0,  0),
				VoxelSide.xPlus => BlockHit.Add( 1,  0,  0),
				VoxelSide.yPlus => BlockHit.Add( 0,  1,  0),
				VoxelSide.yMin => BlockHit.Add( 0, -1,  0),
				VoxelSide.zPlus => BlockHit.Add( 0,  0,  1),
				VoxelSide.zMin => BlockHit.Add( 0,  0, -1),
				_ => BlockHit
			};

			/// <summary>Calculate simple offset away from sidehit</summary>
			public Vector3Byte BuildOffset => SideHit switch {
				VoxelSide.xMin => new Vector3Byte(-1,  0,  0),
				VoxelSide.xPlus => new Vector3Byte( 1,  0,  0),
				VoxelSide.yPlus => new Vector3Byte( 0,  1,  0),
				VoxelSide.yMin => new Vector3Byte( 0, -1,  0),
				VoxelSide.zPlus => new Vector3Byte( 0,  0,  1),
				VoxelSide.zMin => new Vector3Byte( 0,  0, -1),
				_ => Vector3Byte.zero
			};


			/// <summary>
			/// Must mirror Write field for field; a change to one side alone misreads every
			/// following byte.
			/// </summary>
			public override void Read(ByteReader reader)
			{
				DistanceToHit = reader.ReadF32();
				BlockHit = reader.ReadVector3Int();
				SideHit = (VoxelSide)reader.ReadU8();
				TypeHit = reader.ReadVariableUShort();
				TypeColliderIndexHit = reader.ReadVariableInt();
				TypeBuildCurrent = reader.ReadVariableUShort();
			}

			public override void Write(ByteBuilder builder)
			{
				builder.Write(DistanceToHit);
				builder.Write(BlockHit);
				builder.Write((byte)SideHit);
				builder.WriteVariable(TypeHit);
				builder.WriteVariable(TypeColliderIndexHit);
				builder.WriteVariable(TypeBuildCurrent);
			}
		}

		public class NPCHit : BaseHitData
		{
			public NPC.NPCID NPCID;
			public UnityEngine.Vector3 NPCLocalHitPosition;

			/// <summary>
			/// Mirrors Write: distance, then the NPC id as a variable int, then the local hit
			/// position.
			/// </summary>
			public override void Read(ByteReader reader)
			{
				DistanceToHit = reader.ReadF32();
				NPCID = new NPC.NPCID(reader.ReadVariableInt());
				NPCLocalHitPosition = reader.ReadVector3Single();
			}

			public override void Write(ByteBuilder builder)
			{
				builder.Write(DistanceToHit);
				builder.WriteVariable(NPCID.id);
				builder.Write(NPCLocalHitPosition);
			}
		}

		public class ControlledMeshHit : BaseHitData
		{
			public int MeshID;
			public int MeshBoxIndexHit;
			public UnityEngine.Vector3 MeshLocalHitPosition;

			/// <summary>
			/// Mirrors Write: distance, mesh id, box index, then local position.
			/// </summary>
			public override void Read(ByteReader reader)
			{
				DistanceToHit = reader.ReadF32();
				MeshID = reader.ReadVariableInt();
				MeshBoxIndexHit = reader.ReadVariableInt();
				MeshLocalHitPosition = reader.ReadVector3Single();
			}

			public override void Write(ByteBuilder builder)
			{
				builder.Write(DistanceToHit);
				builder.WriteVariable(MeshID);
				builder.WriteVariable(MeshBoxIndexHit);
				builder.Write(MeshLocalHitPosition);
			}
		}


		/// <summary>
		/// Kept private so it can only change through SetHit, which keeps HitType in step with the
		/// payload type.
		/// </summary>
		private BaseHitData hitData = null;

		public UnityEngine.Vector3 PlayerEyePosition;
		public UnityEngine.Vector3 PlayerAimDirection;
		public ushort TypeSelected;
		public ushort TypeToBuild;
		public EHitType HitType;
		public EClickType ClickType;
		public EClickSource ClickSource;
		public EConsumedType ConsumedType;
		public bool OnBuildCooldown;
		public bool IsHoldingButton;
		public VoxelSide RotationTool;
		public sbyte InventoryIndexSelected;

		/// <summary>
		/// For pooling / internal use only.
		/// </summary>
		public PlayerClickedData() {}

		/// <summary>
		/// Throws rather than returning null, so callers should check HitType first.
		/// </summary>
		public VoxelHit GetVoxelHit()
		{
			if (hitData is not VoxelHit voxelHit)
				throw new System.InvalidOperationException("wasn't a voxel hit");
			return voxelHit;
		}

		public ControlledMeshHit GetControlledMeshHit()
		{
			if (hitData is not ControlledMeshHit hit)
				throw new System.InvalidOperationException("wasn't a controlled mesh hit");
			return hit;
		}

		public NPCHit GetNPCHit()
		{
			if (hitData is not NPCHit hit)
				throw new System.InvalidOperationException("wasn't a npc hit");
			return hit;
		}

		public float GetDistanceToHit()
		{
			if (hitData == null)
				throw new System.InvalidOperationException("wasn't a hit at all");
			return hitData.DistanceToHit;
		}

		/// <summary>
		/// Walks the aim ray by the hit distance; with eye (0,2,0), aim (1,0,0) and distance 3 this
		/// gives (3,2,0). It throws on a miss.
		/// </summary>
		public UnityEngine.Vector3 GetExactHitPositionWorld()
		{
			return PlayerEyePosition + PlayerAimDirection * GetDistanceToHit();
		}

		/// <summary>
		/// Exact type checks are used, so a subclass of a hit type is rejected with an exception
		/// rather than treated as its base.
		/// </summary>
		public void SetHit(BaseHitData data)
		{
			hitData = data;
			if (data == null)
			{
				HitType = EHitType.Missed;
				return;
			}

			if (data.GetType() == typeof(VoxelHit))
				HitType = EHitType.Block;
			else if (data.GetType() == typeof(ControlledMeshHit))
				HitType = EHitType.ControlledMesh;
			else if (data.GetType() == typeof(NPCHit))
				HitType = EHitType.NPC;
			else
				throw new System.ArgumentException($"Unexpected arg type {data.GetType()}");
		}

		#region Pooling

		/// <summary>
		/// Preferred way to resolve a PlayerClicked at runtime.
		/// </summary>
		public static PlayerClickedData PoolGet()
		{
			// Only HitType is reset; every other field keeps whatever the previous user left in
			// the pooled instance.
			var data = PoolClick.Get();
			data.HitType = EHitType.Missed;
			return data;
		}

		/// <summary>
		/// Preferred way to resolve a VoxelHit at runtime.
		/// Can resolve different types of baseHitData in theory as long as you set the HitType appropriately outside of here.
		/// </summary>
		public static T PoolGet<T>() where T : BaseHitData
		{
			if (typeof(T) == typeof(VoxelHit))
			{
				return (T)(object)PoolBlockHit.Get();
			} else if (typeof(T) == typeof(NPCHit))
			{
				return (T)(object)PoolNPCHit.Get();
			} else if (typeof(T) == typeof(ControlledMeshHit))
			{
				return (T)(object)PoolControlledMeshHit.Get();
			}

			throw new System.ArgumentException($"Unexpected basehitdata generic type {typeof(T)}");
		}

		/// <summary>
		/// This is how we resolve this for networking incoming data.
		/// </summary>
		public static PlayerClickedData PoolGet(ByteReader data)
		{
			var ret = PoolClick.Get();

			ret.PlayerEyePosition = data.ReadVector3Single();
			ret.PlayerAimDirection = data.ReadVector3Single();
			ret.TypeSelected = data.ReadVariableUShort();
			ret.InventoryIndexSelected = data.ReadS8();
			ret.TypeToBuild = data.ReadVariableUShort();
			ret.HitType = (EHitType)data.ReadU8();
			ret.ClickSource = (EClickSource)data.ReadU8();
			ret.ClickType = (EClickType)data.ReadU8();
			ret.ConsumedType = (EConsumedType)data.ReadU8();
			ret.OnBuildCooldown = data.ReadBool();
			ret.IsHoldingButton = data.ReadBool();

			// Missed and any unknown HitType byte leave hitData null, so no hit payload is read.
			switch (ret.HitType)
			{
				case EHitType.Block:
					ret.hitData = PoolBlockHit.Get();
					break;
				case EHitType.ControlledMesh:
					ret.hitData = PoolControlledMeshHit.Get();
					break;
				case EHitType.NPC:
					ret.hitData = PoolNPCHit.Get();
					break;
				// hitData is not cleared in this branch, so it only stays null if the pooled
				// instance came back with it null, which PoolReturn ensures.
				default:
					break;
			}
			ret.hitData?.Read(data);
			ret.RotationTool = (VoxelSide)data.ReadU8();

			return ret;
		}

		public static void PoolReturn(PlayerClickedData data)
		{
			// HitType selects the pool the payload goes back to, so it has to describe hitData
			// when this is called.
			switch (data.HitType)
			{
				case EHitType.Block:
					PoolBlockHit.Return(data.hitData as VoxelHit);
					break;
				case EHitType.ControlledMesh:
					PoolControlledMeshHit.Return(data.hitData as ControlledMeshHit);
					break;
				case EHitType.NPC:
					PoolNPCHit.Return(data.hitData as NPCHit);
					break;
			}
			// Clearing the reference keeps the returned hit from being shared through the next use
			// of this click object.
			data.hitData = null;

			// The caller must not use data after this call, because the same instance can be
			// handed out again.
			PoolClick.Return(data);
		}
		#endregion

		#region LuaHelper

		/// <summary>
		/// Fills a Lua table with the strings scripts expect. Unknown click source or click type
		/// values throw, but an unknown hit type is reported as "Missed".
		/// </summary>
		public void GetArgs(LuaTable args)
		{
			args[(LuaValue)"clicktype"] = ClickType switch {
				EClickType.Left => "Left",
				EClickType.Right => "Right",
				EClickType.Hover => "Hover",
				_ => throw new System.ArgumentOutOfRangeException(nameof(ClickType), $"Unexpected type {ClickType}")
			};
			args[(LuaValue)"hittype"] = HitType switch {
				EHitType.Missed => "Missed",
				EHitType.Block => "Block",
				EHitType.NPC => "NPC",
				EHitType.ControlledMesh => "ControlledMesh",
				_ => "Missed"
			};
			args[(LuaValue)"clicksource"] = ClickSource switch {
				EClickSource.FirstPerson => "FirstPerson",
				EClickSource.TopDown => "TopDown",
				_ => throw new System.ArgumentOutOfRangeException(nameof(ClickSource), $"Unexpected type {ClickSource}")
			};
			// Only the four horizontal sides are accepted here; yPlus, yMin or any other value
			// throws.
			args[(LuaValue)"rotation"] = RotationTool switch {
				VoxelSide.xPlus => "X+",
				VoxelSide.xMin => "X-",
				VoxelSide.zPlus => "Z+",
				VoxelSide.zMin => "Z-",
				_ => throw new System.ArgumentOutOfRangeException(nameof(RotationTool), $"Unexpected type {RotationTool}")
			};
			args[(LuaValue)"selectedtype"] = ItemTypes.GetType(TypeSelected).Name;
			args[(LuaValue)"selectedindex"] = (double)InventoryIndexSelected;
			args[(LuaValue)"buildtype"] = ItemTypes.GetType(TypeToBuild).Name;

			// Block fields are added only for block hits; NPC and controlled mesh hits give no hit
			// details to scripts.
			if (HitType == EHitType.Block)
			{
				var h = GetVoxelHit();
				args[(LuaValue)"blockHitType"] = ItemTypes.GetType(h.TypeHit).Name;
				args[(LuaValue)"blockHitX"] = h.BlockHit.x;
				args[(LuaValue)"blockHitY"] = h.BlockHit.y;
				args[(LuaValue)"blockHitZ"] = h.BlockHit.z;
				args[(LuaValue)"blockHitSide"] = h.SideHit switch {
					VoxelSide.xPlus => "X+",
					VoxelSide.xMin => "X-",
					VoxelSide.yPlus => "Y+",
					VoxelSide.yMin => "Y-",
					VoxelSide.zPlus => "Z+",
					VoxelSide.zMin => "Z-",
					_ => throw new System.ArgumentOutOfRangeException(nameof(h.SideHit), $"Unexpected type {h.SideHit}")
				};
				var buildPos = h.PositionBuild;
				args[(LuaValue)"blockBuildPositionX"] = buildPos.x;
				args[(LuaValue)"blockBuildPositionY"] = buildPos.y;
				args[(LuaValue)"blockBuildPositionZ"] = buildPos.z;
				args[(LuaValue)"blockBuildCurrentType"] = ItemTypes.GetType(h.TypeBuildCurrent).Name;

				var exactHitPosition = GetExactHitPositionWorld();
				args[(LuaValue)"blockHitExactX"] = exactHitPosition.x;
				args[(LuaValue)"blockHitExactY"] = exactHitPosition.y;
				args[(LuaValue)"blockHitExactZ"] = exactHitPosition.z;
			}
		}

		#endregion
	}
}

/*
 * Holds the global item registry: RegisterType stores each ItemType under its ushort index, copies
 * its solidity into the Solids bit array and drops the cached notable list. IndexLookup maps
 * string names to those indices in both directions and writes new mappings to the world database.
 * Lookups by name go through IndexLookup first and then through the type dictionary, so they only
 * work for names already registered there, for example by Reset, ReadTypesMapping or
 * GetOrGenerate. ItemType carries a block's data and derives behaviours, parent chains, attachment
 * checks and blueprint cost from it. PathingImpactValue packs pathing flags and smoothness into
 * one byte, and ItemTypeDrops rolls drop results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BlockTypes;
using Chatting.Commands;
using static ModLoader;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Welremex;
using Welremex.Collections;
using Welremex.JSON;
using Unity.Mathematics;
using UnityEngine;
using Random = Welremex.Random;
using Math = Welremex.Math;

public static partial class ItemTypes
{
	//index to type
	public static Dictionary<ushort, ItemType> _TypeByUShort = new Dictionary<ushort, ItemType>();

    //index to whether the type is solid
	public static BitArray Solids = new BitArray(ushort.MaxValue, true);

    //don't directly read
	private static List<ItemType> notableTypes = null;

	/// <summary>
	/// Lazily built list of the registered types that have at least one category. It is rebuilt
	/// whenever the cache is null or empty, so with no such types the scan repeats on every read.
	/// </summary>
	public static List<ItemType> NotableTypes
	{
		get {
			//I'll check both conditions, because you want in both cases for Notable Types to potentially to recalculated
			if(notableTypes == null || notableTypes.Count == 0)
				FindNotableItems ();
			return notableTypes;
		}
	}

	/// <summary>
	/// Registering a type with categories nulls the notable cache so the next NotableTypes read
	/// rescans the dictionary. Types without categories leave the cache alone because they can't
	/// change its contents. The callback fires last, after both tables already hold the new type.
	/// </summary>
	public static void RegisterType(ItemType type)
	{
		_TypeByUShort [type.ItemIndex] = type;
		Solids [type.ItemIndex] = type.IsSolid;
		if (type.Categories != null && type.Categories.Count > 0) {
			//just nullify it
			notableTypes = null;
		}
		ModLoader.Callbacks.OnItemTypeRegistered.Invoke (type);
	}
	
	/// <summary>
	/// Unknown indices fall back to the type registered under the name "missingerror". If that name
	/// has no index, GetIndex throws ArgumentException; if the name has no registered type, the
	/// dictionary indexer throws.
	/// </summary>
	public static ItemType GetType (ushort type)
	{
		ItemType toReturn;
		if (TryGetType (type, out toReturn)) {
			return toReturn;
		} else {
			return _TypeByUShort [IndexLookup.GetIndex ("missingerror")];
		}
	}

	/// <summary>
	/// Unknown names become index 0, which IndexLookup.Reset binds to "air". The result is then
	/// whatever GetType(0) returns, including the missingerror fallback when no type sits at 0.
	/// </summary>
	public static ItemType GetType(string type)
	{
		ushort index;
		if(!IndexLookup.TryGetIndex(type, out index))
			index = 0;
		
		return GetType(index);
	}
	
	public static bool TryGetType (ushort type, out ItemType itemType)
	{
		return _TypeByUShort.TryGetValue (type, out itemType);
	}

	/// <summary>
	/// Fails either when the name has no index or when the index has no registered type. itemType
	/// is null in the first case.
	/// </summary>
	public static bool TryGetType(string type, out ItemType itemType)
	{
		itemType = null;
		ushort index;
		
		if(!IndexLookup.TryGetIndex(type, out index))
			return false;
		
		return TryGetType(index, out itemType);
	}

	/// <summary>
	/// Reset all item indices. Used often in testing, but very rarely in actual gameplay.
	/// </summary>
	public static void Reset ()
	{
		// Rebuilt with every bit true, so all solidity data has to be re-established through
		// RegisterType after a reset.
		Solids = new BitArray(ushort.MaxValue, true);
		IndexLookup.Reset ();
		notableTypes = null; //we shift all those indices too
	}

	/// <summary>
	/// Read the mapping of indices to string identifiers of blocks from the reader
	/// </summary>
	/// <param name="reader">The ByteReader to read the mapping from</param>
	public static void ReadTypesMapping (ByteReader reader)
	{
		// The mapping sits in its own compressed block: a variable-length count followed by that
		// many pairs of variable-length index and string name.
		using (ByteReader Dictionaryreader = reader.ReadCompressed ()) {
			int count = Dictionaryreader.ReadVariableInt ();
			for (int i = 0; i < count; i++) {
				ushort key = Dictionaryreader.ReadVariableUShort ();
				string val = Dictionaryreader.ReadString ();
				// Marked pre-existing, so the pair is not written back to the database. Index 0 is
				// skipped silently by Register, and a name or index that is already taken throws
				// ArgumentException.
				IndexLookup.Register (val, key, true);
			}
		}
	}


	static void FindNotableItems ()
	{
		// Only appends, so it relies on the cache being null or empty when called. The
		// NotableTypes getter is the only caller shown, and it guarantees this.
		if(notableTypes == null)
			notableTypes = new List<ItemType>();
		foreach (KeyValuePair<ushort, ItemType> item in _TypeByUShort) {
			ItemType type = item.Value;
			if (type.Categories != null && type.Categories.Count > 0) {
				notableTypes.Add (type);
			}
		}
	}

	/// <summary>
	/// With opt-in serialization only chance, Amount and Type reach JSON. The item field itself is
	/// not serialized, and the two properties read through to it.
	/// </summary>
	[JsonObject(MemberSerialization.OptIn)]
	public struct ItemTypeDrops
	{
		public InventoryItem item;
		[JsonProperty]
		public float chance;

		[JsonProperty]
		public int Amount => item.Amount;

		[JsonProperty]
		public ushort Type => item.Type;

		public ItemTypeDrops(ushort type, int amount = 1, float chance = 1.0f)
		{
			this.item = new InventoryItem(type, amount);
			this.chance = chance;
		}

		/// <summary>
		/// Reads type, amount and chance in exactly the order ToBytes writes them; the two must
		/// stay in step.
		/// </summary>
		public ItemTypeDrops(ByteReader reader)
		{
			item = new InventoryItem(reader.ReadVariableUShort(), reader.ReadVariableInt());
			chance = reader.ReadF32();
		}

		public void ToBytes(ByteBuilder b)
		{
			b.WriteVariable(item.Type);
			b.WriteVariable(item.Amount);
			b.Write(chance);
		}

		/// <summary>
		/// A chance of 0.25 returns the item when the roll comes out at most 0.25. Any other roll
		/// gives a default InventoryItem, which stands for no drop.
		/// </summary>
		public InventoryItem RollResult()
		{
			if (Random.NextFloat(0, 1) <= chance) {
				return item;
			}

			return new InventoryItem();
		}


		/// <summary>
		/// Chances act as relative weights here, not as probabilities. With chances 0.5 and 1.5 the
		/// sum is 2; a roll of 1.2 drops to 0.7 after the first entry and to -0.8 after the second,
		/// so the second item is returned. The last entry is also returned if rounding leaves the
		/// remainder above 0. An empty list yields an empty item, and a single entry is returned
		/// without rolling.
		/// </summary>
		public static InventoryItem GetWeightedRandom(List<ItemTypeDrops> drops)
		{
			int l = drops.Count;
			if (l > 1) {
				float chanceSum = 0;
				for (int i = 0; i < l; i++) {
					chanceSum += drops[i].chance;
				}
				chanceSum = Random.NextFloat (0, chanceSum);
				for (int i = 0; i < l; i++) {
					chanceSum -= drops[i].chance;
					if (chanceSum <= 0 || i == l-1) {
						return drops[i].item;
					}
				}
				return new InventoryItem();
			}
			else if (l == 1) {
				return drops[0].item;
			}
			return new InventoryItem();
		}
	}

	public partial struct PathingImpactMovementCostLUT : IEquatable<PathingImpactMovementCostLUT>
	{
		private const int ENTRY_COUNT = 7;
		/// <summary>
		/// Fixed-size inline buffer of seven floats, so the struct stays a flat value type; any
		/// access to it needs an unsafe context.
		/// </summary>
		public unsafe fixed float LUT[ENTRY_COUNT];

        public override bool Equals(object obj)
        {
	        // Boxed comparison matches only the same struct type and then defers to the typed
	        // Equals; == and != route through that as well.
	        return obj is PathingImpactMovementCostLUT && Equals((PathingImpactMovementCostLUT) obj);
        }

        public static bool operator ==(PathingImpactMovementCostLUT left, PathingImpactMovementCostLUT right)
        {
		    return left.Equals(right);
        }

        public static bool operator !=(PathingImpactMovementCostLUT left, PathingImpactMovementCostLUT right)
        {
		    return !(left == right);
        }
	}

	public partial struct PathingImpactMovementSpeedLUT : IEquatable<PathingImpactMovementSpeedLUT>
	{
		private const int ENTRY_COUNT = 6;
		/// <summary>
		/// Fixed-size inline buffer of six floats, so any access to it needs an unsafe context.
		/// </summary>
		public unsafe fixed float LUT[ENTRY_COUNT];

        public override bool Equals(object obj)
        {
	        // Boxed comparison matches only the same struct type and then defers to the typed
	        // Equals; == and != route through that as well.
	        return obj is PathingImpactMovementSpeedLUT && Equals((PathingImpactMovementSpeedLUT) obj);
        }

        public static bool operator ==(PathingImpactMovementSpeedLUT left, PathingImpactMovementSpeedLUT right)
        {
		    return left.Equals(right);
        }

        public static bool operator !=(PathingImpactMovementSpeedLUT left, PathingImpactMovementSpeedLUT right)
        {
		    return !(left == right);
        }
	}

	public struct BlueprintsSetting
	{
		public enum EAction : byte
		{
			Default,
			Skip,
			ParseAs
		}
		public ushort ParseType;
		public short ItemCostCount;
		public EAction Action;

		/// <summary>
		/// Wire format: an action byte, a u16 ParseType only when the action is ParseAs, then
		/// ItemCostCount as a variable-length int narrowed to short. Other actions leave ParseType
		/// at 0.
		/// </summary>
		public BlueprintsSetting(ByteReader reader)
		{
			Action = (EAction) reader.ReadU8();
			if (Action == EAction.ParseAs) {
				ParseType = reader.ReadU16();
			} else {
				ParseType = 0;
			}
			ItemCostCount = (short) reader.ReadVariableInt();
		}

		/// <summary>
		/// Must mirror the reading constructor field for field, including leaving out ParseType for
		/// actions other than ParseAs.
		/// </summary>
		public void WriteTo(ByteBuilder b)
		{
			b.Write((byte) Action);
			if (Action == EAction.ParseAs) {
				b.Write(ParseType);
			}
			b.WriteVariable(ItemCostCount);
		}

		/// <summary>
		/// The default cost count of -1 makes TryResolveToBlueprintPlacementCost work out the cost
		/// from the drops instead of treating the block as free.
		/// </summary>
		public static BlueprintsSetting NewParseAs(ushort type, short itemCostCount = -1)
		{
			return new BlueprintsSetting{
				Action = EAction.ParseAs,
				ParseType = type,
				ItemCostCount = itemCostCount
			};
		}

		/// <summary>
		/// ItemCostCount stays 0, but a Skip action returns before the cost count is ever looked
		/// at.
		/// </summary>
		public static BlueprintsSetting NewSkip()
		{
			return new BlueprintsSetting{
				Action = EAction.Skip
			};
		}

		public static BlueprintsSetting NewDefault(short itemCostCount = -1)
		{
			return new BlueprintsSetting{
				Action = EAction.Default,
				ItemCostCount = itemCostCount
			};
		}
	}

	/// <summary>
	/// One byte of packed pathing data. Bits 0 to 2 hold smoothness, bit 3 marks unstandable, bit 4
	/// solid and bit 5 door; bit 6 is unused and bit 7 is a reserved flag.
	/// </summary>
	public struct PathingImpactValue : IEquatable<PathingImpactValue>
	{
		public byte Value;

		public const byte SMOOTH_ROUGHNESS_DEFAULT = 4;
		public const byte SMOOTH_ROUGHNESS_MIN = 0;
		public const byte SMOOTH_ROUGHNESS_MAX = 5;

		public const byte MaskDoor = 32;
		public const byte MaskSolid = 16;
		public const byte MaskUnstandable = 8;
		public const byte MaskSmoothness = 7;
		public const byte SmoothnessDefault = 4;
		public const byte MaskReserved = 128;
		public const byte MASK_UNUSED = 64;

		public PathingImpactValue(byte value)
		{
			Value = value;
		}

        /// <summary>
        /// Value 2 sets only the smoothness bits, to 2, with no flag bits, so this counts as air
        /// for IsAsAir.
        /// </summary>
        public static PathingImpactValue DefaultGround => new PathingImpactValue(2);


		public bool IsDoor => (Value & MaskDoor) == MaskDoor;
		public bool IsAsAir => (Value & MaskSolid) == 0;
		public bool IsAsSolid => (Value & MaskSolid) == MaskSolid;
		/// <summary>
		/// True only when the solid bit is set and the unstandable bit is clear. For example 16 is
		/// standable solid, while 24 is unstandable solid.
		/// </summary>
		public bool IsAsStandableSolid => (Value & (MaskUnstandable | MaskSolid)) == MaskSolid;
		public bool IsAsUnstandableSolid => (Value & (MaskUnstandable | MaskSolid)) == (MaskUnstandable | MaskSolid);
		public bool ReservedBit => (Value & MaskReserved) == MaskReserved;

		/// <summary>
		/// The reserved bit is masked out without touching the pathing bits; unchecked keeps the
		/// narrowing of the inverted mask to byte legal.
		/// </summary>
		public PathingImpactValue WithoutReservedBit => new PathingImpactValue(unchecked((byte) (this.Value & ~MaskReserved)));
		public PathingImpactValue WithReservedBit => new PathingImpactValue(unchecked((byte) (this.Value | MaskReserved)));
		/// <summary>
		/// Raw 0 to 7 taken from the low three bits. Under these setters 4 is neutral, higher
		/// values are smoother and lower ones rougher.
		/// </summary>
		public int RoughToSmoothness => Value & MaskSmoothness;

        /// <summary>
        /// Value 4 gives default smoothness and no flag bits, so the value is neither solid nor a
        /// door.
        /// </summary>
        public static PathingImpactValue AsAir => new PathingImpactValue(SmoothnessDefault);

		public bool IsDefaultSmoothness => RoughToSmoothness == SmoothnessDefault;
		
		public void SetFlags(bool isSolid, bool isStandable)
		{
			// Both flag bits are cleared before either is set, so a call fully replaces the
			// previous solid and standable state while smoothness and the other bits stay as they
			// were.
			byte newValue = (byte) (Value & ~(MaskUnstandable | MaskSolid));
			if(isSolid)
				newValue |= MaskSolid;
			if(!isStandable)
				newValue |= MaskUnstandable;
			Value = newValue;
		}

		public void SetDefaultSmoothness()
		{
			byte newValue = (byte) (Value & ~MaskSmoothness);
			newValue |= SmoothnessDefault;
			Value = newValue;
		}

		/// <summary>
		/// The value is ORed in without masking, so it has to stay within 0 to 7 or it spills into
		/// the flag bits.
		/// </summary>
		public void SetRoughnessSmoothnessRaw(int value)
		{
			byte newValue = (byte) (Value & ~MaskSmoothness);
			newValue |= (byte) value;
			Value = newValue;
		}

		/// <summary>
		/// Offset from the default of 4: SetSmoothness(1) stores 5. The sum is not masked, so it
		/// must stay within 0 to 7.
		/// </summary>
		public void SetSmoothness(int value)
		{
			byte newValue = (byte) (Value & ~MaskSmoothness);
			newValue |= (byte) (SmoothnessDefault + value);
			Value = newValue;
		}

		/// <summary>
		/// Offset below the default of 4: SetRoughness(2) stores 2. The difference must stay within
		/// 0 to 7, since it is not masked.
		/// </summary>
		public void SetRoughness(int value)
		{
			byte newValue = (byte) (Value & ~MaskSmoothness);
			newValue |= (byte) (SmoothnessDefault - value);
			Value = newValue;
		}

		/**
		 * Combine the smoothness of the *below* block into this one.
		 * The default smoothness (SMOOTH_ROUGHNESS_DEFAULT, 4) has no effect; otherwise its difference to the default is added and the result clamped to 0..5.
		 * for example: a road atop of dirt results in a higher smoothness value than just dirt alone.
		 */
		public void AddBlockBelow(PathingImpactValue result)
		{
			int resultSmoothness = result.RoughToSmoothness;
			if (resultSmoothness == SMOOTH_ROUGHNESS_DEFAULT) {
				return; //it had no effect, so don't even mess with the numbers.
			}

			//remove the default to find the delta
			int smoothness = this.RoughToSmoothness;
			// The block below contributes its distance from the default of 4. For example, this at
			// 3 over a block at 2 gives 2 + 3 - 4 = 1, while 4 over 5 gives 5. Clamping keeps the
			// result between 0 and 5, inside the three smoothness bits.
			int combined = resultSmoothness + smoothness - SMOOTH_ROUGHNESS_DEFAULT;
			combined = math.clamp(combined, 0, 5);
			this.SetRoughnessSmoothnessRaw(combined);
		}

        public override bool Equals(object obj)
		{
			return obj is PathingImpactValue value
			       && Equals(value);
		}

		public bool Equals(PathingImpactValue other)
		{
			return Value == other.Value;
		}

        public override int GetHashCode()
        {
	        // Hash depends only on the byte, which matches Equals.
	        return HashCode.Combine(Value);   
        }

        public static bool operator ==(PathingImpactValue left, PathingImpactValue right)
        {
		    return left.Equals(right);
        }

        public static bool operator !=(PathingImpactValue left, PathingImpactValue right)
        {
		    return !(left == right);
        }
	}

	/// <summary>
	/// Flags, so a soil can accept several kinds at once; Normal | Fen is 3.
	/// </summary>
	[Flags]
	public enum EFertileState : byte
	{
		Not = 0,
		Normal = 1,
		Fen = 2,
		Heath = 4
	};


	/// <summary>
	/// One bit per property: the IsDestructible to CanBuildUpon properties on ItemType read and
	/// write these bits.
	/// </summary>
	[Flags]
	public enum ItemTypeFlags : byte
	{
		None = 0,

		/// <summary>
		/// If the item is destructible or not
		/// </summary>
		isDestructible = 0b_00000001,

		/// <summary>
		/// If the item can be left/right-click rotated
		/// </summary>
		isRotatable = 0b_00000010,

		/// <summary>
		/// If the item is solid
		/// </summary>
		isSolid = 0b_00000100,

		isPlaceable = 0b_00001000,

		needsBase = 0b_00010000,

		canBuildUpon = 0b_00100000,
	}


	/// <summary>
	/// Equals and GetHashCode compare by ItemIndex, but == and != compare references. Two distinct
	/// instances with the same index are Equal but not ==.
	/// </summary>
	public class ItemType : IEquatable<ItemType>, IComparable<ItemType>
	{
		public enum EOnHitParticleEffectType : byte
		{
			none,
			generic,
			wood,
			dirt,
			leaves,
			bricks,
			explosion
		}

		public int DestructionTime;
		public Color32 Color;
		public FileTable.FileID Icon;
		public ushort ItemIndex;
		public ushort MaxStackSize;
		public ushort ColonyPointsMeal;
		public ushort SanctifiedPointsMeal;
		//how much skylight is blocked by this block. 0 = full skylight, sunlight, 15 = full block/darkness
		public byte LightingTransparency;
		public PathingImpactValue PathingImpact;
        //what are acceptable tillable soil types?
        public EFertileState BlockFertility;
		//What type is needed to be placed below this block?
		public EFertileState RequiredFertilityBelow;
        public ItemTypeFlags TypeFlags;
		public byte OnHitParticleEffectCount;
		public BlueprintsSetting BlueprintsSetting;


		public string Name;
		public JObject CustomDataNode;

		public class ItemMeshSettings
		{
			public string MeshPath;
			public int MeshFileID;
			public bool FlipXHandedness;
			public Matrix4x4 MeshRotation;
			public JToken GenericData;
		}
		public ItemMeshSettings Mesh;
		public string IconPath;
		public string OnRemoveAudio;
		public string OnPlaceAudio;
		public string ParentType;
		public string RotatedXPlus;
		public string RotatedXMinus;
		public string RotatedZPlus;
		public string RotatedZMinus;
		public string SideAll;
		public string SideXPlus;
		public string SideXMinus;
		public string SideYPlus;
		public string SideYMinus;
		public string SideZPlus;
		public string SideZMinus;
		/// <summary>
		/// A non-empty list makes the type notable and gives it a blueprint cost of one of itself.
		/// </summary>
		public List<string> Categories;
		/// <summary>
		/// Read without a null check in TryResolveToBlueprintPlacementCost, so it must be non-null
		/// whenever that method gets past the Skip and ParseAs cases.
		/// </summary>
		public List<ItemTypeDrops> OnRemoveItems;
		public List<Collider> Colliders;
		public StructList<AttachmentProviderCollider> AttachmentProviders;
		public StructList<AttachmentRequirementCollider> AttachmentRequirements;
		public OnHitParticleEffect[] OnHitParticleEffects;
		public Behaviour[] AttachedBehaviours;
		public AI.LandmarkType LandmarkType;
		#region Collider Helpers
		/// <summary>
		/// The four helpers below treat a null or empty collider list as having no matching
		/// colliders.
		/// </summary>
		public bool CollidersAnyPhysics
		{
			get {
				if(Colliders == null || Colliders.Count == 0)
					return false;
				for (int i = 0; i < Colliders.Count; i++)
				{
					if (Colliders[i].ImpactsPhysics)
						return true;
				}
				return false;
			}
		}
		public bool CollidersAnySelection
		{
			get {
				if (Colliders == null || Colliders.Count == 0)
					return false;
				for (int i = 0; i < Colliders.Count; i++) {
					if (Colliders [i].ImpactsPlayerSelection)
						return true;
				}
				return false;
			}
		}
		public int ColliderCountWithPhysics
		{
			get {
				if (Colliders == null || Colliders.Count == 0)
					return 0;
				int count = 0;
				for (int i = 0; i < Colliders.Count; i++) {
					if (Colliders [i].ImpactsPhysics)
						count++;
				}
				return count;
			}
		}
		public int ColliderCountWithSelection
		{
			get {
				if (Colliders == null || Colliders.Count == 0)
					return 0;
				int count = 0;
				for (int i = 0; i < Colliders.Count; i++) {
					if (Colliders [i].ImpactsPlayerSelection)
						count++;
				}
				return count;
			}
		}
		#endregion

		public OnHitParticleEffect GetRandomOnHitParticle()
		{
			return GetRandomOnHitParticle (OnHitParticleEffects);
		}

		/// <summary>
		/// Picks by integer weight. With chances 100 and 155 the total is 255; a roll of 120 is not
		/// below 100, becomes 20, and then falls under 155, so the second effect is chosen. A null
		/// or empty array gives a generic effect with chance 255, and a single entry is returned
		/// without rolling.
		/// </summary>
		public static OnHitParticleEffect GetRandomOnHitParticle(OnHitParticleEffect[] particles)
		{
			if(particles == null || particles.Length == 0)
				return new OnHitParticleEffect(EOnHitParticleEffectType.generic, 255);
		

			if (particles.Length == 1) {
				return particles [0];
			}

			int totalWeight = 0;
			int l = particles.Length;
			for (int i = 0; i < l; i++) {
				totalWeight += particles [i].Chance;
			}

			int roll = Random.Next (0, totalWeight);
			for (int i = 0; i < l; i++) {
				if (roll < particles [i].Chance)
					return particles [i];
				roll -= particles [i].Chance;
			}
			// Reached only if no entry caught the roll, in which case the last effect is used.
			return particles [particles.Length - 1];
		}


		/// <summary>
		/// Clears the attached behaviours, so SetBehaviours has to be called after this, never
		/// before, or its result is lost.
		/// </summary>
		public void SetCustomDataNode(JObject obj)
		{
			CustomDataNode = obj;
			this.AttachedBehaviours = null;
		}


		public void SetBehaviours(Behaviour[] behaviours)
		{
			this.AttachedBehaviours = behaviours;
		}


		public void SetBehaviours(JArray behaviourArray)
		{
			if(behaviourArray == null || behaviourArray.Count == 0)
			{ 
				this.AttachedBehaviours = null;
				return;
			}

			// Counting first sizes the array exactly: only object and string tokens produce
			// entries in the loop below, so the two passes agree.
			int count = (
				from token in behaviourArray
				let type = token.Type
				where type == JTokenType.Object || type == JTokenType.String
				select token
			).Count();


			if(count == 0)
			{
				this.AttachedBehaviours = null;
				return;
			}
			this.AttachedBehaviours = new Behaviour[count];

			int retrIndex = 0;
			for (int i = 0; i < behaviourArray.Count; i++)
			{
				// Strings become behaviours with no JSON, objects take their identifier from "id"
				// and keep the whole object, comments are skipped silently and any other token
				// type is logged and skipped.
				JToken tumor = behaviourArray[i];
				if(tumor.Type == JTokenType.String)
					this.AttachedBehaviours[retrIndex++] = new Behaviour{ Identifier = tumor.Value<string>(), JSON = null };
				else if(tumor.Type == JTokenType.Object)
					this.AttachedBehaviours[retrIndex++] = new Behaviour{ Identifier = behaviourArray[i].Value<string>("id"), JSON = (JObject) behaviourArray[i] };
				else if(tumor.Type != JTokenType.Comment)
					Log.WriteError("Attachbehaviour node for type {0} but node type {1} in the array, not supported", Name, tumor.Type);
			}
		}

        //this has to return the final basic CSI that can be built by a blueprint constructor
        //the below indexing is first-come first-serve.
        /*		
		1. If the block is in the BlueprintsSetting format ParseAs, then it will "reload" as the type defined by ParseAs.
		2. If the block has Default BlueprintsSetting. First-come first-serve from
			A. If the block has categories, it will recall itself back as first option
			B. If the block has a ParentItemType, it will reload using that
			C. If block has OnRemoveItems, it will reload using that item type
			D. (Nothing satisfied the above) It fails and returns false
		*/
		public bool TryResolveToBlueprintPlacementCost(out ItemType placeType, out ItemType costType, out int costAmount)
		{
			// Skip places air for free, and ParseAs hands resolution to the other type. If
			// ParseType names this same type, the ParseAs case falls through to the default rules
			// so it doesn't recurse into itself.
			switch(BlueprintsSetting.Action)
			{
				case BlueprintsSetting.EAction.Skip:
					costType = this;
					costAmount = 0;
					placeType = BuiltinBlocks.Types.air;
					return true;
				case BlueprintsSetting.EAction.ParseAs:
					ItemType other = ItemTypes.GetType(BlueprintsSetting.ParseType);
					if(other != this)
					{
						bool toReturn = other.TryResolveToBlueprintPlacementCost(out placeType, out costType, out costAmount);
						// The placed type is set to the ParseAs target after the recursive call,
						// replacing whatever that call chose, while cost type and amount come from
						// the call.
						placeType = other;
						return toReturn;
					}
					break;
				default:
					break;
			}
			// Free when the cost count is 0, or when it is unset (negative) and the type has no
			// drops or its first drop has amount 0; placeType is then left null.
			if(BlueprintsSetting.ItemCostCount == 0 || (
				BlueprintsSetting.ItemCostCount < 0 && (OnRemoveItems.Count == 0 || OnRemoveItems[0].Amount == 0)
			))
			{
				costType = this;
				costAmount = 0; 
				placeType = null;
				return true;
			}
			if(Categories != null && Categories.Count > 0)
			{
				costAmount = 1;
				costType = this;
				placeType = null;
				return true;
			}
			if(HasParentType())
			{
					// With a parent, the whole result comes from the parent, including whether
					// resolution succeeds.
					return ParentItemType.TryResolveToBlueprintPlacementCost(out placeType, out costType, out costAmount);
			}
			if(OnRemoveItems.Count > 0)
			{
				// Only the first drop counts. Its type must differ from this one and must resolve,
				// and its amount then replaces the resolved cost amount. For example, a block
				// dropping 3 planks whose type resolves to planks costs 3 planks.
				ItemType removalType = ItemTypes.GetType(OnRemoveItems[0].Type);
				if(removalType != this && removalType.TryResolveToBlueprintPlacementCost(out placeType, out costType, out costAmount))
				{
					costAmount = OnRemoveItems[0].Amount;
					return true;
				}
			}
			costType = null;
			costAmount = 0;
			placeType = null;
			return false;
		}


		/// <summary>
		/// Span overload, so callers can test a slice of a larger string without allocating one;
		/// matching is exact and case-sensitive, character by character.
		/// </summary>
		public bool HasBehaviour(ReadOnlySpan<char> behaviour)
		{
			if(AttachedBehaviours == null)
				return false;
			
			for (int i = 0; i < AttachedBehaviours.Length; i++) {
				if(EqualsString(AttachedBehaviours[i].Identifier, behaviour))
					return true;
			}

			return false;
		}

		static bool EqualsString(string A, ReadOnlySpan<char> B)
		{
			if(A.Length != B.Length)
				return false;
			for (int i = 0; i < A.Length; i++) {
				if(A[i] != B[i])
					return false;
			}
			return true;
		}


		public bool HasBehaviour(string behaviour)
		{
			if(AttachedBehaviours == null)
				return false;
			
			for (int i = 0; i < AttachedBehaviours.Length; i++) {
				if(AttachedBehaviours[i].Identifier == behaviour)
					return true;
			}

			return false;
		}

		/// <summary>
		/// Walks up the parent chain by name until one type has the behaviour or a type has no
		/// ParentType.
		/// </summary>
		public bool HasBehaviourRecursive(string behaviour)
		{
			if(HasBehaviour(behaviour))
				return true;
			return ParentType != null && ParentItemType.HasBehaviourRecursive(behaviour);
		}

		public bool HasBehaviour(string behaviour, out JObject node)
		{
			node = null;
			if(AttachedBehaviours == null)
				return false;
			
			for (int i = 0; i < AttachedBehaviours.Length; i++) {
				if(AttachedBehaviours[i].Identifier == behaviour)
				{
					node = AttachedBehaviours[i].JSON;
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// node comes from the nearest type in the chain that has the behaviour, so a child's
		/// settings win over its parent's.
		/// </summary>
		public bool HasBehaviourRecursive(string behaviour, out JObject node)
		{
			if(HasBehaviour(behaviour, out node))
				return true;
			return ParentType != null && ParentItemType.HasBehaviourRecursive(behaviour, out node);
		}

		public ItemType GetRootParentType()
		{
			ItemType itemType = this;
			// Follows at most 100 parent links and returns the type reached at that point.
			for (int i = 0; i < 100; i++) {
				ItemType parent = itemType.ParentItemType;
				if(parent != null)
					itemType = parent;
				else
					return itemType;
			}
			return itemType; //if it goes past 100... something has gone really wrong.
		}

		public bool HasParentType()
		{
			return ParentType != null;
		}

		/// <summary>
		/// Checks only strict ancestors, not this type itself, using reference equality.
		/// </summary>
		public bool HasParentType(ItemType type)
		{
			ItemType itemType = this.ParentItemType;
			while(itemType != null)
			{
				if(itemType == type)
					return true;
				itemType = itemType.ParentItemType;
			}
			
			return false;
		}

		/// <summary>
		/// Resolved by name on every read, not cached. A ParentType name that IndexLookup doesn't
		/// know makes GetIndex throw ArgumentException.
		/// </summary>
		public ItemType ParentItemType
		{
			get {
				if(ParentType == null)
					return null;
				
				return ItemTypes.GetType(IndexLookup.GetIndex(this.ParentType));
			}
		}

		public bool PathingImpactAsAir => PathingImpact.IsAsAir;
		public bool PathingImpactCanStandOn => PathingImpact.IsAsStandableSolid;

		/// <summary>
		/// Each of these flag properties reads its bit from TypeFlags; setting true ORs the bit in
		/// and setting false masks it out, leaving the other bits unchanged.
		/// </summary>
		public bool IsDestructible { 
			get => 
				(this.TypeFlags & ItemTypeFlags.isDestructible) != 0;
			set => 
				this.TypeFlags = 
					(value == true ? this.TypeFlags | ItemTypeFlags.isDestructible 
					: this.TypeFlags & ~ItemTypeFlags.isDestructible);
		}

		public bool IsRotatable { 
			get => 
				(this.TypeFlags & ItemTypeFlags.isRotatable) != 0;
			set => 
				this.TypeFlags = 
					(value == true ? this.TypeFlags | ItemTypeFlags.isRotatable 
					: this.TypeFlags & ~ItemTypeFlags.isRotatable);
			}

		public bool IsSolid { 
			get =>
				 (this.TypeFlags & ItemTypeFlags.isSolid) != 0;
			set => 
				this.TypeFlags = 
					(value == true ? this.TypeFlags | ItemTypeFlags.isSolid 
					: this.TypeFlags & ~ItemTypeFlags.isSolid);
			}
		public bool IsPlaceable {
			get => 
				(this.TypeFlags & ItemTypeFlags.isPlaceable) != 0;
			set => 
				this.TypeFlags = 
					(value == true ? this.TypeFlags | ItemTypeFlags.isPlaceable 
					: this.TypeFlags & ~ItemTypeFlags.isPlaceable);
		}

		public bool NeedsBase {
			get => 
				(this.TypeFlags & ItemTypeFlags.needsBase) != 0;
			set => 
				this.TypeFlags = 
					(value == true ? this.TypeFlags | ItemTypeFlags.needsBase 
					: this.TypeFlags & ~ItemTypeFlags.needsBase);
		}
		public bool CanBuildUpon {
			get => 
				(this.TypeFlags & ItemTypeFlags.canBuildUpon) != 0;
			set => 
				this.TypeFlags = 
					(value == true ? this.TypeFlags | ItemTypeFlags.canBuildUpon 
					: this.TypeFlags & ~ItemTypeFlags.canBuildUpon);
		}
		public bool HasCategory(string category)
		{
			if (Categories == null)
				return false;

			for (int i = 0; i < Categories.Count; i++) {
				// Compares with the invariant culture, so the match is case-sensitive.
				if (string.Equals(Categories[i], category, StringComparison.InvariantCulture))
					return true;
			}

			return false;
		}

		public override bool Equals(object obj)
		{
			return Equals(obj as ItemType);
		}

		public bool Equals(ItemType other)
		{
			return other != null && ItemIndex == other.ItemIndex;
		}

		public override int GetHashCode()
		{
			// Depends only on ItemIndex, which matches Equals.
			return 1696200282 + ItemIndex.GetHashCode();
		}

		public int CompareTo(ItemType other)
		{
			// Orders by ItemIndex; other must not be null, or this throws NullReferenceException.
			return ItemIndex.CompareTo(other.ItemIndex);
		}

		/// <summary>
		/// offset is the position of the changed block relative to this one, and newType is what
		/// now occupies it. Returns false if the new block fails any requirement at that offset.
		/// </summary>
		public bool SatisfiesAttachmentAfterChange(Vector3Byte offset, ItemType newType)
		{
			if (AttachmentRequirements.Count == 0) {
				//without explicit requirements, only a block that needs a base cares about the block below
				if (!NeedsBase || offset != new Vector3Byte(0, -1, 0))
					return true;
				// A thin slab around y 0.5 in the lower block's space, which is its top face,
				// minus a 0.01 margin on each horizontal side.
				return newType.ProvidesAttachment(new BoundsPip(new Vector3(-0.49f, 0.49f, -0.49f), new Vector3(0.49f, 0.51f, 0.49f)));
			}

			for (int i = 0; i < AttachmentRequirements.Count; i++) {
				ref AttachmentRequirementCollider requirement = ref AttachmentRequirements.GetAt(i);
				if (requirement.Offset != offset)
					continue;

				//move the requirement box into the space of the changed block
				BoundsPip box = requirement.Box;
				// Requirement boxes are stored in this block's space; shifting by minus the offset
				// moves the box into the changed block's space. For offset (0,-1,0), y goes up by
				// 1, so -0.51..-0.49 becomes 0.49..0.51.
				box.Shift(new Vector3(-requirement.Offset.x, -requirement.Offset.y, -requirement.Offset.z));
				if (!newType.ProvidesAttachment(box))
					return false;
			}
			return true;
		}

		public bool ProvidesAttachment(BoundsPip boundsPip)
		{
			// Without explicit providers a solid block acts as one full unit cube, and a non-solid
			// one provides nothing.
			if (AttachmentProviders.Count == 0) {
				if (!IsSolid)
					return false;
				AttachmentProviderCollider fullBlock = new AttachmentProviderCollider(new BoundsPip(new Vector3(-0.5f, -0.5f, -0.5f), new Vector3(0.5f, 0.5f, 0.5f)));
				return fullBlock.ProvidesAttachment(boundsPip);
			}

			for (int i = 0; i < AttachmentProviders.Count; i++) {
				if (AttachmentProviders.GetAt(i).ProvidesAttachment(boundsPip))
					return true;
			}
			return false;
		}

		/// <summary>
		/// Returns the smallest per-provider distance, which is 0 when the point lies inside any
		/// provider box. It is null only for a non-solid type with no providers.
		/// </summary>
		public float? FurthestAxisDistanceToAttachment(Vector3 localHit)
		{
			if (AttachmentProviders.Count == 0) {
				if (!IsSolid)
					return null;
				AttachmentProviderCollider fullBlock = new AttachmentProviderCollider(new BoundsPip(new Vector3(-0.5f, -0.5f, -0.5f), new Vector3(0.5f, 0.5f, 0.5f)));
				return fullBlock.FurthestAxisDistanceTo(localHit);
			}

			//the closest provider wins
			float closest = AttachmentProviders.GetAt(0).FurthestAxisDistanceTo(localHit);
			for (int i = 1; i < AttachmentProviders.Count; i++) {
				float distance = AttachmentProviders.GetAt(i).FurthestAxisDistanceTo(localHit);
				if (distance < closest)
					closest = distance;
			}
			return closest;
		}

		/// <summary>
		/// Keeps the nearest hit over all providers; float.MaxValue is the no-hit sentinel, so the
		/// result is true only if some provider was hit.
		/// </summary>
		public bool HitsAttachmentProvider(RayPip ray, out float dist, out VoxelSide sideHit)
		{
			if (AttachmentProviders.Count == 0) {
				if (IsSolid) {
					AttachmentProviderCollider fullBlock = new AttachmentProviderCollider(new BoundsPip(new Vector3(-0.5f, -0.5f, -0.5f), new Vector3(0.5f, 0.5f, 0.5f)));
					return fullBlock.Hits(ray, out dist, out sideHit);
				}
				dist = 0f;
				sideHit = VoxelSide.None;
				return false;
			}

			dist = float.MaxValue;
			sideHit = VoxelSide.None;
			for (int i = 0; i < AttachmentProviders.Count; i++) {
				if (AttachmentProviders.GetAt(i).Hits(ray, out float hitDist, out VoxelSide hitSide) && hitDist < dist) {
					dist = hitDist;
					sideHit = hitSide;
				}
			}
			return dist != float.MaxValue;
		}

		public static bool operator ==(ItemType a, ItemType b)
		{
			return ReferenceEquals(a, b);
		}

		public static bool operator !=(ItemType a, ItemType b)
		{
			return !ReferenceEquals(a, b);
		}

		public struct Collider
		{
			public BoundsPip Box;
			public bool ImpactsPhysics;
			public bool ImpactsPlayerSelection;
			public bool ImpactsBlockPlacement;
			public Collider(JObject obj)
			{
				JArray min = obj ["min"] as JArray;

				JArray max = obj ["max"] as JArray;
				Box = new BoundsPip(
					new Vector3 (min [0].Value<float> (), min [1].Value<float> (), min [2].Value<float> ()), 
					new Vector3 (max [0].Value<float> (), max [1].Value<float> (), max [2].Value<float> ())
				);
				// Missing flags default to affecting physics and player selection but not block
				// placement.
				ImpactsPhysics = obj.GetAsOrDefault<bool>("impactsPhysics", true);
				ImpactsPlayerSelection = obj.GetAsOrDefault<bool>("impactsPlayerSelection", true);
				ImpactsBlockPlacement =  obj.GetAsOrDefault<bool>("impactsBlockPlacement", false);
			}
			public Collider(BoundsPip box, bool impactsPhysics, bool impactsPlayerSelection)
				: this(box, impactsPhysics, impactsPlayerSelection, false)
			{
			}
			public Collider(BoundsPip box, bool impactsPhysics, bool impactsPlayerSelection, bool impactsBlockPlacement)
			{
				Box = box;
				ImpactsPhysics = impactsPhysics;
				ImpactsPlayerSelection = impactsPlayerSelection;
				ImpactsBlockPlacement = impactsBlockPlacement;
			}

			public bool ExceedsBox()
			{
				// True when any side reaches more than 0.51 from the centre, which allows 0.01 of
				// slack around the unit cube's 0.5 half-size.
				return this.Box.Min.x < -0.51f || this.Box.Min.y < -0.51f || this.Box.Min.z < -0.51f || this.Box.Max.x > 0.51f || this.Box.Max.y > 0.51f || this.Box.Max.z > 0.51f;
			}
		}

		public struct AttachmentRequirementCollider
		{
			public BoundsPip Box;
			public Vector3Byte Offset;

			/// <summary>
			/// Constructor used by the vanilla game
			/// </summary>
			public AttachmentRequirementCollider(JObject obj)
			{
				JArray min = obj ["min"] as JArray;
				JArray max = obj ["max"] as JArray;
				JArray o = obj ["offset"] as JArray;
				Box = new BoundsPip(
					new Vector3 (min [0].Value<float> (), min [1].Value<float> (), min [2].Value<float> ()), 
					new Vector3 (max [0].Value<float> (), max [1].Value<float> (), max [2].Value<float> ())
				);
				// Offset components are signed bytes, so neighbours on the negative side can be
				// written as -1.
				Offset = new Vector3Byte (o [0].Value<sbyte> (), o [1].Value<sbyte> (), o [2].Value<sbyte> ());
			}

			/// <summary>
			/// Constructor used by mods to define voxel maps
			/// </summary>
			public AttachmentRequirementCollider(BoundsPip box, Vector3Byte offset)
			{
				Box = box;
				Offset = offset;
			}
		}

		public struct AttachmentProviderCollider
		{
			public BoundsPip Box;

			/// <summary>
			/// Constructor used by the vanilla game
			/// </summary>
			public AttachmentProviderCollider(JObject obj)
			{
				JArray min = obj ["min"] as JArray;
				JArray max = obj ["max"] as JArray;
				Box = new BoundsPip(
					new Vector3 (min [0].Value<float> (), min [1].Value<float> (), min [2].Value<float> ()), 
					new Vector3 (max [0].Value<float> (), max [1].Value<float> (), max [2].Value<float> ())
				);
			}

			/// <summary>
			/// Constructor used by mods to define voxel maps
			/// </summary>
			public AttachmentProviderCollider(BoundsPip box)
			{
				Box = box;
			}

			/// <summary>
			/// Whether this box provides attachment for the given boundsPip.
			/// </summary>
			public bool ProvidesAttachment(BoundsPip boundsPip)
			{
				// For each axis this checks whether the provider's extent fully contains the
				// requested box.
				bool xMap = Box.Min.x <= boundsPip.Min.x && Box.Max.x >= boundsPip.Max.x;
				bool yMap = Box.Min.y <= boundsPip.Min.y && Box.Max.y >= boundsPip.Max.y;
				bool zMap = Box.Min.z <= boundsPip.Min.z && Box.Max.z >= boundsPip.Max.z;

				//needs to have exactly two axis mapping.
				if ((xMap ? 1 : 0) + (yMap ? 1 : 0) + (zMap ? 1 : 0) != 2) {
					return false;
				}

				if (!xMap)
					return Box.Min.x <= boundsPip.Max.x && Box.Max.x >= boundsPip.Min.x;
				if (!yMap)
					return Box.Min.y <= boundsPip.Max.y && Box.Max.y >= boundsPip.Min.y;

				return !zMap && (Box.Min.z <= boundsPip.Max.z && Box.Max.z >= boundsPip.Min.z);
			}

			public float FurthestAxisDistanceTo(Vector3 localHit)
			{
				// Distance from the point to the box along each axis, 0 when inside that axis's
				// range. The maximum of the three is taken, so (0.7, 0, 0) against the unit cube
				// gives 0.2.
				float distX = localHit.x < Box.Min.x ? (Box.Min.x - localHit.x) : (localHit.x > Box.Max.x ? localHit.x - Box.Max.x : 0);
				float distY = localHit.y < Box.Min.y ? (Box.Min.y - localHit.y) : (localHit.y > Box.Max.y ? localHit.y - Box.Max.y : 0);
				float distZ = localHit.z < Box.Min.z ? (Box.Min.z - localHit.z) : (localHit.z > Box.Max.z ? localHit.z - Box.Max.z : 0);
				return Math.Max(distX, distY, distZ);
			}

			public bool Hits(RayPip ray, out float dist, out VoxelSide sideHit)
			{
				return this.Box.IntersectRay (ray, out dist, out sideHit);
			}
		}

		public struct Behaviour
		{
			public string Identifier;
			public JObject JSON;
			public Behaviour(JObject obj)
			{
				Identifier = obj.Value<string>("id");
				JSON = obj;
			}
			public Behaviour(string identifier)
			{
				Identifier = identifier;
				JSON = null;
			}
		}

		public struct OnHitParticleEffect
		{
			public Color32? Color;
			public EOnHitParticleEffectType Type;
			public byte Chance;
			public OnHitParticleEffect(EOnHitParticleEffectType type, byte chance, Color32? color = null)
			{
				this.Color = color;
				this.Type = type;
				this.Chance = chance;
			}

			public OnHitParticleEffect(JToken jToken)
			{
				// The struct is cleared first so every field is assigned before any early return.
				this = default(OnHitParticleEffect);
				JObject obj = jToken as JObject;

				// A token that is not a JSON object becomes an effect of type none with full
				// chance 255 and no colour.
				if(obj == null)
				{ 
					this.Color = null;
					this.Type = EOnHitParticleEffectType.none;
					this.Chance = byte.MaxValue;
					return;
				}

				this.Chance = obj.GetAsOrDefault<byte>("chance", byte.MaxValue);
				// The type string must name an enum member exactly, since Enum.Parse throws on
				// unknown names; a missing type means generic.
				this.Type = (EOnHitParticleEffectType) Enum.Parse(typeof(EOnHitParticleEffectType), obj.GetAsOrDefault<string>("type", "generic"));

				if(obj.TryGetValue("color", out JArray colors))
				{
					// Only the first three entries are read, and alpha is always forced to 255.
					this.Color = new Color32
					{
						r = colors [0].Value<byte>(),
						g = colors [1].Value<byte> (),
						b = colors [2].Value<byte>(),
						a = byte.MaxValue
					};
					return;
				}
				this.Color = null;
			}
		}
	}

	#region ItemTypeRawDrops
	public struct ItemTypeRawDrops
	{
		public string type;
		public int amount;
		public double chance;

		public ItemTypeRawDrops(JObject node)
		{
			type = node.Value<string>("type");
			amount = node.Value<int>("amount");
			// Chance is read as a float and then widened to double.
			chance = node.Value<float>("chance");
		}
		public ItemTypeRawDrops(string type, int amount, double chance)
		{
			this.type = type;
			this.amount = amount;
			this.chance = chance;
		}
	}
	#endregion

	public static class IndexLookup
	{
		public static Dictionary<string, ushort> StringLookupTable = new Dictionary<string, ushort>();
		public static Dictionary<ushort, string> IndexLookupTable = new Dictionary<ushort, string>();
		/// <summary>
		/// Lower bound for the next generated index; indices below it are treated as taken.
		/// </summary>
		private static ushort firstUnusedIndex = 0;
		private static ushort maxRegistered = 0;
		public static ushort MaxRegistered
		{
			get {
				return maxRegistered;
			}
		}

		/// <summary>
		/// Restore the IndexLookup to its default, unregistered state.
		/// </summary>
		public static void Reset()
		{
			StringLookupTable = new Dictionary<string, ushort>();
			IndexLookupTable = new Dictionary<ushort, string>();
			firstUnusedIndex = 0;
			// Index 0 is bound to "air" through the unchecked path, because Register refuses index
			// 0.
			RegisterUnchecked ("air", 0);
		}


		/// <summary>
		/// Find an index from a lookup name.
		/// </summary>
		/// <param name="name">The name to search for</param>
		/// <returns>The index if it exists</returns>
		/// <exception cref="ArgumentException">Thrown when the provided name doesn't have a corresponding index</exception>
		public static ushort GetIndex(string name)
		{
			ushort toReturn;
			if (StringLookupTable.TryGetValue (name, out toReturn)) {
				return toReturn;
			} 
			// The error is logged before the exception, so a failed lookup leaves a trace even if
			// the exception is caught.
			Log.WriteError ("Could not find index of type {0}", name);
			throw new ArgumentException ();
		}


		/// <summary>
		/// Attempts to retrieve the index for a given provided name
		/// </summary>
		/// <param name="name">Name to search for</param>
		/// <param name="index">Out parameter. default(ushort) if the return value is false, otherwise the index</param>
		/// <returns>True if the index is found, false otherwise</returns>
		public static bool TryGetIndex(string name, out ushort index)
		{
			return StringLookupTable.TryGetValue (name, out index);
		}


		/// <summary>
		/// Retrieve the lookuped name from an index
		/// </summary>
		/// <param name="index">Index to search for</param>
		/// <returns>The name if found, index.ToString() otherwise.</returns>
		public static string GetName(ushort index)
		{
			string name;
			if (!IndexLookupTable.TryGetValue (index, out name)) {
				// Unknown indices come back as their number as text rather than failing.
				return index.ToString();
			} 
			return name;
		}


		/// <summary>
		/// Attempt to retrieve the name from a given index.
		/// </summary>
		/// <param name="index">Index to search for</param>
		/// <param name="name">Out parameter, default(string) if the return value is false and the name if found otherwise</param>
		/// <returns>True if the lookup is successful, false otherwise</returns>
		public static bool TryGetName(ushort index, out string name)
		{
			return IndexLookupTable.TryGetValue (index, out name);
		}


		/// <summary>
		/// Attempts to retrieve a name, and if it doesn't exist, generates a new index for it, saving it for later use.
		/// </summary>
		/// <param name="name">Name to retrieve, or register</param>
		/// <returns></returns>
		public static ushort GetOrGenerate(string name)
		{
			ushort index;
			if (StringLookupTable.TryGetValue (name, out index)) {
				return index;
			}
			//go up 
			while (IndexLookupTable.ContainsKey (firstUnusedIndex)) {
				firstUnusedIndex++;
			}
			index = firstUnusedIndex++;
			RegisterUnchecked (name, index);
			// Generated mappings are always written to the world database so the index stays
			// stable across loads.
			ServerManager.SaveManager.WorldDataBase.InsertItemMapping (name, index);
			return index;
		}


		/// <summary>
		/// Register a name/index combo to the server, and write it to the DB if needed.
		/// </summary>
		/// <param name="name">Unique name to register as</param>
		/// <param name="index">Index to register</param>
		/// <param name="preExisting">If the combo exists, but not in the DB</param>
		/// <exception cref="ArgumentException">Thrown if the name is already registered or the index is already registered.</exception>
		public static void Register(string name, ushort index, bool preExisting)
		{
			// Index 0 is reserved for air by Reset, so requests for it return silently, even with
			// a different name.
			if (index == 0) //prevent air from registering more than once - not ideal, but works.
				return;
			// Both the name and the index must be free. A clash on either side logs an error and
			// throws ArgumentException, so a name can never map to two indices.
			if (!StringLookupTable.ContainsKey (name) && !IndexLookupTable.ContainsKey (index)) {
				RegisterUnchecked (name, index);
				if (!preExisting) {
					ServerManager.SaveManager.WorldDataBase.InsertItemMapping (name, index);
				}
			} else {
				Log.WriteError ("Could not register index/name combo {0}:{1}, as one of them is already registered.", index, name);
				throw new ArgumentException ("Already exists");
			}
		}


		/// <summary>
		/// ALWAYS PREFER Register(name, index, preExisting) OVER THIS
		/// Only use when the index and name do not exist in the DB, and when a pre-condition check has been passed.
		/// </summary>
		private static void RegisterUnchecked(string name, ushort index)
		{
			// Writes both directions unconditionally, overwriting any existing entries, and raises
			// maxRegistered if this index is higher.
			StringLookupTable [name] = index;
			IndexLookupTable [index] = name;
			maxRegistered = (ushort) Math.Max(index, maxRegistered);
		}
	}
}

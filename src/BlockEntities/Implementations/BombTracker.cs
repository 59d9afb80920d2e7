/*
 * Turns item types that carry a "bomb" behaviour into timed explosive block entities. The tracker
 * parses each such type's JSON into a BombConfig when it is constructed and publishes itself
 * through a static instance, and every BombEntity reads its config through that instance. Placing
 * or loading such a block attaches a BombEntity to the chunk. Lighting the bomb sets an explosion
 * time, and the entity update loop calls Explode once that time has passed. Explode removes the
 * bomb block, carves terrain as a sphere, shaped box or stair, chain-lights nearby bombs and fuse
 * blocks, and then hits monsters, NPCs and players inside the affected area. The lit state and its
 * source are saved as bytes, so a burning fuse survives a reload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using NPC;
using Welremex;
using Shared;
using UnityEngine;
using Vector3Int = Welremex.Vector3Int;
using BoundsInt = Welremex.BoundsInt;
using Math = Welremex.Math;

namespace BlockEntities.Implementations
{
	/// <summary>
	/// Handler for the bomb item types: it creates entities when such blocks are placed or loaded,
	/// and holds the parsed configs keyed by item index.
	/// </summary>
	[BlockEntityAutoLoader]
	public class BombTracker : ILoadedWithDataByPositionType, IChangedWithType, IMultiBlockEntityMapping, IEntityManager
	{
		/// <summary>
		/// The same visual range is passed when the fuse emitter is spawned and when it is stopped.
		/// </summary>
		public static int PARTICLE_VISUAL_RANGE = 50;

		/// <summary>
		/// Set by the constructor. BombEntity methods look up their config through it, so they need
		/// a tracker to have been constructed first.
		/// </summary>
		public static BombTracker TrackerInstance;

		public Dictionary<ushort, BombConfig> Configs { get; }

		public IEnumerable<ItemTypes.ItemType> TypesToRegister
		{
			get
			{
				// Lists only the item types that ended up with a config, so a type whose JSON
				// failed to parse is not in this list.
				return this.Configs.Keys.Select(key => ItemTypes.GetType(key));
			}
		}

		public BombTracker()
		{
			TrackerInstance = this;

			this.Configs = new Dictionary<ushort, BombConfig>();
			// Scans every known item type, and only types with a "bomb" behaviour produce a
			// config. An exception while parsing one type is logged and that type is left out of
			// Configs, so it is never tracked as a bomb. Such exceptions include an unknown shape
			// or direction name passed to Enum.Parse, or a fuseOffset array shorter than three.
			foreach (var typeP in ItemTypes._TypeByUShort.Values)
			{
				Newtonsoft.Json.Linq.JObject jsonP;
				if (typeP.HasBehaviour("bomb", out jsonP))
				{
					try
					{
						BombConfig confP = new BombConfig();

						// Both audio clips are optional. Light and Explode only play a clip whose
						// index reports IsValid.
						AudioManager.TryGetIndex(jsonP.GetAsOrDefault("audioClipFuse", (string)null), out confP.AudioClipFuse);
						AudioManager.TryGetIndex(jsonP.GetAsOrDefault("audioClipBomb", (string)null), out confP.AudioClipBomb);

						confP.Strength = jsonP.GetAsOrDefault("strength", 5.0f);

						// fuseOffset needs at least three numbers. It is the point, relative to
						// the block, where fuse particles appear, and its direction also sets the
						// direction the particles move.
						if (jsonP.TryGetValue("fuseOffset", out Newtonsoft.Json.Linq.JArray fuseOffsetJsonP))
						{
							confP.FuseOffset = new Vector3(fuseOffsetJsonP[0].Value<float>(), fuseOffsetJsonP[1].Value<float>(), fuseOffsetJsonP[2].Value<float>());
						}
						else
						{
							confP.FuseOffset = new Vector3(0f, 0.4f, 0.0f);
						}

						// Timer is the fuse length in seconds, 3 by default. It is added to the
						// current time when the bomb is lit directly.
						confP.Timer = ServerTimeSpan.FromSeconds(jsonP.GetAsOrDefault("timer", 3.0f));
						confP.AllowChainExplosion = jsonP.GetAsOrDefault("allowChainExplosion", true);
						confP.AllowUpDownSpread = jsonP.GetAsOrDefault("allowUpDownSpread", true);

						// ChainDelay is in seconds and is scaled by a distance factor when another
						// explosion lights this bomb; see LightChain.
						confP.ChainDelay = jsonP.GetAsOrDefault("chainDelay", 0.3f);

						confP.Shape = Enum.Parse<EShape>(jsonP.GetAsOrDefault("shape", "Sphere"));
						confP.NPCDamage = jsonP.GetAsOrDefault("npcDamage", 200f);
						confP.NPCForce = jsonP.GetAsOrDefault("npcForce", 35f);
						confP.PlayerDamage = jsonP.GetAsOrDefault("playerDamage", 100f);

						// The four Size fields mean different things per shape. Sphere uses Size1
						// as its radius. ShapedBox uses width, height, depthStart and depthEnd.
						// Stair uses width, height and depthEnd, leaving Size3 at zero.
						switch (confP.Shape)
						{
							case EShape.Sphere:
								confP.Size1 = jsonP.GetAsOrDefault("radius", 5);
								break;
							case EShape.ShapedBox:
								confP.Size1 = jsonP.GetAsOrDefault("width", 3);
								confP.Size2 = jsonP.GetAsOrDefault("height", 3);
								confP.Size3 = jsonP.GetAsOrDefault("depthStart", 1);
								confP.Size4 = jsonP.GetAsOrDefault("depthEnd", 10);
								confP.Direction = Enum.Parse<VoxelSide>(jsonP.GetAsOrDefault("direction", "yMin"));
								break;
							case EShape.Stair:
								confP.Size1 = jsonP.GetAsOrDefault("width", 3);
								confP.Size2 = jsonP.GetAsOrDefault("height", 4);
								confP.Size4 = jsonP.GetAsOrDefault("depthEnd", 10);
								confP.Direction = Enum.Parse<VoxelSide>(jsonP.GetAsOrDefault("direction", "xPlus"));
								break;
						}

						// Keyed by ItemIndex. Entities store only this index and look their config
						// up on each action, rather than keeping their own.
						this.Configs[typeP.ItemIndex] = confP;
					}
					catch (Exception e)
					{
						Log.WriteException("Exception parsing bomb config type " + typeP.Name + ":", e);
					}
				}
			}
		}

		/// <summary>
		/// Remove runs before Add, so replacing one bomb type with another at the same position
		/// leaves a single fresh, unlit entity. The old entity's fuse state is not carried over.
		/// </summary>
		public void OnChangedWithType(Chunk chunk, BlockChangeRequestOrigin requestOrigin, Vector3Int blockPosition, ItemTypes.ItemType typeOld, ItemTypes.ItemType typeNew)
		{
			if (this.Configs.TryGetValue(typeOld.ItemIndex, out _))
			{
				chunk.GetEntities()?.Remove(blockPosition);
			}
			if (this.Configs.TryGetValue(typeNew.ItemIndex, out _))
			{
				chunk.GetOrAllocateEntities().Add(blockPosition, new BombEntity(typeNew.ItemIndex));
			}
		}

		/// <summary>
		/// Spawns fuse particles in a 0.2-block cube around the block position plus FuseOffset. The
		/// particles move along FuseOffset's direction at speed 2 for the length of the fuse timer.
		/// With the default offset (0, 0.4, 0), the particles rise straight up from 0.4 above the
		/// block position.
		/// </summary>
		public static ParticleManager.ParticleEmitterID SpawnEmitter(Vector3Int blockPosition, BombConfig config)
		{
			var fuseBase = blockPosition.Vector + config.FuseOffset;
			return ParticleManager.SpawnEmitter(
				new BoundsPip(fuseBase + new Vector3(-0.1f, -0.1f, -0.1f), fuseBase + new Vector3(0.1f, 0.1f, 0.1f)),
				config.FuseOffset.normalized * 2f,
				config.Timer.Seconds,
				BombTracker.PARTICLE_VISUAL_RANGE,
				EParticleEmitterType.Fuse);
		}

		/// <summary>
		/// Restores a bomb entity from saved chunk data, and a null reader means no data was
		/// stored, which gives an unlit bomb. The first byte read is the one SerializeToBytes
		/// writes first: 1 means a lit fuse, followed by the remaining time and a source tag. Any
		/// other value, including the 0 written for an unlit bomb, also yields an unlit bomb, and
		/// the rest of the data is not read.
		/// </summary>
		public void OnLoadedWithDataPosition(Chunk chunk, Vector3Int blockPosition, ushort type, Welremex.ByteReader reader)
		{
			BombEntity e = null;

			if (reader == null)
			{
				e = new BombEntity(type);
			}
			else
			{
				byte subVersionP = reader.ReadU8();
				switch (subVersionP)
				{
					case 1:
						{
							// The stored value is the time that was left until the explosion, so
							// it is added to the current time. The fuse resumes with the time it
							// had left when saved, not at an absolute timestamp.
							var explosionTimeStampThis = ServerTimeStamp.Now.Add(reader.ReadVariableLong());

							ColonyID? sourceColonyIDThis = null;
							Players.PlayerIDShort? sourcePlayerIDThis = null;

							// Source tag: 1 is followed by a colony id, 2 by a player id, and any
							// other value, such as the 0 from SerializeToBytes, means no source.
							byte sourceTypeThis = reader.ReadU8();
							switch (sourceTypeThis)
							{
								case 1:
									sourceColonyIDThis = new ColonyID(reader.ReadVariableInt());
									break;
								case 2:
									sourcePlayerIDThis = new Players.PlayerIDShort(reader.ReadVariableInt());
									break;
							}

							e = new BombEntity(explosionTimeStampThis, sourceColonyIDThis, sourcePlayerIDThis, type);
						}
						break;

					default:
						e = new BombEntity(type);
						break;
				}
			}

			chunk.GetOrAllocateEntities().Add(blockPosition, e);
		}

		/// <summary>
		/// Per-block state of one bomb, where ExplosionTime is null until the bomb is lit. isValid
		/// turns false once the bomb explodes or is removed, and after that every action returns
		/// early. isUpdating records whether the entity tracker is currently scheduling updates for
		/// this bomb.
		/// </summary>
		public class BombEntity : IBlockEntityKeepLoaded, IBlockEntityUpdatable, IBlockEntitySerializable, IBlockEntityOnRemove, IEntityCanBeLit
		{
			public bool IsValid => this.isValid;

			public ushort ItemIndex;

			/// <summary>
			/// While null, the bomb is unlit. When set, it is the time OnEntityUpdate explodes at;
			/// LightChain can move it earlier, and Light resets it.
			/// </summary>
			public ServerTimeStamp? ExplosionTime;
			/// <summary>
			/// Who lit the bomb. It becomes the block-change origin of the explosion, and the
			/// colony is preferred when both are set.
			/// </summary>
			public ColonyID? SourceColonyID;
			public Players.PlayerIDShort? SourcePlayerID;

			/// <summary>
			/// Handles kept from Light so that OnRemove can stop the fuse sound and particles.
			/// </summary>
			private AudioManager.AudioClipPlayingID fuseClipPlaying;
			private ParticleManager.ParticleEmitterID fuseParticleEmitter;

			private bool isUpdating;
			private bool isValid;

			public BombEntity(ServerTimeStamp explosionTime, ColonyID? sourceColonyID, Players.PlayerIDShort? sourcePlayerID, ushort itemType)
			{
				this.ExplosionTime = explosionTime;

				this.SourceColonyID = sourceColonyID;
				this.SourcePlayerID = sourcePlayerID;

				this.ItemIndex = itemType;

				this.isValid = true;
			}

			public BombEntity(ushort itemType)
			{
				this.ItemIndex = itemType;

				this.isValid = true;
			}

			/// <summary>
			/// Called when tracking begins. A lit bomb, such as one restored mid-fuse, asks for an
			/// update at its explosion time. An unlit bomb returns a default timestamp and is
			/// marked as not updating.
			/// </summary>
			public ServerTimeStamp GetFirstUpdate()
			{
				if (this.ExplosionTime != null)
				{
					this.isUpdating = true;
					return (ServerTimeStamp)this.ExplosionTime;
				}

				this.isUpdating = false;
				return new ServerTimeStamp();
			}

			/// <summary>
			/// One step of the update loop. An invalid entity stops tracking, and an unlit one
			/// stops updating until Light or LightChain restarts it. A bomb that is not yet due
			/// reschedules for the current ExplosionTime, which may have moved since the last call.
			/// </summary>
			public EUpdatableBlockEntityResult OnEntityUpdate(Chunk chunk, Vector3Int blockPosition, ServerTimeStamp timeUpdate, out ServerTimeStamp nextUpdate)
			{
				if (this.isValid == false)
				{
					nextUpdate = new ServerTimeStamp();
					return EUpdatableBlockEntityResult.StopTracking;
				}
				if (this.ExplosionTime == null)
				{
					nextUpdate = new ServerTimeStamp();
					this.isUpdating = false;
					return EUpdatableBlockEntityResult.StopUpdating;
				}

				var explosionTimeStamp = (ServerTimeStamp)this.ExplosionTime;
				if (explosionTimeStamp <= timeUpdate)
				{
					BlockChangeRequestOrigin origin;
					// Picks the origin passed to every block change of the explosion: the source
					// colony if it still exists, otherwise the source player if found, otherwise
					// an origin of the enum's default type.
					if (this.SourceColonyID.HasValue && ServerManager.ColonyTracker.TryGet(this.SourceColonyID.Value, out Colony colony))
					{
						origin = new BlockChangeRequestOrigin(colony, null);
					}
					else if (this.SourcePlayerID.HasValue && Players.TryGetPlayer(this.SourcePlayerID.Value, out Players.Player player))
					{
						origin = new BlockChangeRequestOrigin(player, null);
					}
					else
					{
						origin = new BlockChangeRequestOrigin(default(BlockChangeRequestOrigin.EType));
					}

					// Explode has to run before isValid is cleared, because Explode returns early
					// for an invalid entity.
					this.Explode(origin, blockPosition);
					this.ExplosionTime = null;

					chunk.SetDirty();
					this.isValid = false;
					nextUpdate = new ServerTimeStamp();
					return EUpdatableBlockEntityResult.StopTracking;
				}

				nextUpdate = explosionTimeStamp;
				this.isUpdating = true;
				return EUpdatableBlockEntityResult.KeepUpdating;
			}

			/// <summary>
			/// Direct ignition. It restarts the fuse at now plus the full Timer even if the bomb is
			/// already lit, and records a player or colony source when the origin is one. Only
			/// Light starts the fuse sound and particles; chain lighting only sets a time.
			/// </summary>
			public void Light(BlockChangeRequestOrigin origin, BlockEntityTracker.EntityChunk entities, Vector3Int blockPosition, ELitSource source)
			{
				if (!this.isValid)
					return;
				if (!BombTracker.TrackerInstance.Configs.TryGetValue(this.ItemIndex, out BombConfig config))
					return;
				this.ExplosionTime = ServerTimeStamp.Now.Add(config.Timer);
				entities.Chunk.SetDirty();
				// RestartUpdating is only needed when the tracker is not scheduling this entity.
				// An entity that is already updating reschedules itself from ExplosionTime on its
				// next OnEntityUpdate.
				if (!this.isUpdating)
				{
					entities.RestartUpdating(blockPosition, this);
				}
				if (origin.Type == BlockChangeRequestOrigin.EType.Player)
				{
					this.SourcePlayerID = origin.AsPlayer.ID.ID;
				}
				else if (origin.Type == BlockChangeRequestOrigin.EType.Colony)
				{
					this.SourceColonyID = origin.AsColony.ColonyID;
				}
				if (config.AudioClipFuse.IsValid)
				{
					this.fuseClipPlaying = AudioManager.Play(blockPosition.Vector, config.AudioClipFuse);
				}
				this.fuseParticleEmitter = BombTracker.SpawnEmitter(blockPosition, config);
			}

			/// <summary>
			/// Lighting by a nearby explosion. It returns false when this bomb is gone, has no
			/// config or disallows chain explosions, so the caller treats the block as ordinary.
			/// Otherwise the delay is ChainDelay times distanceFactor: with ChainDelay 0.3 and
			/// factor 2, the bomb goes off 0.6 s from now. An already lit bomb only takes the new
			/// time if it is sooner, and it returns true either way.
			/// </summary>
			public bool LightChain(BlockChangeRequestOrigin origin, BlockEntityTracker.EntityChunk entities, Vector3Int blockPosition, ELitSource source, float distanceFactor = 1f)
			{
				if (!this.isValid)
				{
					return false;
				}
				if (!BombTracker.TrackerInstance.Configs.TryGetValue(this.ItemIndex, out BombConfig config))
				{
					return false;
				}
				if (!config.AllowChainExplosion)
				{
					return false;
				}

				ServerTimeStamp potentialNewExplosionTime = ServerTimeStamp.Now.Add(ServerTimeSpan.FromSeconds(config.ChainDelay * distanceFactor));
				if (this.ExplosionTime.HasValue)
				{
					// Moving the time earlier needs RestartUpdating, because the pending update is
					// still scheduled for the later time.
					if (potentialNewExplosionTime < this.ExplosionTime.Value)
					{
						entities.Chunk.SetDirty();
						this.ExplosionTime = potentialNewExplosionTime;
						entities.RestartUpdating(blockPosition, this);
						return true;
					}
					else
                    {
						return true;
                    }
				}
				else
				{
					entities.Chunk.SetDirty();
					this.ExplosionTime = potentialNewExplosionTime;
					entities.RestartUpdating(blockPosition, this);
					// The source is only recorded on the first lighting, so a bomb that is already
					// lit keeps its original source.
					if (origin.Type == BlockChangeRequestOrigin.EType.Player)
					{
						this.SourcePlayerID = origin.AsPlayer.ID.ID;
					}
					else if (origin.Type == BlockChangeRequestOrigin.EType.Colony)
					{
						this.SourceColonyID = origin.AsColony.ColonyID;
					}
					return true;
				}
			}

			/// <summary>
			/// Shared cache of integer offsets within the largest radius requested so far, sorted
			/// nearest first. CountPerRadius[r] is the number of cached offsets whose squared
			/// length is at most r squared, counting the origin.
			/// </summary>
			private static Welremex.Collections.StructList<Vector3Byte> Offsets = new Welremex.Collections.StructList<Vector3Byte>(100);
			private static Welremex.Collections.StructList<int> CountPerRadius = new Welremex.Collections.StructList<int>(10);
			/// <summary>
			/// Returns every offset within blockRadius except the origin, nearest first. Radius 1
			/// gives the 6 face neighbours, and radius 2 gives 32 offsets. A radius the cache
			/// already covers is served without rebuilding; a larger one rebuilds both lists.
			/// </summary>
			private static ReadOnlySpan<Vector3Byte> GetOffsets(int blockRadius)
			{
				blockRadius = Welremex.Math.Min(blockRadius, 50); // because otherwise it gets too damn costly

				if (blockRadius < CountPerRadius.Count)
				{
					int startIndex = 1, length = CountPerRadius[blockRadius] - 1;

					return new ReadOnlySpan<Vector3Byte>(Offsets.GetArrayUnsafe(), startIndex, length);
				}

				// Rebuild step: gather every offset inside the sphere, then sort them.
				// DistanceSorter breaks ties by x, then y, then z, so a list rebuilt for a larger
				// radius begins with exactly the same sequence as a smaller one. ExplodeSphere
				// relies on this when it swaps to a larger span in the middle of its loop.
				Offsets.ClearBlittables();
				for (sbyte xP = (sbyte)-blockRadius; xP <= blockRadius; xP++)
				{
					int xSqrdP = xP * xP;

					for (sbyte yP = (sbyte)-blockRadius; yP <= blockRadius; yP++)
					{
						int xySqrdP = xSqrdP + (yP * yP);

						for (sbyte zP = (sbyte)-blockRadius; zP <= blockRadius; zP++)
						{
							if (xySqrdP + zP * zP <= blockRadius * blockRadius)
							{
								Offsets.Add(new Vector3Byte(xP, yP, zP));
							}
						}
					}
				}

				Array.Sort(Offsets.GetArrayUnsafe(), 0, Offsets.Count, default(DistanceSorter));

				CountPerRadius.ClearBlittables();
				// Each time the squared length first exceeds the current distance squared, the
				// index reached is recorded; that index is the count of offsets up to that
				// distance. For radius 2 this records 1 (only the origin has length 0) and then 7
				// (the origin plus the 6 offsets at length 1).
				int distanceP = 0, distanceSqrdP = 0;
				for (int iP = 0; iP < Offsets.Count; iP++)
				{
					if (Offsets[iP].Vector3Int.SqrMagnitude > distanceSqrdP)
					{
						CountPerRadius.Add(iP);
						distanceP++;
						distanceSqrdP = distanceP * distanceP;
					}
				}

				// The largest radius never sees such a crossing, because no offset lies beyond it,
				// so its count is the whole list: 33 for radius 2.
				if (blockRadius >= CountPerRadius.Count)
				{
					CountPerRadius.Add(Offsets.Count);
				}

				// we need to skip the very first offset which is always (0, 0, 0)
				return new ReadOnlySpan<Vector3Byte>(Offsets.GetArrayUnsafe(), 1, CountPerRadius[blockRadius] - 1);
			}

			/// <summary>
			/// Orders offsets by squared length, then by x, y and z, so the sorted order is the
			/// same on every rebuild.
			/// </summary>
			private struct DistanceSorter : IComparer<Vector3Byte>
			{
				public int Compare(Vector3Byte x, Vector3Byte y)
				{
					int xSqrdMagP = (x.x * x.x) + (x.y * x.y) + (x.z * x.z);
					int ySqrdMagP = (y.x * y.x) + (y.y * y.y) + (y.z * y.z);

					int retP = xSqrdMagP.CompareTo(ySqrdMagP);
					if (retP != 0)
					{
						return retP;
					}

					retP = x.x.CompareTo(y.x);
					if (retP != 0)
					{
						return retP;
					}
					retP = x.y.CompareTo(y.y);
					if (retP != 0)
					{
						return retP;
					}
					return x.z.CompareTo(y.z);
				}
			}

			/// <summary>
			/// Sphere damage: a target inside the radius takes damage scaled by 1 minus its
			/// distance over the radius, never less than half the center value. With RadiusSqrd 36
			/// (radius 6), a target 3 away takes 0.5 times the center value, and one 1.5 away takes
			/// 0.75 times. Monsters and NPCs are pushed away from the center with magnitude Force,
			/// while players only take damage.
			/// </summary>
			public struct ExplosionIteratorSphere : Monsters.MonsterTracker.IMonsterForeach, NPCTracker.INPCIterator, Players.IPlayersForeach
			{
				public object Source;
				public Vector3 Center;
				public float DamageCenterNPC;
				public float DamageCenterPlayer;
				public float RadiusSqrd;
				public float Force;

				public void IterateMonster(Monsters.IMonster monster)
				{
					if (!monster.IsValid)
					{
						return;
					}

					// A monster is hit if either its aim point or its position lies inside the
					// radius. Distance and push direction come from whichever point passed, the
					// aim point being tried first.
					Vector3 dP = monster.PositionToAimFor - this.Center;
					float lengthSqrdP = dP.sqrMagnitude;
					if (lengthSqrdP > this.RadiusSqrd)
					{
						dP = monster.Position.Vector - this.Center;
						lengthSqrdP = dP.sqrMagnitude;
						if (lengthSqrdP > this.RadiusSqrd)
						{
							return;
						}
					}

					float damageFactorP = 1f - Mathf.Sqrt(lengthSqrdP) / Mathf.Sqrt(this.RadiusSqrd);
					float totalDamageP = Math.Max(0.5f, damageFactorP) * this.DamageCenterNPC;

					monster.OnHit(totalDamageP, dP.normalized * this.Force, this.Source, ModLoader.OnHitData.EHitSourceType.Explosive);
				}

				public void IterateNPC(NPCBase npc)
				{
					if (!npc.IsValid)
					{
						return;
					}

					// NPCs, and players below, are measured from one block above their position.
					Vector3 dP = npc.Position.Vector + new Vector3(0, 1f, 0) - this.Center;
					float lengthSqrdP = dP.sqrMagnitude;
					if (lengthSqrdP > this.RadiusSqrd)
					{
						return;
					}

					float damageFactorP = 1f - Mathf.Sqrt(lengthSqrdP) / Mathf.Sqrt(this.RadiusSqrd);
					float totalDamageP = Math.Max(0.5f, damageFactorP) * DamageCenterNPC;

					npc.OnHit(totalDamageP, dP.normalized * Force, Source, ModLoader.OnHitData.EHitSourceType.Explosive);
				}

				public void IteratePlayer(Players.Player player)
				{
					Vector3 dP = player.PositionStanding + new Vector3(0, 1f, 0) - this.Center;
					float lengthSqrdP = dP.sqrMagnitude;
					if (lengthSqrdP > this.RadiusSqrd)
					{
						return;
					}

					float damageFactorP = 1f - Mathf.Sqrt(lengthSqrdP) / Mathf.Sqrt(this.RadiusSqrd);
					float totalDamageP = Math.Max(0.5f, damageFactorP) * this.DamageCenterPlayer;

					Players.TakeHit(player, totalDamageP, Source, ModLoader.OnHitData.EHitSourceType.Explosive);
				}
			}

			/// <summary>
			/// Hits every valid target the tracker iterators hand it with the same damage and a
			/// fixed push vector. It does no position test of its own, so the area hit is the box
			/// passed to those iterators.
			/// </summary>
			public struct ExplosionIteratorShapedBox : Monsters.MonsterTracker.IMonsterForeach, NPCTracker.INPCIterator, Players.IPlayersForeach
			{
				public BombEntity Entity;
				public Vector3 Force;

				public float DamageNPC;
				public float DamagePlayer;

				public void IterateMonster(Monsters.IMonster monster)
				{
					if (!monster.IsValid)
					{
						return;
					}
					monster.OnHit(this.DamageNPC, this.Force, this.Entity, ModLoader.OnHitData.EHitSourceType.Explosive);
				}

				public void IterateNPC(NPCBase npc)
				{
					if (!npc.IsValid)
					{
						return;
					}
					npc.OnHit(this.DamageNPC, this.Force, this.Entity, ModLoader.OnHitData.EHitSourceType.Explosive);
				}

				public void IteratePlayer(Players.Player player)
				{
					Players.TakeHit(player, this.DamagePlayer, this.Entity, ModLoader.OnHitData.EHitSourceType.Explosive);
				}
			}

			/// <summary>
			/// Deals the same flat damage and push as the shaped box, but keeps only targets inside
			/// the rotated stair volume, measured relative to BoundsOrigin. The axis-aligned box
			/// passed to the iterators contains more than that slanted shape.
			/// </summary>
			public struct ExplosionIteratorStair : Monsters.MonsterTracker.IMonsterForeach, NPCTracker.INPCIterator, Players.IPlayersForeach
			{
				public BombEntity Entity;
				public Vector3 Force;

				public float DamageNPC;
				public float DamagePlayer;

				public Vector3 BoundsOrigin;
				public RotatedBounds Bounds;

				public void IterateMonster(Monsters.IMonster monster)
				{
					if (!monster.IsValid)
					{
						return;
					}
					if (!this.Bounds.Contains(monster.PositionToAimFor - this.BoundsOrigin))
					{
						if (!this.Bounds.Contains(monster.Position.Vector - this.BoundsOrigin))
						{
							return;
						}
					}
					monster.OnHit(this.DamageNPC, this.Force, this.Entity, ModLoader.OnHitData.EHitSourceType.Explosive);
				}

				public void IterateNPC(NPCBase npc)
				{
					if (!npc.IsValid)
					{
						return;
					}
					if (!this.Bounds.Contains(npc.Position.Vector + new Vector3(0f, 1f, 0f) - this.BoundsOrigin))
					{
						return;
					}
					npc.OnHit(this.DamageNPC, this.Force, this.Entity, ModLoader.OnHitData.EHitSourceType.Explosive);
				}

				public void IteratePlayer(Players.Player player)
				{
					if (!this.Bounds.Contains(player.PositionStanding + new Vector3(0f, 1f, 0f) - this.BoundsOrigin))
					{
						return;
					}
					Players.TakeHit(player, this.DamagePlayer, this.Entity, ModLoader.OnHitData.EHitSourceType.Explosive);
				}
			}

			/// <summary>
			/// Plays the bomb sound, carves blocks with the shape method named in the config, then
			/// damages targets. Damage is skipped if ShapedBox or Stair returned no area, if Sphere
			/// reached a radius below 0.5, or if the relevant damage value is zero.
			/// </summary>
			public void Explode(BlockChangeRequestOrigin origin, Vector3Int blockPosition)
			{
				if (!this.isValid)
				{
					return;
				}
				if (!BombTracker.TrackerInstance.Configs.TryGetValue(this.ItemIndex, out BombConfig config))
				{
					return;
				}

				if (config.AudioClipBomb.IsValid)
				{
					AudioManager.Play(blockPosition.Vector, config.AudioClipBomb);
				}

				if (config.Shape == EShape.Sphere)
				{
					this.ExplodeSphere(origin, blockPosition, config, out var actualRadius, out var npcDamage, out var playerDamage);
					if (actualRadius >= 0.5f)
					{
						// Targets are searched with half a block of slack beyond the achieved
						// radius. For example, an achieved radius of 3 gives 3.5, a RadiusSqrd of
						// 12.25 and a search box 4 blocks each way around the bomb. Bombs merged
						// into the blast raise both the radius and the summed damages.
						var radiusP = actualRadius + 0.5f;

						var extraP = new Vector3Int(1, 1, 1) * Math.CeilToInt(radiusP);
						var explosionIterator = new ExplosionIteratorSphere
						{
							Center = blockPosition.Vector,
							DamageCenterNPC = npcDamage,
							Source = this,
							Force = config.NPCForce,
							RadiusSqrd = radiusP * radiusP,
							DamageCenterPlayer = playerDamage,
						};
						if (npcDamage != 0)
						{
							Monsters.MonsterTracker.IterateMonsters(blockPosition - extraP, blockPosition + extraP, ref explosionIterator);
							NPCTracker.IterateNPCs(blockPosition - extraP, blockPosition + extraP, ref explosionIterator);
						}
						if (playerDamage != 0)
						{
							Players.IteratePlayersStanding(blockPosition - extraP, blockPosition + extraP, ref explosionIterator);
						}
					}
				}
				else if (config.Shape == EShape.ShapedBox)
				{
					var bounds = this.ExplodeShapedBox(origin, blockPosition, config);
					if (bounds != null)
					{
						// The box pushes along a unit vector on the configured side, and an
						// unknown side pushes upward.
						Vector3 direction = config.Direction switch
						{
							VoxelSide.xPlus => new Vector3(1, 0, 0),
							VoxelSide.xMin => new Vector3(-1, 0, 0),
							VoxelSide.yPlus => new Vector3(0, 1, 0),
							VoxelSide.yMin => new Vector3(0, -1, 0),
							VoxelSide.zPlus => new Vector3(0, 0, 1),
							VoxelSide.zMin => new Vector3(0, 0, -1),
							_ => new Vector3(0, 1, 0),
						};

						var explosionIterator = new ExplosionIteratorShapedBox
						{
							DamageNPC = config.NPCDamage,
							DamagePlayer = config.PlayerDamage,
							Entity = this,
							Force = direction * config.NPCForce,
						};
						// The bounds are offsets from the bomb, so adding blockPosition moves them
						// into world coordinates.
						var bound = bounds.Value;
						if (config.NPCDamage != 0)
						{
							Monsters.MonsterTracker.IterateMonsters(blockPosition + bound.min, blockPosition + bound.max, ref explosionIterator);
							NPCTracker.IterateNPCs(blockPosition + bound.min, blockPosition + bound.max, ref explosionIterator);
						}
						if (config.PlayerDamage != 0)
						{
							Players.IteratePlayersStanding(blockPosition + bound.min, blockPosition + bound.max, ref explosionIterator);
						}
					}
				}
				else if (config.Shape == EShape.Stair)
				{
					var trueBoundsP = this.ExplodeStair(origin, blockPosition, config);
					if (trueBoundsP != null)
					{
						// The stair pushes along its diagonal step, one block outward and one
						// down. These vectors have length about 1.41, so the push is that many
						// times NPCForce.
						Vector3 direction = config.Direction switch
						{
							VoxelSide.xPlus => new Vector3(1, -1, 0),
							VoxelSide.xMin => new Vector3(-1, -1, 0),
							VoxelSide.zPlus => new Vector3(0, -1, 1),
							VoxelSide.zMin => new Vector3(0, -1, -1),
							_ => new Vector3(0, 1, 0),
						};

						var explosionIterator = new ExplosionIteratorStair
						{
							Bounds = trueBoundsP.Value,
							BoundsOrigin = blockPosition.Vector,
							DamageNPC = config.NPCDamage,
							Entity = this,
							Force = direction * config.NPCForce,
							DamagePlayer = config.PlayerDamage
						};
						// The rotated bounds are relative to the bomb. Their axis-aligned box is
						// shifted into world space to pick candidates, and the stair iterator then
						// tests each candidate against the exact rotated shape.
						var bounds = trueBoundsP.Value.CalculateAABB();
						if (config.NPCDamage != 0)
						{
							Monsters.MonsterTracker.IterateMonsters(blockPosition + new Vector3Int(bounds.Min), blockPosition + new Vector3Int(bounds.Max), ref explosionIterator);
							NPCTracker.IterateNPCs(blockPosition + new Vector3Int(bounds.Min), blockPosition + new Vector3Int(bounds.Max), ref explosionIterator);
						}
						if (config.PlayerDamage != 0)
						{
							Players.IteratePlayersStanding(blockPosition.Vector + (Vector3)bounds.Min, blockPosition.Vector + (Vector3)bounds.Max, ref explosionIterator);
						}
					}
				}
				else
				{
					Log.WriteWarning(String.Format("Unexpected shape {0} exploded (type {1})", config.Shape, ItemTypes.GetType(this.ItemIndex).Name));
					return;
				}
			}

			/// <summary>
			/// Sphere carving. After removing the bomb block, it walks the offsets nearest first:
			/// air and water cost nothing and indestructible blocks are skipped. Each destroyed
			/// block uses one strength, and the block that meets strength 1 or less is destroyed
			/// and ends the walk, so strength 5 destroys 5 blocks. The damage totals start at this
			/// bomb's values.
			/// </summary>
			public void ExplodeSphere(BlockChangeRequestOrigin origin, Vector3Int blockPosition, BombConfig config, out float achievedRadius, out float npcDamageTotal, out float playerDamageTotal)
			{
				var radiusP = config.Size1;
				var offsetsP = GetOffsets(radiusP);

				var strengthP = config.Strength;
				float maxDistanceP = radiusP;
				float startingDistanceP = radiusP;

				achievedRadius = 0f;
				npcDamageTotal = config.NPCDamage;
				playerDamageTotal = config.PlayerDamage;

				// If the bomb's own chunk is not ready, nothing is carved and achievedRadius stays
				// 0, so Explode deals no damage.
				var resP = ServerManager.TryChangeBlock(blockPosition, ItemTypes.GetType(this.ItemIndex), BlockTypes.BuiltinBlocks.Types.air, origin);
				if (resP == EServerChangeBlockResult.ChunkNotReady)
				{
					return;
				}

				for (int iP = 0; iP < offsetsP.Length; iP++)
				{
					var offsetP = offsetsP[iP];
					var pP = offsetP.ToWorld(blockPosition);

					// An unloaded position falls through and ends the walk at this offset's
					// distance.
					if (World.TryGetTypeAt(pP, out ushort typeP))
					{
						if (typeP == 0 || typeP == BlockTypes.BuiltinBlocks.Indices.water)
						{
							continue;
						}

						var itemP = ItemTypes.GetType(typeP);

						// A chain bomb closer than the original radius is destroyed and merged
						// into this blast. The radius grows by volume, strength and damages are
						// added, and the offset list is swapped for a larger one. The loop then
						// continues from the same index, which works because the larger list
						// begins with the same sequence.
						if (BombTracker.TrackerInstance.Configs.TryGetValue(typeP, out BombConfig otherConfigP)
							&& otherConfigP.AllowChainExplosion)
						{
							var distanceP = Math.Sqrt(offsetP.Vector3Int.SqrMagnitudeFloat);

							if (distanceP < maxDistanceP)
							{
								// explode along with us, make it stronger
								if (ServerManager.TryChangeBlock(pP, itemP, BlockTypes.BuiltinBlocks.Types.air, origin) != EServerChangeBlockResult.Success)
								{
									continue;
								}

								startingDistanceP = MergeRadius(startingDistanceP, otherConfigP.Size1);
								strengthP += otherConfigP.Strength;
								offsetsP = GetOffsets(Math.CeilToInt(startingDistanceP));
								playerDamageTotal += otherConfigP.PlayerDamage;
								npcDamageTotal += otherConfigP.NPCDamage;

								continue;
							}
							else
                            {
								// A bomb at or beyond the radius is chain-lit instead, with a
								// factor of distance over radius, which is at least 1 here. If
								// lighting succeeds, the block is left in place.
								var chunkP = World.GetChunk(pP.ToChunk())?.GetEntities();
								if (chunkP != null && chunkP.TryGet<IEntityCanBeLit>(pP.ToChunkLocal(), out var tileEntityP))
                                {
									if (tileEntityP.LightChain(origin, chunkP, pP, ELitSource.Bomb, distanceP / config.Size1))
                                    {
										continue;
                                    }
                                }
                            }
						}
						else if (BombFuseBlockTracker.TrackerInstance.Configs.TryGetValue(typeP, out BombFuseBlockTracker.FuseConfig fuseConfigP))
						{
							// For fuse blocks, the factor passed is clamped so it is never below
							// 1.
							var distanceP = Math.Sqrt(offsetP.Vector3Int.SqrMagnitudeFloat);

							var chunkP = World.GetChunk(pP.ToChunk())?.GetEntities();
							if (chunkP != null && chunkP.TryGet<IEntityCanBeLit>(pP.ToChunkLocal(), out var tileEntityP))
                            {
								if (tileEntityP.LightChain(origin, chunkP, pP, ELitSource.Bomb, Math.Max(1f, distanceP / config.Size1)))
								{
									continue;
								}
							}
						}

						if (!itemP.IsDestructible)
                        {
							continue;
                        }

						// The change is attempted before strength is checked, so the last block is
						// destroyed too. A ChunkNotReady result ends the walk at this offset.
						var changeResultP = ServerManager.TryChangeBlock(pP, itemP, BlockTypes.BuiltinBlocks.Types.air, origin);
						if (changeResultP != EServerChangeBlockResult.ChunkNotReady && strengthP > 1f)
						{
							strengthP--;
							continue;
						}
					}

					achievedRadius = offsetP.Vector.magnitude;
					break;
				}

				// Only reached when the loop ran out of offsets without stopping.
				if (achievedRadius == 0f)
				{
					var lastOffsetP = offsetsP[^1];
					achievedRadius = lastOffsetP.Vector.magnitude;
				}

				// The effect scales with the volume ratio of achieved to configured radius. A
				// radius-5 bomb reaching 5 gives a ratio of 1, so strength 15 and size 10. A
				// merged blast reaching 7 gives 343/125 ≈ 2.74, so about 41 and size 14. The
				// clamps keep small blasts at the base effect.
				float extraP = ((achievedRadius * achievedRadius * achievedRadius) / (radiusP * radiusP * radiusP));

				ServerManager.SendExplosionEffect(blockPosition.Vector,
					15 * Welremex.Math.Clamp(extraP, 1, 3),
					achievedRadius * 2,
					Welremex.Math.Clamp(extraP, 1, 15));
			}

			/// <summary>
			/// Shaped-box carving along Direction. The box spans width on one cross axis and height
			/// on the other, from depthStart to depthEnd blocks away. The scan also covers a
			/// one-block margin on every side, where blocks are never destroyed but bombs and fuse
			/// blocks are still chain-lit. Returns the min and max offsets of the loaded positions
			/// scanned, or null if the bomb's chunk was not ready or the direction is unknown.
			/// </summary>
			public BoundsInt? ExplodeShapedBox(BlockChangeRequestOrigin origin, Vector3Int blockPosition, BombConfig config)
			{
				var strengthP = config.Strength;

				var widthP = config.Size1;
				var heightP = config.Size2;
				var depthStartP = config.Size3;
				var depthEndP = config.Size4;

				var directionP = config.Direction;

				var resP = ServerManager.TryChangeBlock(blockPosition, ItemTypes.GetType(this.ItemIndex), BlockTypes.BuiltinBlocks.Types.air, origin);
				if (resP == EServerChangeBlockResult.ChunkNotReady)
				{
					return null;
				}

				// For width 3, halfWidth is 1, so the range runs from 1 below the centre to 1
				// above it, inclusive. Even sizes reach one block further on the lower side.
				var halfWidthP = widthP / 2;
				var halfHeightP = heightP / 2;

				// Negative for the Min sides, so depth counts away from the bomb along the chosen
				// side.
				var orientationP = directionP == VoxelSide.xMin || directionP == VoxelSide.yMin || directionP == VoxelSide.zMin ? -1 : 1;
				int recwStartP, recwEndP, scanhStartP, scanhEndP;
				// x sides spread width along z and height along y, y sides spread width along x
				// and height along z, and z sides spread width along x and height along y. For
				// example, defaults 3 and 3 with depth 1..10 on yMin destroy x-1..x+1, z-1..z+1
				// and y-1 down to y-10. The scan itself covers x-2..x+2, z-2..z+2 and y down to
				// y-11, starting at the bomb's own level.
				switch (directionP)
				{
					case VoxelSide.xPlus:
					case VoxelSide.xMin:
						recwStartP = blockPosition.z - halfWidthP;
						recwEndP = recwStartP + widthP - 1;
						scanhStartP = blockPosition.y - halfHeightP;
						scanhEndP = scanhStartP + heightP - 1;
						break;
					case VoxelSide.yPlus:
					case VoxelSide.yMin:
						recwStartP = blockPosition.x - halfWidthP;
						recwEndP = recwStartP + widthP - 1;
						scanhStartP = blockPosition.z - halfHeightP;
						scanhEndP = scanhStartP + heightP - 1;
						break;
					case VoxelSide.zPlus:
					case VoxelSide.zMin:
						recwStartP = blockPosition.x - halfWidthP;
						recwEndP = recwStartP + widthP - 1;
						scanhStartP = blockPosition.y - halfHeightP;
						scanhEndP = scanhStartP + heightP - 1;
						break;
					default:
						Log.WriteWarning($"Unexpected direction in shaped charge explosion type {ItemTypes.GetType(this.ItemIndex).Name}, dir {directionP}");
						return null;
				}

				var extraP = 0;

				Vector3Int minP, maxP;
				// min and max start at zero, so the returned box always includes the bomb's
				// position.
				minP = new Vector3Int();
				maxP = new Vector3Int();
				for (int scanDepthP = depthStartP - 1; scanDepthP <= depthEndP + 1; scanDepthP++)
				{
					for (int recwP = recwStartP - 1; recwP <= recwEndP + 1; recwP++)
					{
						for (int scanhP = scanhStartP - 1; scanhP <= scanhEndP + 1; scanhP++)
						{
							var posP = blockPosition;
							switch (directionP)
							{
								case VoxelSide.xPlus:
								case VoxelSide.xMin:
									posP = new Vector3Int(posP.x + orientationP * scanDepthP, scanhP, recwP);
									break;
								case VoxelSide.yPlus:
								case VoxelSide.yMin:
									posP = new Vector3Int(recwP, posP.y + orientationP * scanDepthP, scanhP);
									break;
								case VoxelSide.zPlus:
								case VoxelSide.zMin:
									posP = new Vector3Int(recwP, scanhP, posP.z + orientationP * scanDepthP);
									break;
							}

							// An unloaded position ends the whole scan at once and keeps the box
							// gathered so far.
							if (World.TryGetTypeAt(posP, out ushort typeP))
							{
                                {
									// Every loaded position widens the box later used for damage,
									// including air and margin positions.
									var offsetFromCenterP = posP - blockPosition;
									minP = Vector3Int.Min(offsetFromCenterP, minP);
									maxP = Vector3Int.Max(offsetFromCenterP, maxP);
								}

								if (typeP != 0 && typeP != BlockTypes.BuiltinBlocks.Indices.water)
								{
									bool outsideP = scanDepthP < depthStartP || scanDepthP > depthEndP || recwP < recwStartP || recwP > recwEndP || scanhP < scanhStartP || scanhP > scanhEndP;

									if (BombTracker.TrackerInstance.Configs.TryGetValue(typeP, out BombConfig otherConfigP)
										&& otherConfigP.AllowChainExplosion)
									{
										var chunkP = World.GetChunk(posP.ToChunk())?.GetEntities();
										if (chunkP != null && chunkP.TryGet<IEntityCanBeLit>(posP.ToChunkLocal(), out var tileEntityP))
										{
											var lengthP = posP - blockPosition;
											var distanceP = Math.Sqrt(lengthP.SqrMagnitudeFloat);

											if (tileEntityP.LightChain(origin, chunkP, posP, ELitSource.Bomb, distanceP / config.Size1))
											{
												continue;
											}
										}
									}
									else if (BombFuseBlockTracker.TrackerInstance.Configs.TryGetValue(typeP, out BombFuseBlockTracker.FuseConfig fuseConfigP))
									{
										var chunkP = World.GetChunk(posP.ToChunk())?.GetEntities();
										if (chunkP != null && chunkP.TryGet<IEntityCanBeLit>(posP.ToChunkLocal(), out var tileEntityP))
										{
											var lengthP = posP - blockPosition;
											var distanceP = Math.Sqrt(lengthP.SqrMagnitudeFloat);

											if (tileEntityP.LightChain(origin, chunkP, posP, ELitSource.Bomb, Math.Max(1f, distanceP / config.Size1)))
											{
												continue;
											}
										}
									}

									if (!outsideP)
									{
										var itemP = ItemTypes.GetType(typeP);

										if (!itemP.IsDestructible)
                                        {
											continue;
                                        }

										var changeResultP = ServerManager.TryChangeBlock(posP, itemP, BlockTypes.BuiltinBlocks.Types.air, origin);
										// Same strength rule as the sphere: the block is changed
										// first, and the scan ends if its chunk was not ready or
										// strength was already 1 or less.
										if (changeResultP == EServerChangeBlockResult.ChunkNotReady || strengthP <= 1f)
										{
											goto finish;
										}
										else
										{
											strengthP--;
										}
									}
								}
							}
							else
							{
								goto finish;
							}
						}
					}

					extraP++;
				}

			finish:
				Vector3 forceDirectionP = directionP switch
				{
					VoxelSide.xPlus => new Vector3(1, 0, 0),
					VoxelSide.xMin => new Vector3(-1, 0, 0),
					VoxelSide.yPlus => new Vector3(0, 1, 0),
					VoxelSide.yMin => new Vector3(0, -1, 0),
					VoxelSide.zPlus => new Vector3(0, 0, 1),
					VoxelSide.zMin => new Vector3(0, 0, -1),
					_ => new Vector3(0, 1, 0),
				};

				// The effect is sent with an axis-aligned box, using the identity rotation, of the
				// offsets scanned.
				var boundsP = new RotatedBounds(new BoundsPip(minP.Vector, maxP.Vector), Quaternion.identity);
				ServerManager.SendDirectionalExplosionEffect(blockPosition.Vector, boundsP, 15, forceDirectionP, blockPosition.Vector);

				return new BoundsInt(minP, maxP);
			}

			/// <summary>
			/// Stair carving: each depth step moves one block out along Direction and one block
			/// down, so the cut descends like stairs. Width runs along the side axis centered on
			/// the bomb, and height is measured up from each step's level. Only x and z sides are
			/// accepted; y sides log a warning and return null after the bomb block has already
			/// been removed.
			/// </summary>
			public RotatedBounds? ExplodeStair(BlockChangeRequestOrigin origin, Vector3Int blockPosition, BombConfig config)
			{
				var strengthP = config.Strength;

				var widthP = config.Size1;
				var heightP = config.Size2;
				var depthEndP = config.Size4;
				var directionP = config.Direction;

				var resP = ServerManager.TryChangeBlock(blockPosition, ItemTypes.GetType(this.ItemIndex), BlockTypes.BuiltinBlocks.Types.air, origin);
				if (resP == EServerChangeBlockResult.ChunkNotReady)
				{
					return null;
				}

				// The heights tested spread out from halfHeightStart. Height 4 gives a start of 1
				// and tests 1, then 0 and 2, then -1 and 3, then -2 and 4; -1 and -2 fall outside
				// and are not destroyed.
				var halfHeightStartP = heightP / 2 - 1;
				var halfHeightEndP = heightP / 2;
				var depthStartP = 0;
				var widthSizeP = widthP / 2;

				Vector3Int baseStep;
				Vector3Int stepSide;

				// Returns true when the scan may go on and false when it must stop. It returns
				// false for an unloaded position, a chunk that is not ready, or exhausted
				// strength. Empty, chain-lit, outside and indestructible positions return true
				// without using strength.
				bool TestPosition(int depth, int width, int height)
				{
					var pos = blockPosition + baseStep * depth + stepSide * width + new Vector3Int(0, height, 0);
					if (!World.TryGetTypeAt(pos, out ushort typeP))
					{
						return false;
					}
					else if(typeP == 0 || typeP == BlockTypes.BuiltinBlocks.Indices.water)
                    {
						return true;
                    }

					// Outside positions lie in the one-step margin that the loops add past
					// depthEnd, past half the width, and below 0 or above heightP. They still
					// chain-light bombs and fuse blocks but are never destroyed.
					bool outsideP = depth > depthEndP || width < -widthSizeP || width > widthSizeP || height < 0 || height > heightP;

					if (BombTracker.TrackerInstance.Configs.TryGetValue(typeP, out BombConfig otherConfigP)
									    && otherConfigP.AllowChainExplosion)
					{
						var chunkP = World.GetChunk(pos.ToChunk())?.GetEntities();
						if (chunkP != null && chunkP.TryGet<IEntityCanBeLit>(pos.ToChunkLocal(), out var tileEntityP))
						{
							var distanceP = Math.Sqrt((pos - blockPosition).SqrMagnitudeFloat);
							if(tileEntityP.LightChain(origin, chunkP, pos, ELitSource.Bomb, distanceP / config.Size1))
                            {
								return true;
                            }
						}
					}
					else if (BombFuseBlockTracker.TrackerInstance.Configs.TryGetValue(typeP, out BombFuseBlockTracker.FuseConfig fuseConfigP))
					{
						var chunkP = World.GetChunk(pos.ToChunk())?.GetEntities();
						if (chunkP != null && chunkP.TryGet<IEntityCanBeLit>(pos.ToChunkLocal(), out var tileEntityP))
						{
							var distanceP = Math.Sqrt((pos - blockPosition).SqrMagnitudeFloat);
							if (tileEntityP.LightChain(origin, chunkP, pos, ELitSource.Bomb, Math.Max(1f, distanceP / config.Size1)))
							{
								return true;
							}
						}
					}

					if (outsideP)
					{
						return true;
					}

					var itemP = ItemTypes.GetType(typeP);
					if (!itemP.IsDestructible)
					{
						return true;
					}
					var lookP = ServerManager.TryChangeBlock(pos, itemP, BlockTypes.BuiltinBlocks.Types.air, origin);
					if (lookP == EServerChangeBlockResult.ChunkNotReady)
					{
						return false;
					}

					if (strengthP <= 1f)
					{
						return false;
					}
					strengthP -= 1f;

					return true;
				}

				switch (directionP)
				{
					case VoxelSide.xPlus:
						baseStep = new Vector3Int(1, -1, 0);
						stepSide = new Vector3Int(0, 0, 1);
                        break;
					case VoxelSide.xMin:
						baseStep = new Vector3Int(-1, -1, 0);
						stepSide = new Vector3Int(0, 0, 1);
						break;
					case VoxelSide.zPlus:
						baseStep = new Vector3Int(0, -1, 1);
						stepSide = new Vector3Int(1, 0, 0);
						break;
					case VoxelSide.zMin:
						baseStep = new Vector3Int(0, -1, -1);
						stepSide = new Vector3Int(1, 0, 0);
                        break;
					default:
						Log.WriteWarning($"Unexpected direction in shaped charge stair explosion type {ItemTypes.GetType(this.ItemIndex).Name}, dir {directionP}");
						return null;
				}

				// The loops spread outward from the center column and center height, test
				// symmetric positions together, and run the depth loop innermost. Any failed test
				// jumps to finish and ends the whole explosion, so later width and height rings
				// are never reached. With the default width 3, widthSize is 1 and widths 0, ±1 and
				// ±2 are tested, with ±2 outside.
				for (int widthStepP = 0; widthStepP <= widthSizeP + 1; widthStepP++)
				{
					for (int heightStepP = 0; heightStepP <= halfHeightEndP + 1; heightStepP++)
					{
						for (int depthP = 0; depthP <= depthEndP + 1; depthP++)
						{
							if (widthStepP == 0)
							{
								if (heightStepP == 0)
								{
									if (TestPosition(depthP, depthStartP, halfHeightStartP))
									{
										continue;
									}
								}
								else
								{
									if (TestPosition(depthP, depthStartP, halfHeightStartP - heightStepP))
									{
										if (TestPosition(depthP, depthStartP, halfHeightStartP + heightStepP))
										{
											continue;
										}
									}
								}
							}
							else
							{
								if (heightStepP == 0)
								{
									if (TestPosition(depthP, depthStartP - widthStepP, halfHeightStartP))
									{
										if (TestPosition(depthP, depthStartP + widthStepP, halfHeightStartP))
										{
											continue;
										}
									}
								}
								else
								{
									if (TestPosition(depthP, depthStartP - widthStepP, halfHeightStartP - heightStepP)
										&& TestPosition(depthP, depthStartP + widthStepP, halfHeightStartP - heightStepP)
										&& TestPosition(depthP, depthStartP - widthStepP, halfHeightStartP + heightStepP)
										&& TestPosition(depthP, depthStartP + widthStepP, halfHeightStartP + heightStepP))
									{
										continue;
									}
								}
							}
							goto finish;
						}
					}
				}

			// The effect box is local: x from -width/2 to width/2, y from 0 to height, and z from
			// 0 to depthEnd + 1, rotated to look along the normalized step. For xPlus that
			// direction is about (0.707, -0.707, 0). It describes the full configured shape, not
			// where the scan stopped.
			finish:
				Vector3 forceDirectionP = baseStep.Vector.normalized;
				var localBoundsP = new BoundsPip(new Vector3(-0.5f * widthP, 0, 0), new Vector3(0.5f * widthP, heightP, depthEndP + 1));
				var rotationP = Quaternion.LookRotation(forceDirectionP, Vector3.up);
				var boundsP = new RotatedBounds(localBoundsP, rotationP);
				ServerManager.SendDirectionalExplosionEffect(blockPosition.Vector, boundsP, 15, forceDirectionP, blockPosition.Vector);

				return boundsP;
			}

			/// <summary>
			/// Merges two spheres by volume: the new radius is the cube root of current³ plus
			/// (extra + 0.5)³. For example, current 5 and extra 5 give the cube root of 125 +
			/// 166.375, about 6.63, which ExplodeSphere rounds up to radius 7 for its offsets.
			/// </summary>
			private static float MergeRadius(float currentRadius, int extraRadius)
			{
				var cubeR = extraRadius + 0.5f;
				cubeR = cubeR * cubeR * cubeR;

				var currentCubeR = currentRadius * currentRadius * currentRadius;
				var sumR = cubeR + currentCubeR;

				return Math.Pow(sumR, 1f / 3f);
			}

			/// <summary>
			/// Every bomb asks to keep its chunk loaded, whether lit or not.
			/// </summary>
			public EKeepChunkLoadedResult OnKeepChunkLoaded(Vector3Int blockPosition)
			{
				return EKeepChunkLoadedResult.YesLong;
			}

			/// <summary>
			/// Layout: a flag byte (1 lit, 0 unlit), then the remaining time if lit, then a source
			/// tag (0 none, 1 colony id, 2 player id) followed by the id. A colony source is
			/// written in preference to a player. The loader reads the first byte as a sub-version,
			/// so time and source are only read back for a lit bomb.
			/// </summary>
			public ESerializeEntityResult SerializeToBytes(Chunk chunk, Vector3Byte blockPosition, ByteBuilder builder)
			{
				builder.Write(this.ExplosionTime == null ? (byte)0 : (byte)1);
				if (this.ExplosionTime != null)
				{
					// this means it has started the fuse
					builder.WriteVariable(((ServerTimeStamp)this.ExplosionTime).TimeTillThis);
				}

				if (this.SourceColonyID == null)
				{
					if (this.SourcePlayerID == null)
					{
						builder.Write((byte)0);
					}
					else
					{
						builder.Write((byte)2);
						builder.WriteVariable(this.SourcePlayerID.Value.ID);
					}
				}
				else
				{
					builder.Write((byte)1);
					builder.WriteVariable(this.SourceColonyID.Value.Value);
				}

				return ESerializeEntityResult.WroteData
					| ESerializeEntityResult.LoadChunkOnStartup;
			}

			/// <summary>
			/// Stops any fuse sound and particles that Light started and marks the entity invalid.
			/// After that, a pending update ends with StopTracking, and later calls to Light,
			/// LightChain or Explode do nothing.
			/// </summary>
			public void OnRemove(Vector3Int blockPosition)
			{
				if (BombTracker.TrackerInstance.Configs.TryGetValue(ItemIndex, out BombConfig config))
				{
					if (fuseClipPlaying.IsValid)
					{
						AudioManager.Stop(blockPosition.Vector, config.AudioClipFuse, this.fuseClipPlaying);
					}

					if (this.fuseParticleEmitter.IsValid)
					{
						ParticleManager.StopEmitter(this.fuseParticleEmitter, blockPosition, PARTICLE_VISUAL_RANGE);
					}
				}

				this.isValid = false;
				this.isUpdating = false;
			}
		}

		/// <summary>
		/// One config per bomb item type; the constructor supplies the defaults.
		/// </summary>
		public struct BombConfig
		{
			public int Size1;
			public int Size2;
			public int Size3;
			public int Size4;

			public float NPCDamage;
			public float NPCForce;

			public float PlayerDamage;

			public AudioManager.AudioClipIndex AudioClipFuse;
			public AudioManager.AudioClipIndex AudioClipBomb;

			public Vector3 FuseOffset;

			/// <summary>
			/// The number of destructible blocks an explosion can clear. The block that finds it at
			/// 1 or below is still cleared and ends the carving.
			/// </summary>
			public float Strength;
			public ServerTimeSpan Timer;
			public float ChainDelay;
			public EShape Shape;
			public bool AllowChainExplosion;
			public bool AllowUpDownSpread;
			public VoxelSide Direction;
		}

		/// <summary>
		/// Tells an entity what lit it. BombEntity receives this value but does not branch on it.
		/// </summary>
		public enum ELitSource
        {
			Bomb,
			Fuse,
			Manual,
        }

		public enum EShape
		{
			/// <summary>
			/// A spherical explosion at the center of the bomb of a given radius
			/// </summary>
			Sphere,
			/// <summary>
			/// A box which starts at some distance away from the bomb, and moves in some direction
			/// The width and height must be odd, such that it can be placed in some direction
			/// from the bomb and will fit in the direction the cube moves.
			/// The starting and ending depth are where the cube starts and ends, according to 
			/// the distance from the bomb.
			/// </summary>
			ShapedBox,
			/// <summary>
			/// A stair shape, with steps. The height is always a multiple of 2, such that it centers.
			/// Width must be odd, depth can be any non-zero amount
			/// </summary>
			Stair,
		}

		/// <summary>
		/// Implemented by block entities that explosions can ignite. A true result from LightChain
		/// tells the explosion to leave that block in place, while false makes it handle the block
		/// like any other.
		/// </summary>
		public interface IEntityCanBeLit : IBlockEntity
        {
			void Light(BlockChangeRequestOrigin origin, BlockEntityTracker.EntityChunk entities, Vector3Int blockPosition, ELitSource source);

			bool LightChain(BlockChangeRequestOrigin origin, BlockEntityTracker.EntityChunk entities, Vector3Int blockPosition, ELitSource source, float distanceFactor = 1f);
        }
	}
}

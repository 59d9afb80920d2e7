/*
 * Maps integer block positions to callback delegates so that a move from one position to another
 * can run every callback registered at either end. Delegates sit in a managed list indexed by a
 * ushort DelegateID. Registrations and a per-position slot table live in unmanaged memory and are
 * edited only through the Burst-compiled Bursted methods. Position slots are keyed by int4, where
 * xyz is the position and w is a slot number counted from 0 with no gaps. A caller registers a
 * delegate first, then registers positions with that ID, keeps the returned RegistrationID and
 * hands it back to FreeRegistration. TriggerCallbacks fills IDCache with the distinct delegate IDs
 * found at the old and new positions and invokes each of them.
 */
using System;
using System.Runtime.CompilerServices;
using Welremex;
using Welremex.Collections;
using Welremex.Collections.Native;
using Unity.Burst;
using Unity.Collections;
using Unity.Mathematics;

namespace BlockEntities
{
    public class EntityPositionCallbackManager : IDisposable
    {
        /// <summary>
        /// The same variable is passed by ref to every invoked delegate, so each one sees what
        /// earlier ones wrote and the last write wins.
        /// </summary>
        public enum EResult
        {
            Allowed = 0,
            Blocked = 1
        }

        public delegate void OnNPCAt(Vector3Int oldPosition, Vector3Int newPosition, object context, ref EResult result,
            ref object blocker);

        /// <summary>
        /// Index into Delegates; 0 is invalid because the constructor puts null in slot 0.
        /// </summary>
        public struct DelegateID : IEquatable<DelegateID>
        {
            public ushort ID;

            public DelegateID(ushort iD)
            {
                this.ID = iD;
            }

            public bool IsValid => ID > 0;

            public override bool Equals(object obj)
            {
                if (obj is DelegateID id)
                    return Equals(id);
                return false;
            }

            public bool Equals(DelegateID other)
            {
                return ID == other.ID;
            }

            public override int GetHashCode()
            {
                return ID.GetHashCode();
            }

            public static bool operator ==(DelegateID left, DelegateID right)
            {
                return left.Equals(right);
            }

            public static bool operator !=(DelegateID left, DelegateID right)
            {
                return !(left == right);
            }
        }

        /// <summary>
        /// ID 0 is never handed out, so default marks a failed registration and is ignored by
        /// FreeRegistration.
        /// </summary>
        public struct RegistrationID : IEquatable<RegistrationID>
        {
            public uint ID;

            public RegistrationID(uint iD)
            {
                this.ID = iD;
            }

            public bool IsValid => ID != 0;

            public override bool Equals(object obj)
            {
                if (obj is RegistrationID id)
                    return Equals(id);
                return false;
            }

            public bool Equals(RegistrationID other)
            {
                return ID == other.ID;
            }

            public override int GetHashCode()
            {
                return ID.GetHashCode();
            }

            public static bool operator ==(RegistrationID left, RegistrationID right)
            {
                return left.Equals(right);
            }

            public static bool operator !=(RegistrationID left, RegistrationID right)
            {
                return !(left == right);
            }
        }

        /// <summary>
        /// Kept per registration so that freeing it can find the position slot that belongs to its
        /// delegate.
        /// </summary>
        public struct Registration
        {
            public int3 Position;
            public DelegateID DelegateID;
        }

        /// <summary>
        /// One slot per delegate per position; registering the same delegate at that position again
        /// raises the count instead of adding a slot.
        /// </summary>
        public struct PositionData
        {
            public DelegateID DelegateID;
            public ushort DelegateReferenceCount;
        }

        public struct RegistrationIDHasher : IUnsafeHashing<RegistrationID>, IUnsafeEquals<RegistrationID>
        {
            public bool Equals(ref RegistrationID a, ref RegistrationID b)
            {
                return a == b;
            }

            public int GetHashCode(ref RegistrationID key)
            {
                return key.ID.GetHashCode();
            }
        }

        /// <summary>
        /// Unmanaged state with persistent allocations; Dispose must run to release them.
        /// </summary>
        public struct NativeData : IDisposable
        {
            public UnsafeNativeDictionary<RegistrationID, Registration, RegistrationIDHasher, UnsafePersistentAllocator>
                Registrations;

            public UnsafeNativeDictionary<int4, PositionData, UnsafeInt4Hasher, UnsafePersistentAllocator> Positions;
            /// <summary>
            /// Scratch output of GetCallbacks, overwritten on each call, so it is only valid until
            /// the next trigger.
            /// </summary>
            public UnsafeNativeList<DelegateID, UnsafePersistentAllocator> IDCache;
            /// <summary>
            /// Starts at 1 because 0 is the invalid ID.
            /// </summary>
            public RegistrationID NextID;

            public static NativeData New()
            {
                return new NativeData
                {
                    NextID = new RegistrationID(1),
                    Registrations =
                        new UnsafeNativeDictionary<RegistrationID, Registration, RegistrationIDHasher,
                            UnsafePersistentAllocator>(16),
                    Positions = new UnsafeNativeDictionary<int4, PositionData, UnsafeInt4Hasher, UnsafePersistentAllocator>
                        (16),
                    IDCache = new UnsafeNativeList<DelegateID, UnsafePersistentAllocator>(64)
                };
            }

            public void Dispose()
            {
                Registrations.Dispose();
                Positions.Dispose();
                IDCache.Dispose();
            }
        }

        /// <summary>
        /// Each public entry point only forwards to an aggressively inlined Impl method, which lets
        /// the Impl bodies be reused inside other Burst code.
        /// </summary>
        [BurstCompile]
        public static class Bursted
        {
            [BurstCompile]
            public static void GetCallbacks(
                [NoAlias] ref NativeData data,
                [NoAlias] in int3 positionOld,
                [NoAlias] in int3 positionNew)
            {
                GetCallbacksImpl(ref data, in positionOld, in positionNew);
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            [BurstCompile]
            internal static void GetCallbacksImpl(
                [NoAlias] ref NativeData data,
                [NoAlias] in int3 positionOld,
                [NoAlias] in int3 positionNew)
            {
                // Cleared first so the result holds only the IDs found for this pair of positions.
                data.IDCache.Clear();

                int4 key = math.int4(positionOld, 0);

                // Probing w = 0, 1, 2… stops at the first missing slot, which is why removal must
                // keep the slots at a position contiguous; a gap would hide every later delegate.
                while (data.Positions.TryGetValue(key, out var positionData))
                {
                    data.IDCache.Add(positionData.DelegateID);
                    key.w++;
                }

                // New-position IDs are checked against everything cached so far, so a delegate
                // registered at both positions runs once, e.g. old slots {A,B} and new slots {B,C}
                // give A,B,C.
                key = math.int4(positionNew, 0);

                while (data.Positions.TryGetValue(key, out var positionData))
                {
                    bool alreadyAdded = false;
                    for (int i = 0; i < data.IDCache.Count; i++)
                    {
                        if (data.IDCache[i] == positionData.DelegateID)
                        {
                            alreadyAdded = true;
                            break;
                        }
                    }

                    if (!alreadyAdded)
                        data.IDCache.Add(positionData.DelegateID);

                    key.w++;
                }
            }

            [BurstCompile]
            public static void FreeRegistration([NoAlias] ref NativeData data, [NoAlias] in RegistrationID registrationID)
            {
                FreeRegistrationImpl(ref data, in registrationID);
            }

            [BurstCompile]
            public static void RegisterCallback(
                [NoAlias] ref NativeData data,
                [NoAlias] in Registration registration,
                [NoAlias] out RegistrationID id)
            {
                RegisterCallbackImpl(ref data, in registration, out id);
            }

            [BurstCompile]
            public static void TryRegisterPosition(
                [NoAlias] ref NativeData data,
                [NoAlias] in Registration registration,
                [NoAlias] out bool success)
            {
                TryRegisterPositionImpl(ref data, in registration, out success);
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            [BurstCompile]
            internal static void FreeRegistrationImpl(
                [NoAlias] ref NativeData data,
                [NoAlias] in RegistrationID registrationID)
            {
                // Drops one reference from the registration's slot; an emptied slot is closed up by
                // moving the later slots at that position down one, keeping w contiguous and ordered.
                var (found, registration) = data.Registrations.Remove(registrationID);
                if (!found)
                    return;
                int4 key = math.int4(registration.Position, 0);
                // Walks the slots at the position until the one holding this registration's
                // delegate; if none matches, the loop ends at the first gap.
                while (data.Positions.TryFindInternalEntryIndex(key, out int index))
                {
                    ref PositionData positionData = ref data.Positions.GetInternalValueRef(index);
                    if (positionData.DelegateID == registration.DelegateID)
                    {
                        // Other registrations of the same delegate here still use the slot, so it
                        // stays while the count is above zero.
                        if (--positionData.DelegateReferenceCount > 0)
                            return;
                        // Each later slot is copied one step down and the last one is removed;
                        // e.g. slots w0=A, w1=B, w2=C with B freed become w0=A, w1=C.
                        int4 next = key;
                        for (next.w++; data.Positions.TryGetValue(next, out var moved); next.w++)
                        {
                            data.Positions.Insert(key, moved);
                            key = next;
                        }
                        data.Positions.RemoveNoReturn(key);
                        return;
                    }
                    key.w++;
                }
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            [BurstCompile]
            internal static void RegisterCallbackImpl(
                [NoAlias] ref NativeData data,
                [NoAlias] in Registration registration,
                [NoAlias] out RegistrationID id)
            {
                // The counter wraps after uint.MaxValue, so 0 is skipped and IDs still in use are
                // passed over, which keeps live IDs unique.
                do
                {
                    id = data.NextID;
                    data.NextID.ID++;
                } while (id.ID == 0 || !data.Registrations.TryInsert(id, registration));
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            [BurstCompile]
            internal static void TryRegisterPositionImpl(
                [NoAlias] ref NativeData data,
                [NoAlias] in Registration registration,
                [NoAlias] out bool success)
            {
                // Scans the slots at this position from w = 0 looking for an existing slot of the
                // same delegate.
                int4 indices = math.int4(registration.Position, 0);

                while (data.Positions.TryFindInternalEntryIndex(indices, out int index))
                {
                    ref PositionData positionData = ref data.Positions.GetInternalValueRef(index);
                    if (positionData.DelegateID == registration.DelegateID)
                    {
                        // The count is a ushort, so at 65535 this reports failure and leaves the
                        // count unchanged.
                        if (success = (positionData.DelegateReferenceCount < ushort.MaxValue))
                        {
                            positionData.DelegateReferenceCount++;
                        }

                        return;
                    }

                    indices.w++;
                }

                // The loop stopped at the first free w, so the new slot is appended directly after
                // the last one and the slots stay contiguous.
                data.Positions.InsertNewInline(indices,
                    new PositionData {DelegateID = registration.DelegateID, DelegateReferenceCount = 1});
                success = true;
            }
        }

        /// <summary>
        /// A delegate's position in this list is its DelegateID.
        /// </summary>
        public StructList<EntityPositionCallbackManager.OnNPCAt> Delegates;

        /// <summary>
        /// Zero-initialised unmanaged storage for NativeData; the constructor fills it and Dispose
        /// releases both the contents and the storage.
        /// </summary>
        public UnsafeReference<EntityPositionCallbackManager.NativeData, UnsafePersistentAllocator>
            Native = new(NativeArrayOptions.ClearMemory);

        public EntityPositionCallbackManager()
        {
            Delegates = new StructList<OnNPCAt>(5);
            // Occupies index 0 so the first real delegate gets ID 1 and a default DelegateID never
            // names a callback.
            Delegates.Add(null);
            Native.GetRef() = NativeData.New();
        }

        public void TriggerCallbacks(Vector3Int oldPosition, Vector3Int newPosition, object context,
            out EResult result, out object blocker)
        {
            var oldPositionN = (int3)oldPosition;
            var newPositionN = (int3)newPosition;
            ref var data = ref Native.GetRef();

            Bursted.GetCallbacks(ref data, in oldPositionN, in newPositionN);

            // These stay Allowed and null when no delegate is registered at either position.
            result = EResult.Allowed;
            blocker = null;

            for (var index = 0; index < data.IDCache.Count; index++)
            {
                // Runs in IDCache order: the old position's slots by w, then the new-position
                // delegates not already seen, each looked up by its DelegateID.
                Delegates.GetAt(data.IDCache.GetRef(index).ID).Invoke(oldPosition, newPosition, context, ref result,
                    ref blocker);
            }
        }

        public DelegateID RegisterDelegate(EntityPositionCallbackManager.OnNPCAt dlg)
        {
            // The count includes the null placeholder; once it reaches 65535 the method returns
            // default, which is the invalid ID 0.
            if (Delegates.Count >= ushort.MaxValue)
            {
                Log.WriteError($"Exhausted {nameof(EntityPositionCallbackManager)} {nameof(DelegateID)} values!");
                return default;
            }

            // The ID equals the index the delegate is about to occupy.
            var id = new DelegateID((ushort)Delegates.Count);

            Delegates.Add(dlg);
            return id;
        }

        public RegistrationID RegisterCallbackPosition(int3 position, DelegateID id)
        {
            Registration registration = new Registration
            {
                DelegateID = id, Position = position
            };

            // The registration gets its ID before the position is claimed, so if claiming fails
            // the ID is passed to FreeRegistration and default is returned.
            Bursted.RegisterCallback(ref Native.GetRef(), in registration, out var registrationID);

            Bursted.TryRegisterPosition(ref Native.GetRef(), in registration, out var successPos);

            if (!successPos)
            {
                successPos = false;
                Log.WriteWarning(
                    "Failed to register EntityPositionCallback, probably registering the same callback at one position over 2^16 times?");
                Bursted.FreeRegistration(ref Native.GetRef(), in registrationID);
                return default;
            }

            return registrationID;
        }

        /// <summary>
        /// Invalid IDs, such as the default returned by a failed registration, are ignored.
        /// </summary>
        public void FreeRegistration(RegistrationID id)
        {
            if (id.IsValid)
            {
                Bursted.FreeRegistration(ref Native.GetRef(), in id);
            }
        }

        public void Dispose()
        {
            // The containers inside the unmanaged block are released before the block that holds
            // them.
            Native.GetRef().Dispose();
            Native.Dispose();
        }
    }
}

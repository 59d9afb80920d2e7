/*
 * Stores a building template as a palette of item types plus one bit-packed palette index per
 * cell. It converts templates to and from two Brotli-compressed byte formats: an export with a
 * length prefix and 'pip' magic, and a savegame record whose ID comes from the caller. Both
 * readers go through TryReadPalette, which checks dimensions, palette size, cell count and every
 * packed index before a Blueprint is built. During placement, TryReadType maps a rotated and
 * mirrored local offset back to the stored cell, resolves its type and placement cost, and swaps
 * rotatable blocks for their turned variant. Palette.New builds the packed form from a flat array
 * of type indices by filling the bit array run by run.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using Lua;
using Newtonsoft.Json.Linq;
using Welremex;
using Unity.Mathematics;
using static TimeCycle;
// ReSharper disable InconsistentNaming

namespace Blueprints;

public class Blueprint
{
    /// <summary>
    /// Result of TryReadType: Type means the out values were filled, possibly with air; OutOfBounds
    /// means the offset maps outside Dimensions and the out values stay null or zero.
    /// </summary>
    public enum EBlueprintPlaceAction
    {
        Type,
        OutOfBounds
    }

    public BlueprintID ID;
    public string Name;
    public Players.Player Creator;
    public ColonyID Colony;
    /// <summary>
    /// Size in the stored, unrotated orientation; TryReadType swaps x and z itself for quarter-turn
    /// rotations.
    /// </summary>
    public Vector3Int Dimensions;
    public GameTimeSpan CreationTime;

    /// <summary>
    /// Cell types for the full volume, addressed by the linear index x*Y*Z + y*Z + z that
    /// TryReadType computes.
    /// </summary>
    public Palette Types;
    /// <summary>
    /// Per-cell extra JSON keyed by that same linear index, serialised as a JSON object with the
    /// index written as a string key.
    /// </summary>
    public Dictionary<int, JToken> EntityContexts;

    public Blueprint(BlueprintID iD, string name, Players.Player creator, ColonyID colony, Vector3Int dimensions, Palette data, GameTimeSpan creationTime, Dictionary<int, JToken> entityContexts)
    {
        ID = iD;
        this.Name = name;
        this.Creator = creator;
        Colony = colony;
        this.Dimensions = dimensions;
        Types = data;
        this.CreationTime = creationTime;
        EntityContexts = entityContexts;
    }

    /// <summary>
    /// Written as the first varint of both formats; both readers read it and discard it.
    /// </summary>
    private const int ACTIVE_VERSION = 0;
    /// <summary>
    /// Appends an export record: a reserved int slot, the 'pip' magic bytes, the version varint,
    /// then the Brotli-compressed body. The body is built in a pooled ByteBuilder first so it can
    /// be compressed in one write.
    /// </summary>
    public void SerialiseToExport(ByteBuilder bResult)
    {
        // reserve space for later write
        int bottom = bResult.Length;
        bResult.Write(0);
        // magic number
        bResult.Write((byte)'p');
        bResult.Write((byte)'i');
        bResult.Write((byte)'p');
        // version
        bResult.WriteVariable(ACTIVE_VERSION);
        // contents
        int length;
        using (ByteBuilder bs = ByteBuilder.Get())
        {
            // Null name or creator fall back to placeholder text, so the C-string writer never
            // gets null; the importer reads the creator string only to skip it.
            bs.WriteUTF8CString(Name ?? "<MISSING NAME>");
            bs.WriteUTF8CString(Creator?.Name ?? "<MISSING MAKER>");
            bs.WriteVariable(Dimensions.x);
            bs.WriteVariable(Dimensions.y);
            bs.WriteVariable(Dimensions.z);

            // An empty object fills the extras slot; both readers parse one token here and drop
            // it.
            JObject extras = new();
            JSONHelper.SerializeTokenToMemory(bs, extras);

            var json = new JObject();
            // Keys become strings because JSON object keys must be strings; the readers parse them
            // back with int.TryParse.
            foreach (var kv in EntityContexts) json[kv.Key.ToString()] = kv.Value;
            JSONHelper.SerializeTokenToMemory(bs, json);

            // Palette entries go out as item type names, so a reader maps them through its own
            // name lookup rather than relying on index numbers.
            bs.WriteVariable(Types.palette.Length);
            for (int i = 0; i < Types.palette.Length; i++)
            {
                string name = ItemTypes.GetType(Types.palette[i].TypeIndex).Name;
                bs.WriteUTF8CString(name);
            }

            // Packed cells are written as full 64-bit words; for a single-type palette the array
            // is empty and only the count 0 is written.
            ulong[] data = Types.data.GetArray();
            bs.WriteVariable(data.Length);
            for (int i = 0; i < data.Length; i++)
            {
                bs.Write(data[i]);
            }

            // leaveOpen is true, so disposing the Brotli stream flushes every compressed byte into
            // bResult without closing it; that disposal must finish before the length is measured
            // below.
            using (var c = new BrotliStream(bResult.AsStream, CompressionLevel.Optimal, true)) c.Write(bs.WrittenBufferAsReadonlySpan());
        }

        // recover end
        length = bResult.Length;
        bResult.SetLength(bottom);
        // write length to reserved space
        bResult.Write(length - bottom);
        // recover end
        bResult.SetLength(length);
    }
    /// <summary>
    /// Reads one export record. The leading length is skipped, and a wrong magic returns false with
    /// bp null. The rest of the reader is treated as the Brotli body. The blueprint is credited to
    /// the importing player and colony and stamped with the current game time.
    /// </summary>
    public static bool TryDeserialiseImport(Players.Player player, ColonyID colID, ByteReader reader, out Blueprint bp)
    {
        _ = reader.ReadS32();

        byte b1 = reader.ReadU8();
        byte b2 = reader.ReadU8();
        byte b3 = reader.ReadU8();
        if (b1 != 'p' || b2 != 'i' || b3 != 'p')
        {
            bp = null;
            return false;
        }
        _ = reader.ReadVariableInt();

        using BrotliStream bzip = new(reader.ReadAsStream(), CompressionMode.Decompress);
        using ByteReader br = ByteReader.Get(bzip);
        string name = br.ReadStringUTF8C();
        // The creator name from the export is read only to advance past it.
        _ = br.ReadStringUTF8C();

        var dimensions = br.ReadVariableVector3Int();

        // The extras token is parsed and discarded.
        JSONHelper.DeserializeToToken(br);

        var entityCtx = new Dictionary<int, JToken>();
        if (JSONHelper.DeserializeToToken(br) is JObject j)
        {
            foreach (var prop in j)
            {
                // Non-numeric keys and null values are dropped instead of failing the import.
                if (!int.TryParse(prop.Key, out var index))
                    continue;
                if (prop.Value is { } token)
                    entityCtx[index] = token;
            }
        }

        if (!TryReadPalette(br, dimensions, out var types))
        {
            bp = null;
            return false;
        }

        // A new ID is claimed only after the palette is checked, so a failed import never takes
        // one from the tracker.
        var id = ServerManager.BlueprintTracker.ClaimNextBlueprintID();
        var creationTime = TimeCycle.TotalTime;
        bp = new(id, name, player, colID, dimensions, types, creationTime, entityCtx);
        return true;
    }

    /// <summary>
    /// Writes the savegame form: a version varint, then a Brotli body holding the name, the creator
    /// short ID (-1 when there is none), the colony, the dimensions, the creation ticks, extras,
    /// entity contexts, palette names and packed cells. Unlike the export, it has no length prefix
    /// or magic and no ID; the loader gets the ID from its caller.
    /// </summary>
    public void SerialiseToSavegame(ByteBuilder result)
    {
        // version
        result.WriteVariable(ACTIVE_VERSION);
        // contents
        using ByteBuilder bs = ByteBuilder.Get();
        bs.WriteUTF8CString(Name ?? "<MISSING NAME>");
        bs.WriteVariable(Creator?.ID.ID.ID ?? -1);
        bs.WriteVariable(Colony.Value);

        bs.WriteVariable(Dimensions);

        // Game ticks as a raw 64-bit value, read back with ReadS64 and GameTimeSpan.FromGameTicks.
        bs.Write(CreationTime.Value.Ticks);

        JObject extras = new();
        JSONHelper.SerializeTokenToMemory(bs, extras);

        var json = new JObject();
        foreach (var kv in EntityContexts) json[kv.Key.ToString()] = kv.Value;
        JSONHelper.SerializeTokenToMemory(bs, json);

        bs.WriteVariable(Types.palette.Length);
        for (int i = 0; i < Types.palette.Length; i++)
        {
            string name = ItemTypes.GetType(Types.palette[i].TypeIndex).Name;
            bs.WriteUTF8CString(name);
        }   

        ulong[] data = Types.data.GetArray();
        bs.WriteVariable(data.Length);
        for (int i = 0; i < data.Length; i++)
        {
            bs.Write(data[i]);
        }

        using BrotliStream bzip = new(result.AsStream, CompressionLevel.Optimal, true);
        // The compressor is disposed, and so flushed, when the method returns; leaveOpen keeps the
        // stream of result open.
        bzip.Write(bs.WrittenBufferAsReadonlySpan());
    }

    /// <summary>
    /// Reads what SerialiseToSavegame writes; the field order here must match it exactly.
    /// </summary>
    public static bool TryDeserialiseFromSavegame(ByteReader reader, BlueprintID id, out Blueprint bp)
    {
        _ = reader.ReadVariableInt();

        using BrotliStream bzip = new(reader.ReadAsStream(), CompressionMode.Decompress);
        using ByteReader br = ByteReader.Get(bzip);

        string name = br.ReadStringUTF8C();

        // A creator ID that TryGetPlayer cannot resolve leaves creator null rather than failing
        // the load.
        if (!Players.TryGetPlayer(new Players.PlayerIDShort(br.ReadVariableInt()), out var creator))
            creator = null;
        var colony = new ColonyID(br.ReadVariableInt());

        var dimensions = br.ReadVariableVector3Int();

        var time = GameTimeSpan.FromGameTicks(br.ReadS64());

        JSONHelper.DeserializeToToken(br);

        var entityCtx = new Dictionary<int, JToken>();
        if (JSONHelper.DeserializeToToken(br) is JObject j)
        {
            foreach (var prop in j)
            {
                if (!int.TryParse(prop.Key, out var index))
                    continue;
                if (prop.Value is { } token)
                    entityCtx[index] = token;
            }
        }

        if (!TryReadPalette(br, dimensions, out var types))
        {
            bp = null;
            return false;
        }

        bp = new(id, name, creator, colony, dimensions, types, time, entityCtx);
        return true;
    }

    /// <summary>
    /// Reads palette names and packed cells, and rejects anything that does not fit the dimensions
    /// before it is used for indexing. Example: 3 names give bitWidth 2, which packs 32 values per
    /// 64-bit cell, so a 5x4x5 volume of 100 needs exactly (100+31)/32 = 4 cells.
    /// </summary>
    private static bool TryReadPalette(ByteReader br, Vector3Int dimensions, out Palette types)
    {
        types = new Palette();
        // Negative sizes and volumes beyond int range are refused because the bit array length and
        // cell indices are ints.
        if (dimensions.x < 0 || dimensions.y < 0 || dimensions.z < 0)
            return false;
        long volume = (long)dimensions.x * dimensions.y * dimensions.z;
        if (volume > int.MaxValue)
            return false;

        int datLength = br.ReadVariableInt();
        // At least one entry is required because Read falls back to palette[0]; a palette with
        // more entries than cells is also refused.
        if (datLength < 1 || datLength > volume)
            return false;

        var entries = new List<Palette.Entry>();
        for (int i = 0; i < datLength; i++)
        {
            string blockname = br.ReadStringUTF8C();
            if (!ItemTypes.IndexLookup.TryGetIndex(blockname, out var idx))
            {
                Log.WriteWarning($"Loading blueprint with type {blockname} which we don't have registered");
                // An unknown name is kept as type index 0 with a warning, so one missing type does
                // not reject the whole blueprint.
                idx = 0;
            }
            entries.Add(new Palette.Entry { TypeIndex = idx });
        }
        types.palette = entries.ToArray();

        // One entry gives bitWidth 0: the cell count is not checked, and Read never touches the
        // cells.
        int bitWidth = math.ceillog2(types.palette.Length);
        int datLen = br.ReadVariableInt();
        if (datLen < 0)
            return false;
        if (bitWidth > 0)
        {
            int valuesPerCell = 64 / bitWidth;
            long expected = (volume + valuesPerCell - 1) / valuesPerCell;
            if (datLen != expected)
                return false;
        }

        var data = new List<ulong>();
        for (int i = 0; i < datLen; i++)
        {
            data.Add(br.ReadU64());
        }

        types.data = new((int)volume, bitWidth, data.ToArray());

        if (bitWidth > 0)
        {
            // Every stored index must point inside the palette; with 3 entries packed in 2 bits, a
            // stored 3 is rejected here rather than reaching Read.
            for (int i = 0; i < volume; i++)
            {
                if (types.data.ReadBitPattern(i) >= types.palette.Length)
                    return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Resolves what to place at a local offset in the placed, transformed frame. Flips are applied
    /// first in the rotated frame, then the rotation is undone to find the stored cell. That cell's
    /// type becomes air when it is not placeable, is resolved to its placement item and cost, and
    /// is finally turned to match the rotation and flips.
    /// </summary>
    public EBlueprintPlaceAction TryReadType(Vector3Int localOffset, VoxelSide rotation, bool flipX, bool flipZ, out ItemTypes.ItemType typeToPlace, out JToken entityContext, out ItemTypes.ItemType typeCost, out int typeCostAmount)
    {
        // Returns the name of the variant of type that faces the transformed direction. A
        // blueprintLua behaviour script is asked first, and a non-empty string it returns wins;
        // otherwise only types whose parent is rotatable change.
        static string GetRotatedType(VoxelSide rot, bool flipX, bool flipZ, ItemTypes.ItemType type)
        {
            {
                // allow lua to modify the result
                if (type.HasBehaviourRecursive("blueprintLua", out JObject behaviourDat) && behaviourDat.TryGetAs("script", out string scriptPath) && ServerManager.LuaManager.TryGetID(scriptPath, out var scriptId))
                {
                    using var tableWrapper = ServerManager.LuaManager.BorrowTable();
                    tableWrapper.table["type"] = type.Name;
                    tableWrapper.table["rotation"] = rot.ToString();
                    tableWrapper.table["flipX"] = flipX;
                    tableWrapper.table["flipZ"] = flipZ;
                    string result = ServerManager.LuaManager.Execute<string>(scriptId, tableWrapper.table, null);
                    if (!string.IsNullOrEmpty(result))
                        return result;
                }
            }

            var parent = type.ParentItemType;
            if (parent is null || !parent.IsRotatable)
                return type.Name;

            // The current facing is found by matching the name against the four rotated variant
            // names of the parent; no match counts as xPlus.
            VoxelSide orientation = type.Name switch
            {
                var name when name == parent.RotatedXPlus => VoxelSide.xPlus,
                var name when name == parent.RotatedXMinus => VoxelSide.xMin,
                var name when name == parent.RotatedZPlus => VoxelSide.zPlus,
                var name when name == parent.RotatedZMinus => VoxelSide.zMin,
                _ => VoxelSide.xPlus,
            };

            VoxelSide orientation0 = orientation;

            // xPlus is the identity, xMin is a half turn, and zPlus and zMin are opposite quarter
            // turns; under zPlus, for example, a block facing xPlus ends up facing zPlus, and one
            // facing zPlus ends up facing xMin.
            switch (rot)
            {
                case VoxelSide.xPlus: break;
                case VoxelSide.xMin: orientation = orientation switch
                {
                    VoxelSide.xPlus => VoxelSide.xMin,
                    VoxelSide.xMin => VoxelSide.xPlus,
                    VoxelSide.zPlus => VoxelSide.zMin,
                    VoxelSide.zMin => VoxelSide.zPlus,
                    _ => orientation,
                }; break;
                case VoxelSide.zPlus: orientation = orientation switch
                {
                    VoxelSide.xPlus => VoxelSide.zPlus,
                    VoxelSide.xMin => VoxelSide.zMin,
                    VoxelSide.zPlus => VoxelSide.xMin,
                    VoxelSide.zMin => VoxelSide.xPlus,
                    _ => orientation,
                }; break;
                case VoxelSide.zMin: orientation = orientation switch
                {
                    VoxelSide.xPlus => VoxelSide.zMin,
                    VoxelSide.xMin => VoxelSide.zPlus,
                    VoxelSide.zPlus => VoxelSide.xPlus,
                    VoxelSide.zMin => VoxelSide.xMin,
                    _ => orientation,
                }; break;
                default: break;
            }

            // Each mirror flips the facing only along its own axis; a block facing along z is
            // unchanged by flipX.
            if (flipX) orientation = orientation switch
            {
                VoxelSide.xPlus => VoxelSide.xMin,
                VoxelSide.xMin => VoxelSide.xPlus,
                _ => orientation,
            };
            if (flipZ) orientation = orientation switch
            {
                VoxelSide.zPlus => VoxelSide.zMin,
                VoxelSide.zMin => VoxelSide.zPlus,
                _ => orientation,
            };

            // An unchanged facing keeps the original name; for example, a half turn plus flipX on
            // an xPlus block brings it back to xPlus.
            if (orientation == orientation0)
                return type.Name;

            return orientation switch
            {
                VoxelSide.xPlus => parent.RotatedXPlus,
                VoxelSide.xMin => parent.RotatedXMinus,
                VoxelSide.zPlus => parent.RotatedZPlus,
                VoxelSide.zMin => parent.RotatedZMinus,
                _ => type.Name,
            };
        }

        {
            // Flips use the rotated footprint, since quarter turns swap x and z. Example:
            // Dimensions (4,2,3) under zPlus gives a 3x2x4 footprint, so flipZ maps offset z=0 to
            // 3.
            Vector3Int dims = rotation switch
            {
                VoxelSide.zPlus => new(Dimensions.z, Dimensions.y, Dimensions.x),
                VoxelSide.zMin => new(Dimensions.z, Dimensions.y, Dimensions.x),
                _ => Dimensions,
            };
            if (flipZ)
                localOffset.z = dims.z - localOffset.z - 1;
            if (flipX)
                localOffset.x = dims.x - localOffset.x - 1;
        }

        // Undoes the rotation to reach the stored cell. Example: with Dimensions (4,2,3) and
        // zPlus, offset (0,0,0) gives (0,0,2) and offset (2,1,3) gives (3,1,0).
        Vector3Int localDefIndex = rotation switch
        {
            VoxelSide.xPlus => localOffset,
            VoxelSide.xMin => new(Dimensions.x - localOffset.x - 1, localOffset.y, Dimensions.z - localOffset.z - 1),
            VoxelSide.zPlus => new(localOffset.z, localOffset.y, Dimensions.z - localOffset.x - 1),
            VoxelSide.zMin => new(Dimensions.x - localOffset.z - 1, localOffset.y, localOffset.x),
            _ => localOffset,
        };

        entityContext = null;
        typeToPlace = null;

        typeCost = null;
        typeCostAmount = 0;
        // Offsets outside the stored footprint report OutOfBounds, with the out values cleared
        // just above.
        if
        (
            localDefIndex.x < 0 || localDefIndex.x >= this.Dimensions.x ||
            localDefIndex.y < 0 || localDefIndex.y >= this.Dimensions.y ||
            localDefIndex.z < 0 || localDefIndex.z >= this.Dimensions.z
        )
        {
            return EBlueprintPlaceAction.OutOfBounds;
        }

        // z varies fastest: with Dimensions (4,2,3), cell (1,1,2) is 1*6 + 1*3 + 2 = 11.
        // EntityContexts and the palette share this index.
        var typeIndex = localDefIndex.x * Dimensions.y * Dimensions.z + localDefIndex.y * Dimensions.z + localDefIndex.z;

        EntityContexts.TryGetValue(typeIndex, out entityContext);

        typeToPlace = ItemTypes.GetType(Types.Read(typeIndex));

        // Non-placeable stored types become air before the cost is resolved.
        if (!typeToPlace.IsPlaceable)
            typeToPlace = BlockTypes.BuiltinBlocks.Types.air;
        // If no placement cost resolves, air is returned as a Type result, with the cost outputs
        // as that call set them.
        if (!typeToPlace.TryResolveToBlueprintPlacementCost(out ItemTypes.ItemType placed, out typeCost, out typeCostAmount))
        {
            typeToPlace = BlockTypes.BuiltinBlocks.Types.air;
            return EBlueprintPlaceAction.Type;
        }

        // A null resolved item keeps the stored type.
        typeToPlace = placed ?? typeToPlace;

        // The rotation lookup is skipped for the identity transform.
        if (rotation != VoxelSide.xPlus || flipX || flipZ)
        {
            string rotatedTypeName = GetRotatedType(rotation, flipX, flipZ, typeToPlace);
            if (rotatedTypeName != typeToPlace.Name)
            {
                if (ItemTypes.TryGetType(rotatedTypeName, out var newType))
                {
                    typeToPlace = newType;
                }
                else
                {
                    // A rotated name with no registered type places air instead.
                    typeToPlace = BlockTypes.BuiltinBlocks.Types.air;
                }
            }
        }

        return EBlueprintPlaceAction.Type;
    }

    /// <summary>
    /// Cell types held as a short list of distinct item type indices plus one packed palette index
    /// per cell.
    /// </summary>
    public struct Palette
    {
        public struct Entry
        {
            public ushort TypeIndex;
        }

        /// <summary>
        /// Packs fixed-width values, floor(64/width) per 64-bit cell, leaving the leftover high
        /// bits of each cell unused; with width 3 that is 21 values in 63 bits.
        /// </summary>
        public struct PaletteBitArray
        {
            private readonly ulong[] data;
            private readonly int valueCount;
            private readonly int valueBitSize;

            public int DataByteSize => data.Length * 8;
            public int ValueCount => valueCount;
            public int UsedBits => valueCount * valueBitSize;
            public int ValueBitSize => valueBitSize;

            private const int DATA_BIT_WIDTH = 64;

            /// <summary>
            /// Allocates zeroed cells for valueCount values. Example: 100 values of 3 bits at 21
            /// per cell need (100+20)/21 = 5 cells. Palette.New uses the other constructor for
            /// width 0.
            /// </summary>
            public PaletteBitArray(int valueCount, int valueBitSize)
            {
                int valueCountPerData = DATA_BIT_WIDTH / valueBitSize;
                // <ceiling(N / D)> = <(N + D - 1) / D>
                int dataCount = (valueCount + (valueCountPerData - 1)) / valueCountPerData;
                data = new ulong[dataCount];

                this.valueCount = valueCount;
                this.valueBitSize = valueBitSize;
            }

            /// <remarks>if you save <see cref="GetArray"/> and regenerate it with this, the same data should be loaded back in to the <see cref="PaletteBitArray"/> as was saved out.</remarks>
            /// <remarks><paramref name="data"/> may or may not be copied by this object, so avoid editing <paramref name="data"/>, and use <see cref="GetArray"/>.</remarks>
            public PaletteBitArray(int valueCount, int valueBitSize, ulong[] data)
            {
                this.data = data;
                this.valueCount = valueCount;
                this.valueBitSize = valueBitSize;
            }

            /// <summary>
            /// Example with width 3: index 25 lies in cell 25/21 = 1 at bit (25%21)*3 = 12 and is
            /// masked with 7.
            /// </summary>
            public int ReadBitPattern(int valueIndex)
            {
                int valueCountPerData = DATA_BIT_WIDTH / valueBitSize;
                int cellIndex = valueIndex / valueCountPerData;
                int bitIndex = (valueIndex % valueCountPerData) * valueBitSize;
                ulong mask = (uint)((1 << valueBitSize) - 1);
                return (int)((data[cellIndex] >> bitIndex) & mask);
            }

            /// <summary>
            /// Writes value into count consecutive slots from valueIndex: a partial first cell,
            /// then whole cells, then a partial last cell, each partial cell merged through a slot
            /// mask so neighbouring values are kept.
            /// </summary>
            public void InitialiseBitPatternRow(int valueIndex, int value, int count)
            {
                // at a high level, the array is a 1D array of bits.
                // values never straddle two cells; each 64 bit cell holds a whole number of values.

                if (count <= 0)
                    return;

                ulong mask = (uint)((1 << valueBitSize) - 1);

                // fill value position
                int finalValue = valueIndex + count;

                int valueCountPerData = DATA_BIT_WIDTH / valueBitSize;

                // cell index
                int ceI = valueIndex / valueCountPerData;
                int fnI = finalValue / valueCountPerData;

                // bit index
                int cbI = valueIndex % valueCountPerData;
                int fbI = finalValue % valueCountPerData;

                // data cell bit index
                int ceBI = cbI * valueBitSize;
                int fnBI = fbI * valueBitSize;
                // a full cell of the fill value
                ulong fillerValue = (ulong)value;

                // Value is copied into every slot, so whole cells and masked parts can all be
                // taken from this one word.
                for(int i = 1; i < valueCountPerData; i++)
                {
                    fillerValue |= (ulong)value << (i * valueBitSize);
                }

                // whole-cell assignment only works from a cell boundary.

                if(cbI != 0)
                {
                    // multiple cells 
                    if(ceI != fnI)
                    {
                        // Example with width 2 (32 per cell): valueIndex 30 with count 40 ends at
                        // 70; this masks slots 30-31 (bits 60-63) of cell 0 and moves on to cell
                        // 1.
                        ulong mask1 = 0;
                        for(int i = ceBI; i < 64; i += (int) valueBitSize)
                        {
                            mask1 |= mask << i;
                        }
                        data[ceI] = ((data[ceI] & ~mask1) | (fillerValue & mask1));
                        ceI++;
                    }
                    else
                    {
                        // The run starts and ends inside one cell, so only slots cbI up to fbI
                        // change and nothing is left to do.
                        ulong mask1 = 0;
                        for(int i = ceBI; i < fnBI; i += (int) valueBitSize)
                        {
                            mask1 |= mask << i;
                        }
                        data[ceI] = ((data[ceI] & ~mask1) | (fillerValue & mask1));
                        return;
                    }
                }

                // Continuing the example, cell 1 is overwritten whole.
                while (ceI != fnI)
                {
                    data[ceI++] = fillerValue;
                }

                // Cell 2 gets its low 12 bits (slots 64-69). When the run ends on a cell boundary,
                // fnBI is 0 and the cell at fnI, which may lie past the array end, is not touched.
                if (fnBI != 0)
                {
                    ulong mask1 = 0;
                    for(int i = 0; i < fnBI; i += (int) valueBitSize)
                    {
                        mask1 |= mask << i;
                    }
                    data[ceI] = ((data[ceI] & ~mask1) | (fillerValue & mask1));
                }
            }

            /// <summary>
            /// Returns the backing array itself, which the serialisers write out as is.
            /// </summary>
            public ulong[] GetArray()
            {
                return data;
            }
        }

        public PaletteBitArray data;
        public Entry[] palette;

        /// <summary>
        /// Builds a palette from one type index per cell, in the linear order TryReadType uses.
        /// Distinct types are collected in first-seen order, then each run of equal neighbours is
        /// written with one InitialiseBitPatternRow call. Example: [5,5,7,5] gives palette [5,7],
        /// width 1 and runs (0,0,2), (2,1,1), (3,0,1).
        /// </summary>
        public static Palette New(ushort[] types)
        {
            Palette ret = new();

            var builder = new Welremex.Collections.StructList<Entry>(5);
            int lastUsed = -1;
            for (int i = 0; i < types.Length; ++i)
            {
                ushort newbie = types[i];
                // Only a type that differs from its predecessor is searched for, so long runs skip
                // the linear scan.
                if (lastUsed != newbie)
                {
                    lastUsed = newbie;
                    bool known = false;
                    for (int j = 0; j < builder.Count; ++j)
                    {
                        if (builder[j].TypeIndex == newbie)
                        {
                            known = true;
                            break;
                        }
                    }

                    if (!known)
                        builder.Add(new() { TypeIndex = newbie });
                }
            }

            var arrayBuilder = builder.ToArray();
            // With a single distinct type, data has bit size 0 and no cells, and Read then always
            // returns palette[0].
            if (arrayBuilder.Length == 1)
                ret.data = new(types.Length, 0, Array.Empty<ulong>());
            else
            {
                // ceillog2 gives the fewest bits that cover every palette index: 3 or 4 entries
                // need 2 bits, and 5 need 3.
                int bitWidth = math.ceillog2(arrayBuilder.Length);
                ret.data = new(types.Length, bitWidth);

                {
                    int lastType = types[0];
                    int howMany = 1;
                    int k = 0;
                    for (int i = 1; i < types.Length; i++)
                    {
                        var nextType = types[i];
                        if (lastType == nextType)
                        {
                            ++howMany;
                        }
                        else
                        {
                            int chosen = -1;
                            for (int j2 = 0; j2 < arrayBuilder.Length; ++j2)
                            {
                                if (arrayBuilder[j2].TypeIndex == lastType)
                                {
                                    chosen = j2;
                                    break;
                                }
                            }
                            if (chosen < 0)
                                throw new Exception("unreachable blueprint palette compression");

                            // Writes the finished run of lastType at position k before a new run
                            // starts.
                            ret.data.InitialiseBitPatternRow(k, chosen, howMany);
                            k += howMany;
                            lastType = nextType;
                            howMany = 1;
                        }
                    }

                    int bestIdx = -1;
                    for (int j2 = 0; j2 < arrayBuilder.Length; ++j2)
                    {
                        if (arrayBuilder[j2].TypeIndex == lastType)
                        {
                            bestIdx = j2;
                            break;
                        }
                    }
                    if (bestIdx < 0)
                        throw new Exception("unreachable blueprint palette compression 2");
                    // The final run never meets a differing successor, so it is written after the
                    // loop.
                    ret.data.InitialiseBitPatternRow(k, bestIdx, howMany);
                }
            }
            ret.palette = arrayBuilder;

            return ret;
        }

        /// <summary>
        /// Maps a linear cell index to an item type index by way of the packed palette slot.
        /// </summary>
        public ushort Read(int index)
        {
            if (data.ValueBitSize == 0)
                return this.palette[0].TypeIndex;

            int palette = data.ReadBitPattern(index);
            return this.palette[palette].TypeIndex;
        }
    }
}

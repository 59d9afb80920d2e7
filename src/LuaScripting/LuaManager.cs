/*
 * Compiles Lua script text into prototypes, stores them in a list indexed by ScriptID, and runs
 * them on pooled Lua states whose globals include a fixed set of host functions for reading and
 * changing the world and item types. Loading starts from the mod callback: LoadLuaFiles consumes
 * the patches queued by ParseModInfoJSON, reads each file through ServerManager.FileTable, and
 * Register compiles the text and appends it. Slot 0 of the list holds an empty placeholder, so ID
 * 0 never refers to a script. Execute and ExecuteArrayResult borrow a LuaStateWrapper from
 * stateCache, Run resolves and caches a closure and runs it synchronously, and the state goes back
 * to the cache on Dispose. A context stack pushed by callers supplies the block-change origin that
 * world_trysettypeat reads. MakePacket serialises every script's file ID and name once, for
 * sending to players.
 */
using Lua;
using Lua.CodeAnalysis.Compilation;
using Lua.CodeAnalysis.Syntax;
using Lua.Runtime;
using LuaChunk = Lua.Runtime.Prototype;
using Lua.Standard;
using static ModLoader;
using ModLoaderInterfaces;
using Newtonsoft.Json.Linq;
using Welremex;
using Welremex.Collections;
using Recipes;
using Shared;
using Shared.Networking;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace LuaScripting
{
    public partial class LuaManager
    {
        /// <summary>
        /// Per-execution data that host functions read through ActiveContext; it holds only the
        /// origin passed to block changes made by world_trysettypeat.
        /// </summary>
        public struct Context
        {
            public BlockChangeRequestOrigin RequestOrigin;

            /// <summary>
            /// Omitting the argument gives the default origin value.
            /// </summary>
            public Context(BlockChangeRequestOrigin requestOrigin = default(BlockChangeRequestOrigin))
            {
                RequestOrigin = requestOrigin;
            }
        }

        /// <summary>
        /// Returned by PushContext so a using statement pops the context when its scope ends; it
        /// keeps no flag, so each Dispose call pops one more entry.
        /// </summary>
        public struct ContextDisposer : IDisposable
        {
            LuaManager manager;
            public ContextDisposer(LuaManager manager) => this.manager = manager;
            public void Dispose()
            {
                manager.PopContext();
            }
        }
        /// <summary>
        /// A struct list that stays unallocated until the first PushContext allocates it.
        /// </summary>
        public StructList<Context> ContextStack;
        /// <summary>
        /// Returns a ref to the top entry, so host functions see the innermost pushed context; it
        /// needs at least one pushed context, since with none the index is Count - 1 = -1.
        /// </summary>
        public ref Context ActiveContext => ref ContextStack.GetAt(ContextStack.Count - 1);

        /// <summary>
        /// Allocation is checked on every push because a default StructList has no storage; the
        /// first push allocates room for 5 contexts.
        /// </summary>
        public ContextDisposer PushContext(Context context)
        {
            if (!ContextStack.IsAllocated)
                ContextStack = new StructList<Context>(5);
            ContextStack.Add(context);
            return new ContextDisposer(this);
        }

        /// <summary>
        /// Removes the top entry; each call must pair with one earlier PushContext, which the
        /// ContextDisposer from that push takes care of.
        /// </summary>
        public void PopContext()
        {
            ContextStack.RemoveLast();
        }

        // Using a cache is important for performance, allocs a lot less.
        // Ideally it should be a pool sized to the max number of coroutines or otherwise "long" running lua scripts
        // since these can't be returned before the script is done running
        private Stack<LuaStateWrapper> stateCache = new Stack<LuaStateWrapper>();
        /// <summary>
        /// Holds tables given back through ReturnTable; they are cleared before being pushed, so a
        /// borrowed table always starts empty.
        /// </summary>
        private Stack<LuaTable> tableCache = new Stack<LuaTable>();

        /// <summary>
        /// Maps script names to IDs; registering a name again overwrites the entry, so the name
        /// then points to the newest script while the older one stays in scriptsByID.
        /// </summary>
        private Dictionary<string, ScriptID> idMapping = new Dictionary<string, ScriptID>();
        /// <summary>
        /// The index into this list equals ScriptID.ID; the constructor fills slot 0 with a default
        /// Script so real scripts start at 1.
        /// </summary>
        private StructList<Script> scriptsByID = new StructList<Script>(10);
        /// <summary>
        /// Built once in the constructor and copied into the global environment of each new Lua
        /// state.
        /// </summary>
        private readonly Lua.LuaFunction[] functions;
        /// <summary>
        /// Caches converted behaviour JSON so repeated lookups of the same JObject skip conversion;
        /// the cached Lua table is handed to every caller, so changes a script makes to it are seen
        /// by later callers too.
        /// </summary>
        private Dictionary<JToken, LuaValue> jsonLuaCache = new();

        /// <summary>
        /// Subtracts the placeholder in slot 0: with three registered scripts Count is 4 and this
        /// returns 3.
        /// </summary>
        public int ScriptCount => scriptsByID.Count - 1;

        /// <summary>
        /// Wraps an index into scriptsByID; the default value 0 and any negative value are invalid,
        /// positive values name a slot.
        /// </summary>
        public struct ScriptID : IEquatable<ScriptID>
        {
            public int ID;
            public bool IsValid => ID > 0;

            public ScriptID(int iD)
            {
                ID = iD;
            }

            public override bool Equals(object obj)
            {
                return obj is ScriptID d && Equals(d);
            }

            public bool Equals(ScriptID other)
            {
                return ID == other.ID;
            }

            public override int GetHashCode()
            {
                return HashCode.Combine(ID);
            }

            public static bool operator ==(ScriptID left, ScriptID right)
            {
                return left.Equals(right);
            }

            public static bool operator !=(ScriptID left, ScriptID right)
            {
                return !(left == right);
            }
        }
        /// <summary>
        /// A compiled script: chunk is the top-level prototype that gets run, fileID the FileTable
        /// entry holding the script text that MakePacket sends to players.
        /// </summary>
        public struct Script
        {
            public LuaChunk chunk;
            public ScriptID id;
            public FileTable.FileID fileID;

            public Script(ScriptID id, FileTable.FileID fileID, LuaChunk chunk)
            {
                this.id = id;
                this.chunk = chunk;
                this.fileID = fileID;
            }
        }

        /// <summary>
        /// Size of each state's result buffer; Run returns slices of this buffer, so a call can
        /// hand back at most this many values through it.
        /// </summary>
        private const int MEMORY_SIZE = 1024;
        /// <summary>
        /// A struct, so copies share the same LuaState, result buffer and closure dictionary;
        /// returning any copy to the cache returns the shared state.
        /// </summary>
        public struct LuaStateWrapper : IDisposable
        {
            LuaManager Manager;
            private LuaState State;
            private Memory<LuaValue> Memory;
            /// <summary>
            /// Builds a fresh LuaState with a new result buffer and an empty closure cache,
            /// installs every host function as a global, and opens the bitwise, math, string and
            /// table libraries; only those four libraries are opened here.
            /// </summary>
            public static LuaStateWrapper Create(LuaManager manager)
            {
                var ret = new LuaStateWrapper()
                {
                    Memory = new Memory<LuaValue>(new LuaValue[MEMORY_SIZE]),
                    State = LuaState.Create(),
                    cachedClosures = new(10),
                    Manager = manager,
                };
                foreach (var f in manager.functions)
                {
                    // Each function is stored under its own name, so a script calls it as a plain
                    // global such as world_trygettypeat(x, y, z).
                    ret.State.Environment[(LuaValue)f.Name] = f;
                }
                ret.State.OpenBitwiseLibrary();
                ret.State.OpenMathLibrary();
                ret.State.OpenStringLibrary();
                ret.State.OpenTableLibrary();

                return ret;
            }

            /// <summary>
            /// Pushes this wrapper back into the manager's cache; the same state can then be handed
            /// to another caller, so nothing obtained from Run should be kept past this call.
            /// </summary>
            public void Dispose()
            {
                Manager.ReturnState(this);
            }

            /// <summary>
            /// Keyed by prototype, so each top-level chunk or nested function gets one closure per
            /// state, and later runs on that state reuse it instead of building a new one.
            /// </summary>
            private Dictionary<LuaChunk, LuaClosure> cachedClosures;

            /// <summary>
            /// Scans only the chunk's own top-level bytecode for a Closure instruction whose name,
            /// as FunctionName resolves it at that position, equals submethod; the instruction's Bx
            /// operand indexes the child prototype list. The first match wins, and null means no
            /// top-level function by that name exists.
            /// </summary>
            private static LuaChunk? FindFunction(LuaChunk chunk, string submethod)
            {
                for (int pc = 0; pc < chunk.Code.Length; pc++)
                {
                    if (chunk.Code[pc].OpCode == OpCode.Closure && FunctionName(chunk, pc) == submethod)
                    {
                        return chunk.ChildPrototypes[chunk.Code[pc].Bx];
                    }
                }
                return null;
            }

            /// <summary>
            /// Runs either the whole chunk or, when submethod is given, just the named top-level
            /// function's prototype, reusing a cached closure; the returned memory is a slice of
            /// the state's shared buffer and is overwritten by the next run on this state.
            /// </summary>
            public ReadOnlyMemory<LuaValue> Run(Script script, string? submethod = null)
            {
                LuaChunk? toExecute = script.chunk;
                if (submethod != null)
                {
                    toExecute = FindFunction(toExecute, submethod);
                    if (toExecute == null)
                    {
                        // An unknown submethod is logged and yields an empty result rather than
                        // throwing.
                        Log.WriteError("Tried executing method " + submethod + " on script " + Manager.GetIDString(script.id) + ", failed to find");
                        return new ReadOnlyMemory<LuaValue>();
                    }
                    if (!cachedClosures.TryGetValue(toExecute, out var closure))
                    {
                        closure = new LuaClosure(State, BindEnvironment(toExecute), State.Environment);
                        cachedClosures[toExecute] = closure;
                    }
                    // Blocking on Result makes the call synchronous: the calling thread waits
                    // until the script finishes, and the returned count says how many buffer
                    // entries hold results.
                    var results = State.ExecuteAsync(closure, Memory).Result;
                    return Memory.Slice(0, results);
                }
                else
                {
                    if (!cachedClosures.TryGetValue(toExecute, out var closure))
                    {
                        closure = new LuaClosure(State, BindEnvironment(toExecute), State.Environment);
                        cachedClosures[toExecute] = closure;
                    }
                    var results = State.ExecuteAsync(closure, Memory).Result;
                    return Memory.Slice(0, results);
                }
            }

            /// <summary>
            /// Same resolution and closure caching as the other overload, but sets the global args
            /// before running; the global stays set on this state afterwards, so a later run on the
            /// same state sees the old table until it is replaced.
            /// </summary>
            public ReadOnlyMemory<LuaValue> Run(Script script, LuaTable arguments, string? submethod = null)
            {
                LuaChunk? toExecute = script.chunk;
                if (submethod != null)
                {
                    toExecute = FindFunction(toExecute, submethod);
                    if (toExecute == null)
                    {
                        Log.WriteError("Tried executing method " + submethod + " on script " + Manager.GetIDString(script.id) + ", failed to find");
                        return new ReadOnlyMemory<LuaValue>();
                    }
                }

                if (!cachedClosures.TryGetValue(toExecute, out var closure))
                {
                    closure = new LuaClosure(State, BindEnvironment(toExecute), State.Environment);
                    cachedClosures[toExecute] = closure;
                }
                // Scripts read their input through the global args rather than as call parameters;
                // the closure is run with no arguments.
                State.Environment["args"] = (LuaValue)arguments;
                var results = State.ExecuteAsync(closure, Memory).Result;
                return Memory.Slice(0, results);
            }
        }

        /// <summary>
        /// Pairs a borrowed table with its manager so a using statement returns the table to the
        /// pool.
        /// </summary>
        public struct LuaTableWrapper : IDisposable
        {
            public LuaTable table;
            public LuaManager manager;
            public LuaTableWrapper(LuaManager manager, LuaTable table)
            {
                this.manager = manager;
                this.table = table;
            }

            public void Dispose()
            {
                manager.ReturnTable(table);
                // Only this copy loses its manager reference, so disposing the same variable a
                // second time throws instead of returning the table twice.
                manager = null;
            }
        }

        /// <summary>
        /// Keeps the state that produced Results borrowed, because Results points into that state's
        /// buffer; the caller reads Results and then disposes to give the state back.
        /// </summary>
        public struct ArrayResult : IDisposable
        {
            public ReadOnlyMemory<LuaValue> Results;
            LuaManager manager;
            LuaStateWrapper state;
            public ArrayResult(ReadOnlyMemory<LuaValue> results, LuaManager manager, LuaStateWrapper state)
            {
                Results = results;
                this.state = state;
                this.manager = manager;
            }

            public void Dispose()
            {
                manager.ReturnState(state);
                manager = null;
            }
        }

        /// <summary>
        /// Reuses a pooled table when one is available and otherwise allocates a new one; either
        /// way the caller must dispose the wrapper for the table to be pooled.
        /// </summary>
        public LuaTableWrapper BorrowTable()
        {
            if (!tableCache.TryPop(out LuaTable table))
                return new LuaTableWrapper(this, new LuaTable());
            else
                return new LuaTableWrapper(this, table);
        }
        /// <summary>
        /// Clearing before pooling keeps one caller's entries from leaking into the next borrower.
        /// </summary>
        public void ReturnTable(LuaTable table)
        {
            table.Clear();
            tableCache.Push(table);
        }

        /// <summary>
        /// Reserves slot 0 and builds the host function list that every Lua state created later
        /// receives.
        /// </summary>
        public LuaManager()
        {
            // Placeholder so the first registered script gets ID 1 and a default ScriptID never
            // reaches a real script.
            scriptsByID.Add(default);
            // The basic library is exposed entry by entry instead of being opened whole, so only
            // the basic functions listed here become globals.
            functions = new LuaFunction[]
            {
                new LuaFunction("assert", BasicLibrary.Instance.Assert),
                new LuaFunction("collectgarbage", BasicLibrary.Instance.CollectGarbage),
                new LuaFunction("error", BasicLibrary.Instance.Error),
                new LuaFunction("ipairs", BasicLibrary.Instance.IPairs),
                new LuaFunction("next", BasicLibrary.Instance.Next),
                new LuaFunction("pairs", BasicLibrary.Instance.Pairs),
                new LuaFunction("pcall", BasicLibrary.Instance.PCall),
                new LuaFunction("rawequal", BasicLibrary.Instance.RawEqual),
                new LuaFunction("rawget", BasicLibrary.Instance.RawGet),
                new LuaFunction("rawlen", BasicLibrary.Instance.RawLen),
                new LuaFunction("rawset",  BasicLibrary.Instance.RawSet),
                new LuaFunction("select", BasicLibrary.Instance.Select),
                new LuaFunction("tonumber", BasicLibrary.Instance.ToNumber),
                new LuaFunction("tostring", BasicLibrary.Instance.ToString),
                new LuaFunction("type", BasicLibrary.Instance.Type),
                new("xpcall", BasicLibrary.Instance.XPCall),

                new LuaFunction("print", (context, ct) =>
                    {
                        // Arguments are concatenated with no separator, so print("a", "b") logs
                        // "ab"; a call with no arguments logs an empty line.
                        var message = "";
                        for (int i = 0; i < context.ArgumentCount; i++)
                        {
                            message += context.GetArgument(i); // implicit conversion to string, allowed for LuaValue
                        }
                        Log.Write(message);
                        return new ValueTask<int>(0);
                    }
                ),

                new LuaFunction("printwarning", (context, ct) =>
                    {
                        // Same concatenation as print, written to the warning log.
                        var message = "";
                        for (int i = 0; i < context.ArgumentCount; i++)
                        {
                            message += context.GetArgument(i); // implicit conversion to string, allowed for LuaValue
                        }
                        Log.WriteWarning(message);
                        return new ValueTask<int>(0);
                    }
                ),

                new LuaFunction("printerror", (context, ct) =>
                    {
                        // Same concatenation as print, written to the error log.
                        var message = "";
                        for (int i = 0; i < context.ArgumentCount; i++)
                        {
                            message += context.GetArgument(i); // implicit conversion to string, allowed for LuaValue
                        }
                        Log.WriteError(message);
                        return new ValueTask<int>(0);
                    }
                ),
                new LuaFunction("world_tryhasbehaviour", (context, ct) =>
                    {
                        // Returns two values, found and has-behaviour; when no type is found at
                        // the position the second value is true, so scripts must check the first
                        // value before trusting the second.
                        var position = new Welremex.Vector3Int(context.GetArgument<int>(0), context.GetArgument<int>(1), context.GetArgument<int>(2));
                        var behaviourName = context.GetArgument<string>(3);

                        ItemTypes.ItemType type = null;
                        var success = World.TryGetTypeAt(position, out type);

                        var buffer = context.GetReturnBuffer(2);
                        buffer[0] = success;
                        buffer[1] = success ? type.HasBehaviour(behaviourName) : true;

                        return new ValueTask<int>(2);
                    }
                ),
                new LuaFunction("world_hassupportsfor", (context, ct) =>
                    {
                        var position = new Welremex.Vector3Int(context.GetArgument<int>(0), context.GetArgument<int>(1), context.GetArgument<int>(2));
                        // Returns whether a block of the named type placed at the position would
                        // have the attachments it needs.
                        var type = ItemTypes.GetType(context.GetArgument<string>(3));

                        var hassupports = ServerManager.HasNeededAttachmentsWhenPlaced(position, type);
                        var buffer = context.GetReturnBuffer(1);
                        buffer[0] = hassupports;
                        return new ValueTask<int>(1);
                    }
                ),
                new LuaFunction("world_canplaceat", (context, ct) =>
                    {
                        // Checks run in order and the first failing one names the result: missing
                        // attachments beat a bounds overlap, which beats a player overlap, and
                        // "Yes" is returned only when all three pass.
                        var position = new Welremex.Vector3Int(context.GetArgument<int>(0), context.GetArgument<int>(1), context.GetArgument<int>(2));
                        var type = ItemTypes.GetType(context.GetArgument<string>(3));

                        string canplace = "Yes";

                        if (!ServerManager.HasNeededAttachmentsWhenPlaced(position, type))
                        {
                            canplace = "NoAttachment";
                        }
                        else if (LargeBoundsAwareness.HasPlacementOverlap((Unity.Mathematics.int3)position, type))
                        {
                            canplace = "NoBoundsOverlap";
                        }
                        else if (Players.OverlapsPlayer(position, type))
                        {
                            canplace = "NoPlayerOverlap";
                        }
                        var buffer = context.GetReturnBuffer(1);
                        buffer[0] = canplace;
                        return new ValueTask<int>(1);
                    }
                ),
                new LuaFunction("world_tryissolid", (context, ct) =>
                    {
                        // Same two-value pattern as world_tryhasbehaviour: the second value is
                        // true when no type is found, so the first value must be checked.
                        var position = new Welremex.Vector3Int(context.GetArgument<int>(0), context.GetArgument<int>(1), context.GetArgument<int>(2));

                        ItemTypes.ItemType type = null;
                        var success = World.TryGetTypeAt(position, out type);

                        var buffer = context.GetReturnBuffer(2);
                        buffer[0] = success;
                        buffer[1] = success ? type.IsSolid : true;

                        return new ValueTask<int>(2);
                    }
                ),

                new LuaFunction("types_getparent", (context, ct) =>
                    {
                        // Returns the named type's parent type, or nil when it has none.
                        var id = context.GetArgument<string>(0);

                        var parent = ItemTypes.GetType(id).ParentType;

                        var buffer = context.GetReturnBuffer(1);
                        buffer[0] = parent == null ? LuaValue.Nil : parent;

                        return new ValueTask<int>(1);
                    }
                ),

                new LuaFunction("types_hasbehaviour", (context, ct) =>
                    {
                        // Checks only the named type itself, unlike the recursive lookups below.
                        var id = context.GetArgument<string>(0);
                        var behaviourName = context.GetArgument<string>(1);
                        var type = ItemTypes.GetType(id);

                        var buffer = context.GetReturnBuffer(1);
                        buffer[0] = type.HasBehaviour(behaviourName);

                        return new ValueTask<int>(1);
                    }
                ),
                new LuaFunction("types_getbehaviour", (context, ct) =>
                    {
                        // Converts the behaviour's JSON object once and caches it by object; later
                        // calls for the same object return that same Lua table, and a missing
                        // behaviour yields nil.
                        var id = context.GetArgument<string>(0);
                        var behaviourName = context.GetArgument<string>(1);

                        var type = ItemTypes.GetType(id);
                        var buffer = context.GetReturnBuffer(1);

                        LuaValue val;
                        JObject ob;
                        if (type.HasBehaviour(behaviourName, out ob)) {
                            if (!jsonLuaCache.TryGetValue(ob, out val))
                            {
                                val = ConvertToLuaValue(ob);
                                jsonLuaCache[ob] = val;
                            }
                            buffer[0] = val;
                        }
                        else
                        {
                            buffer[0] = LuaValue.Nil;
                        }
                        return new ValueTask<int>(1);
                    }
                ),
                new LuaFunction("types_getbehaviourrecursive", (context, ct) =>
                    {
                        // Same caching as types_getbehaviour, but the behaviour may be found
                        // recursively; both functions share jsonLuaCache, so one JObject maps to
                        // one Lua table whichever function found it.
                        var id = context.GetArgument<string>(0);
                        var behaviourName = context.GetArgument<string>(1);

                        var type = ItemTypes.GetType(id);
                        var buffer = context.GetReturnBuffer(1);

                        LuaValue val;
                        JObject ob;
                        if (type.HasBehaviourRecursive(behaviourName, out ob))
                        {
                            if (!jsonLuaCache.TryGetValue(ob, out val))
                            {
                                val = ConvertToLuaValue(ob);
                                jsonLuaCache[ob] = val;
                            }
                            buffer[0] = val;
                        }
                        else
                        {
                            buffer[0] = LuaValue.Nil;
                        }
                        return new ValueTask<int>(1);
                    }
                ),

                new LuaFunction("typesmanager_getallwithbehaviour", (context, ct) =>
                    {
                        // Builds a new Lua array of type names each call, filled from index 1
                        // because Lua arrays are 1-based; with two matching types the result is
                        // {name1, name2}.
                        var behaviourName = context.GetArgument<string>(0);

                        LuaTable table = new LuaTable(10, 0);
                        int insertAt = 1;

                        foreach (var type in ItemTypes._TypeByUShort.Values)
                        {
                            if (type.HasBehaviour(behaviourName))
                                table.Insert(insertAt++, type.Name);
                        }

                        var buffer = context.GetReturnBuffer(1);
                        buffer[0] = table;

                        return new ValueTask<int>(1);
                    }
                ),
                new LuaFunction("typesmanager_getallwithbehaviourrecursive", (context, ct) =>
                    {
                        // Same as typesmanager_getallwithbehaviour but each type is tested with
                        // the recursive behaviour lookup.
                        var behaviourName = context.GetArgument<string>(0);

                        LuaTable table = new LuaTable(10, 0);
                        int insertAt = 1;

                        foreach (var type in ItemTypes._TypeByUShort.Values)
                        {
                            if (type.HasBehaviourRecursive(behaviourName))
                                table.Insert(insertAt++, type.Name);
                        }

                        var buffer = context.GetReturnBuffer(1);
                        buffer[0] = table;

                        return new ValueTask<int>(1);
                    }
                ),
                new LuaFunction("types_applyrotation", (context, ct) =>
                    {
                        // Non-rotatable types throw, which surfaces as a Lua error; an axis other
                        // than the four listed, such as "Y+", returns the input id unchanged.
                        var id = context.GetArgument<string>(0);
                        var axis = context.GetArgument<string>(1);
                        var type = ItemTypes.GetType(id);
                        if (!type.IsRotatable)
                            throw new ArgumentException($"Type {id} was not rotatable, used for types_applyrotation");

                        string s = axis switch
                        {
                            "X+" => type.RotatedXPlus,
                            "X-" => type.RotatedXMinus,
                            "Z+" => type.RotatedZPlus,
                            "Z-" => type.RotatedZMinus,
                            _ => id
                        };

                        var buffer = context.GetReturnBuffer(1);
                        buffer[0] = s;

                        return new ValueTask<int>(1);
                    }
                ),
                new LuaFunction("math_reverse_rotation", (context, ct) =>
                    {
                        // Maps each axis to its opposite, including the Y axes that
                        // types_applyrotation does not handle; any other string is returned as
                        // given.
                        var axis = context.GetArgument<string>(0);
                        string s = axis switch
                        {
                            "X+" => "X-",
                            "X-" => "X+",
                            "Z+" => "Z-",
                            "Z-" => "Z+",
                            "Y+" => "Y-",
                            "Y-" => "Y+",
                            _ => axis
                        };

                        var buffer = context.GetReturnBuffer(1);
                        buffer[0] = s;

                        return new ValueTask<int>(1);
                    }
                ),

                new LuaFunction("types_pathingimpact", (context, ct) =>
                    {
                        // The first matching flag decides the string, so a type that is both
                        // unstandable-solid and solid reports "AsUntouchableSolid".
                        var id = context.GetArgument<string>(0);
                        var type = ItemTypes.GetType(id);

                        string s;
                        if(type.PathingImpact.IsAsUnstandableSolid)
                            s = "AsUntouchableSolid";
                        else if(type.PathingImpact.IsAsSolid)
                            s = "AsSolid";
                        else
                            s = "AsAir";

                        var buffer = context.GetReturnBuffer(1);
                        buffer[0] = s;

                        return new ValueTask<int>(1);
                    }
                ),
                new LuaFunction("world_trysettypeat", WorldTrySetTypeAt),
                new LuaFunction("world_trygettypeat", (context, ct) =>
                    {
                        // Returns found and the type's name, with nil as the name when no type is
                        // found.
                        var position = new Welremex.Vector3Int(context.GetArgument<int>(0), context.GetArgument<int>(1), context.GetArgument<int>(2));

                        ItemTypes.ItemType type = null;
                        var success = World.TryGetTypeAt(position, out type);

                        var buffer = context.GetReturnBuffer(2);
                        buffer[0] = success;
                        buffer[1] = success ? type.Name : LuaValue.Nil;

                        return new ValueTask<int>(2);
                    }
                ),

                new LuaFunction("showpreview", (context, ct) =>
                    {
                        return new ValueTask<int>(0);
                    }
                ),

                //============== Useful functions to assist with stringmanipulation that's more performant than a pure lua implementation ====

                new LuaFunction("string_replace", (context, ct) =>
                    {
                        // Replaces every occurrence with .NET string.Replace; an empty oldValue
                        // throws ArgumentException.
                        var input = context.GetArgument<string>(0);
                        var oldValue = context.GetArgument<string>(1);
                        var newValue = context.GetArgument<string>(2);
                        var buffer = context.GetReturnBuffer(1);
                        buffer[0] = input.Replace(oldValue, newValue);
                        return new ValueTask<int>(1);
                    }
                ),
                new LuaFunction("string_replace_at", (context, ct) =>
                    {
                        // Index here is 0-based and the characters at index are not compared with
                        // oldValue, only its length is removed: ("hello", 1, "el", "EL") gives "h"
                        // + "EL" + "lo" = "hELlo"; an index past the end throws.
                        var input = context.GetArgument<string>(0);
                        var index = context.GetArgument<int>(1);
                        var oldValue = context.GetArgument<string>(2);
                        var newValue = context.GetArgument<string>(3);
                        var buffer = context.GetReturnBuffer(1);
                        buffer[0] = input.Substring(0, index) + newValue + input.Substring(index + oldValue.Length);
                        return new ValueTask<int>(1);
                    }
                ),
                new LuaFunction("string_contains_at", (context, ct) =>
                    {
                        // Index is 1-based: ("hello", "ll", 3) becomes index 2, 2 + 2 <= 5 holds
                        // and both characters match, so it returns true; an out-of-range index
                        // returns false instead of throwing.
                        var input = context.GetArgument<string>(0);
                        var value = context.GetArgument<string>(1);
                        var index = context.GetArgument<int>(2);
                        index = index - 1; //lua starts at 1, c# at 0
                        var ret = index >= 0 && index + value.Length <= input.Length;
                        for(var i = 0; ret && i < value.Length; i++)
                        {
                            if (input[index + i] != value[i])
                                ret = false;
                        }

                        var buffer = context.GetReturnBuffer(1);
                        buffer[0] = ret;
                        return new ValueTask<int>(1);
                    }
                ),
            };
        }

        /// <summary>
        /// Pops a cached state or builds a new one; the cache has no size limit, so every state
        /// created while others are in use stays pooled once returned.
        /// </summary>
        private LuaStateWrapper GetState()
        {
            if (!stateCache.TryPop(out LuaStateWrapper state))
                return LuaStateWrapper.Create(this);
            else
                return state;
        }
        /// <summary>
        /// No duplicate check is made, so each borrowed state must be returned exactly once or the
        /// same state would be handed to two callers.
        /// </summary>
        private void ReturnState(LuaStateWrapper state)
        {
            stateCache.Push(state);
        }

        /// <summary>
        /// A null name returns false directly because a Dictionary lookup with a null key throws.
        /// </summary>
        public bool TryGetID(string id, out ScriptID scriptID)
        {
            if (id == null)
            {
                scriptID = default;
                return false;
            }

            return idMapping.TryGetValue(id, out scriptID);
        }

        /// <summary>
        /// Searches the name map linearly; an invalid ID gives null, and an ID whose name was later
        /// registered again gives "_MISSING_", because the name now maps to the newer ID.
        /// </summary>
        public string GetIDString(ScriptID scriptID)
        {
            if (!scriptID.IsValid)
                return null;
            foreach (var pair in idMapping)
            {
                if (pair.Value == scriptID)
                    return pair.Key;
            }
            return "_MISSING_";
        }

        /// <summary>
        /// Runs the script and discards its results; the using declaration returns the state when
        /// the method ends.
        /// </summary>
        public void Execute(ScriptID id, string? submethod = null)
        {
            if (!id.IsValid)
                return;
            using var state = this.GetState();
            var script = scriptsByID[id.ID];
            state.Run(script, submethod);
        }
        public void Execute(ScriptID id, LuaTable args, string? submethod = null)
        {
            if (!id.IsValid)
                return;
            using var state = this.GetState();
            var script = scriptsByID[id.ID];
            state.Run(script, args, submethod);
        }

        /// <summary>
        /// An invalid ID gives an empty result: the placeholder in slot 0 has no script.
        /// </summary>
        public ArrayResult ExecuteArrayResult(ScriptID id, string? submethod = null)
        {
            // The state is borrowed before the validity check so even an invalid ID returns a
            // result whose Dispose has a state to give back; callers must dispose every result.
            var state = this.GetState();
            if (!id.IsValid)
                return new ArrayResult(default, this, state);
            var script = scriptsByID[id.ID];
            return new ArrayResult(state.Run(script, submethod), this, state);
        }
        public ArrayResult ExecuteArrayResult(ScriptID id, LuaTable args, string? submethod = null)
        {
            var state = this.GetState();
            if (!id.IsValid)
                return new ArrayResult(default, this, state);
            var script = scriptsByID[id.ID];
            return new ArrayResult(state.Run(script, args, submethod), this, state);
        }

        /// <summary>
        /// Converts recursively: arrays become Lua arrays, objects become keyed tables, numbers
        /// become doubles, and JSON null becomes nil; any other token type is logged and becomes
        /// nil.
        /// </summary>
        public static LuaValue ConvertToLuaValue(JToken token)
        {
            switch (token.Type)
            {
                case JTokenType.Array:
                    {
                        var a = (JArray)token;
                        var luaTable = new LuaTable(a.Count, 0);
                        // The table is created with a.Count array slots so the span can be filled
                        // by index; JSON element 0 lands at Lua index 1.
                        var span = luaTable.GetArraySpan();
                        for (int i = 0; i < a.Count; ++i)
                        {
                            span[i] = ConvertToLuaValue(a[i]);
                        }
                        return luaTable;
                    }
                case JTokenType.Boolean:
                    {
                        var b = token.Value<bool>();
                        return new LuaValue(b);
                    }
                case JTokenType.Float:
                case JTokenType.Integer:
                    {
                        // Integers and floats both become Lua numbers read as double, so 3 and 3.0
                        // convert to the same value.
                        var d = token.Value<double>();
                        return new LuaValue(d);
                    }
                case JTokenType.Null:
                    {
                        return LuaValue.Nil;
                    }
                case JTokenType.Object:
                    {
                        var obj = (JObject)token;
                        var luaTable = new LuaTable(0, obj.Count);
                        foreach (var prop in obj)
                        {
                            if (prop.Value != null)
                            {
                                // Keys come from the JSON property names, so every key in the
                                // resulting table is a string.
                                luaTable[prop.Key] = ConvertToLuaValue(prop.Value);
                            }
                        }
                        return luaTable;
                    }
                case JTokenType.String:
                    {
                        var s = token.Value<string>();
                        return new LuaValue(s);
                    }
                default:
                    Log.WriteError($"Unexpected JTokenType in ConvertToLuaValue: {token.Type}, not supported (expected array/bool/float/integer/null/object/string)");
                    return LuaValue.Nil;
            }
        }

        /// <summary>
        /// Converts a Lua value back to JSON: a table with any array entries becomes a JArray and
        /// its keyed entries are not written, a table without them becomes a JObject, and numbers
        /// are always written as doubles.
        /// </summary>
        public static JToken ConvertToJToken(LuaValue val)
        {
            switch (val.Type)
            {
                case LuaValueType.Table: // actual lua tables, as in nested / dicts / arrays
                    {
                        var table = val.Read<LuaTable>();
                        if (table.ArrayLength > 0)
                        {
                            // Handle arrays
                            var arr = new JArray();
                            var span = table.GetArraySpan();
                            for (int i = 0; i < span.Length; ++i)
                            {
                                // Skip nil value
                                if (span[i].Type != LuaValueType.Nil)
                                    arr.Add(ConvertToJToken(span[i]));
                            }
                            return arr;
                        }

                        // Handle objects
                        var obj = new JObject();
                        var current = LuaValue.Nil;
                        // Walks the hash part by passing the previous key to TryGetNext, starting
                        // from nil; each key is stringified, so numeric keys become names like
                        // "1".
                        while (table.TryGetNext(current, out var pair))
                        {
                            obj[pair.Key.ToString()] = ConvertToJToken(pair.Value);
                            current = pair.Key;
                        }
                        return obj;
                    }
                case LuaValueType.Nil:
                    {
                        return new JValue((object)null);
                    }
                case LuaValueType.String:
                    {
                        return new JValue(val.Read<string>());
                    }
                case LuaValueType.Number:
                    {
                        return new JValue(val.Read<double>());
                    }
                case LuaValueType.Boolean:
                    {
                        return new JValue(val.Read<bool>());
                    }
                default:
                    {
                        // Values such as functions land here; they are logged and written as JSON
                        // null so the surrounding conversion can continue.
                        Log.WriteError($"Unexpected LuaValueType in ConvertToJToken: {val.Type}, not supported (expected Table, Nil, String, Number, Boolean)");
                        return new JValue((object)null);
                    }
            }
        }

        /// <summary>
        /// One Lua file requested by a mod; Index exposes the sort index to the patch loader.
        /// </summary>
        public class LuaFilePatch : IPatch
        {
            public string id;
            public string path;
            public int index;

            public int Index => index;
        }

        /// <summary>
        /// Set to null once LoadLuaFiles consumes it, so all patches must be added before loading
        /// and none afterwards.
        /// </summary>
        public AsyncPatchLoader<LuaFilePatch> LuaFilePatches = new AsyncPatchLoader<LuaFilePatch>();

        /// <summary>
        /// Registered under start_loading_lua and ordered after create_filetable, because loading
        /// reads script files through ServerManager.FileTable.
        /// </summary>
        public class Callbacks : IAfterModsLoaded, IModCallbackConsumer
        {
            [ModCallback("start_loading_lua")]
            [ModCallbackDependsOn("create_filetable")]
            public void AfterModsLoaded(List<ModDescription> mods)
            {
                ServerManager.LuaManager.LoadLuaFiles();
            }
        }

        /// <summary>
        /// Only queues one patch per context; no file is read until LoadLuaFiles runs.
        /// </summary>
        public void ParseModInfoJSON(List<LoadLuaFileContext> luaContexts)
        {
                    foreach(var ctx in luaContexts)
                    {
                        LuaFilePatches.AddPatch(new LuaFilePatch()
                        {
                            id = ctx.ID,
                            index = ctx.SortIndex,
                            path = ctx.FilePath
                        });
                    }
        }

        public void LoadLuaFiles()
        {
            // One builder is reused for every file and reset after each decode.
            using var builder = ByteBuilder.Get();

            var patchesByID = new Dictionary<string, LuaFilePatch>();

            LuaFilePatches.Consume(patch =>
            {
                // A patch consumed later with the same id replaces an earlier one, so each id
                // registers one script.
                patchesByID[patch.id] = patch;
            });

            LuaFilePatches = null;

            foreach (var patch in patchesByID.Values)
            {
                FileTable.FileID fileID = ServerManager.FileTable.StartLoading(patch.path, ECachedFileType.Binary);
                var content = ServerManager.FileTable.GetContent(fileID);
                content.GetContent(builder);

                // The file bytes are decoded as UTF-8 text before compiling.
                var scriptText = Encoding.UTF8.GetString(builder.WrittenBufferAsReadonlySpan());

                // Without the reset the next file's bytes would be appended after this file's.
                builder.Reset();

                // Each file has its own try, so a script that fails to compile is logged and the
                // remaining files still load.
                try
                {
                    Register(patch.id, scriptText);
                }
                catch (Exception ex)
                {
                    Log.WriteException("Exception parsing lua file " + patch.path + ":", ex);
                }
            }
        }

        /// <summary>
        /// Compiles the text on a temporary LuaState and keeps only its prototype, then stores the
        /// text in the file table and appends the script; if compiling throws, nothing is added and
        /// no ID is used.
        /// </summary>
        public ScriptID Register(string id, string scriptText)
        {
            LuaSyntaxTree tree = LuaSyntaxTree.Parse(scriptText, id);

            var chunk = LuaState.Create().Load(scriptText, id, null).Proto; // sourceName used for stack traces
            // The ID is taken from Count before the add, so it equals the slot the script lands
            // in: with only the placeholder present, the first script gets ID 1.
            var scriptID = new ScriptID(scriptsByID.Count);
            var fileID = ServerManager.FileTable.RegisterBinary(scriptText);

            var script = new Script(scriptID, fileID, chunk);
            scriptsByID.Add(script);
            idMapping[id] = scriptID;
            return scriptID;
        }

        /// <summary>
        /// Built on the first send and reused after that, so scripts registered after the first
        /// send are not in it.
        /// </summary>
        private byte[] packet;
        public void SendPacket(Players.Player sender)
        {
            if (packet == null)
                packet = MakePacket();
            NetworkWrapper.Send(packet, sender);
        }

        /// <summary>
        /// Writes the message type uncompressed, then a compressed block holding the script count
        /// followed by each script's file ID and name, skipping the placeholder in slot 0.
        /// </summary>
        byte[] MakePacket()
        {
            using (var builder = ByteBuilder.Get())
            using (var scriptBuilder = ByteBuilder.Get())
            {
                builder.Write(ClientMessageType.LuaScripting);
                scriptBuilder.WriteVariable(ScriptCount);
                for (int i = 1; i < scriptsByID.Count; ++i)
                {
                    ref var script = ref scriptsByID.GetAt(i);
                    scriptBuilder.WriteVariable(script.fileID.value);
                    // Names come from GetIDString, so a script whose name was registered again is
                    // sent as "_MISSING_".
                    scriptBuilder.Write(GetIDString(script.id));
                }
                builder.WriteCompressed(scriptBuilder);

                return builder.ToArray();
            }
        }

        /// <summary>
        /// Tries to change the block with audio and returns true only on Success; it reads
        /// ActiveContext, so a context must be pushed before running any script that calls
        /// world_trysettypeat.
        /// </summary>
        private ValueTask<int> WorldTrySetTypeAt(LuaFunctionExecutionContext context, CancellationToken ct)
        {
            var position = new Welremex.Vector3Int(context.GetArgument<int>(0), context.GetArgument<int>(1), context.GetArgument<int>(2));
            var type = ItemTypes.GetType(context.GetArgument<string>(3));

            var success = ServerManager.TryChangeBlock(position, type, ActiveContext.RequestOrigin, ESetBlockFlags.SendAudio) == EServerChangeBlockResult.Success;

            var buffer = context.GetReturnBuffer(1);
            buffer[0] = success;

            return new ValueTask<int>(1);
        }
    }
}

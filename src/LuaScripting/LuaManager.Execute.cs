using Lua;
using Lua.CodeAnalysis;
using Lua.Runtime;
using LuaChunk = Lua.Runtime.Prototype;

namespace LuaScripting
{
    public partial class LuaManager
    {
        // Runs the script and reads its first result as T; nil, a missing result or an invalid ID give default.
        public T Execute<T>(ScriptID id)
        {
            if (!id.IsValid)
                return default;
            using var result = ExecuteArrayResult(id);
            return result.Results.Length > 0 && result.Results.Span[0].TryRead(out T value) ? value : default;
        }

        public T Execute<T>(ScriptID id, LuaTable args, string submethod = null)
        {
            if (!id.IsValid)
                return default;
            using var result = ExecuteArrayResult(id, args, submethod);
            return result.Results.Length > 0 && result.Results.Span[0].TryRead(out T value) ? value : default;
        }

        // The name the function made by the CLOSURE at pc is stored under: the global or table key it is set to, else the local that starts there.
        private static string FunctionName(LuaChunk chunk, int pc)
        {
            var closure = chunk.Code[pc];
            if (pc + 1 < chunk.Code.Length)
            {
                var next = chunk.Code[pc + 1];
                if ((next.OpCode == OpCode.SetTabUp || next.OpCode == OpCode.SetTable) && next.C == closure.A && Instruction.IsConstant(next.B))
                    return chunk.Constants[Instruction.ConstantIndex(next.B)].ToString();
            }
            foreach (var local in chunk.LocalVariables)
            {
                if (local.StartPc == pc + 1)
                    return local.Name;
            }
            return null;
        }

        // A nested function run on its own gets its _ENV upvalue (slot 0) from the closure's environment, as a main chunk does.
        private static LuaChunk BindEnvironment(LuaChunk chunk)
        {
            if (chunk.UpValues.Length == 0 || chunk.UpValues[0].IsLocal)
                return chunk;
            var upValues = chunk.UpValues.ToArray();
            upValues[0] = new UpValueDesc { Name = "_ENV", IsLocal = true, Index = 0 };
            return new LuaChunk(chunk.ChunkName, chunk.LineDefined, chunk.LastLineDefined, chunk.ParameterCount, chunk.MaxStackSize, chunk.HasVariableArguments,
                chunk.Constants.ToArray(), chunk.Code.ToArray(), chunk.ChildPrototypes.ToArray(), chunk.LineInfo.ToArray(), chunk.LocalVariables.ToArray(), upValues);
        }
    }
}

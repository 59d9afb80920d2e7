/*
 * Turns what the placement's register script returns into item types. Reading RegisteredTypes runs
 * the script again each time and builds a new list. Each returned value is either one type name or
 * a table whose array part holds names, and Add resolves every name through ItemTypes. Names that
 * are not strings or match no registered type are dropped without notice.
 */
using System.Collections.Generic;
using Lua;

namespace BlockEntities
{
    public partial class SmartPlacementLua
    {
        public partial struct Placement
        {
            // The extra types the register script returns: type names, or tables of them.
            public IEnumerable<ItemTypes.ItemType> RegisteredTypes
            {
                get
                {
                    var types = new List<ItemTypes.ItemType>();
                    // With no valid register script the result is an empty list, not null.
                    if (!registerScriptID.IsValid)
                    {
                        return types;
                    }
                    // The result is disposed when the getter returns, so its values are only read
                    // inside this scope.
                    using var result = ServerManager.LuaManager.ExecuteArrayResult(registerScriptID);
                    foreach (LuaValue value in result.Results.Span)
                    {
                        if (value.TryRead(out LuaTable table))
                        {
                            // Only the table's array part is read. For example, a script returning
                            // "a" and {"b", "c"} leads to three lookups.
                            foreach (LuaValue name in table.GetArraySpan())
                            {
                                Add(types, name);
                            }
                        }
                        else
                        {
                            Add(types, value);
                        }
                    }
                    return types;
                }
            }

            /// <summary>
            /// Shared by both branches above, so a bare name and a name inside a table are handled
            /// the same way.
            /// </summary>
            static void Add(List<ItemTypes.ItemType> types, LuaValue name)
            {
                // A failed read or an unknown name adds nothing; the same type named twice is
                // added twice.
                if (name.TryRead(out string typeName) && ItemTypes.TryGetType(typeName, out ItemTypes.ItemType type))
                {
                    types.Add(type);
                }
            }
        }
    }
}

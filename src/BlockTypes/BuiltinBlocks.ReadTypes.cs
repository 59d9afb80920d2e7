/*
 * Binds the static fields of Indices and Types to registered item types by matching field names.
 * Every Indices field gets an item index: first by its exact name, then by the name RotatedName
 * gives. Zero is used when neither lookup matches. Each Types field then takes the type for the
 * Indices field of the same name, so ReadTypes must run after all types are registered.
 */
using System.Reflection;
using Welremex;

namespace BlockTypes
{
    public static partial class BuiltinBlocks
    {
        static readonly string[] RotationSuffixes = { "xp", "xn", "yp", "yn", "zp", "zn" };
        static readonly string[] RotationNames = { "x+", "x-", "y+", "y-", "z+", "z-" };

        /// <summary>
        /// Fills Indices and Types by field name from the registered types; a field whose type does
        /// not exist stays 0 / null. A field "torchyp" names the type "torchy+" (also before _loaded etc.).
        /// </summary>
        public static void ReadTypes()
        {
            int found = 0;
            // Types fields are read after the Indices loop below, because their values come from
            // the indices set there.
            FieldInfo[] types = typeof(Types).GetFields(BindingFlags.Public | BindingFlags.Static);
            foreach (FieldInfo field in typeof(Indices).GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                ushort index = 0;
                // When a name has no rotation suffix, RotatedName returns it unchanged and the
                // second lookup repeats the first.
                if (ItemTypes.IndexLookup.TryGetIndex(field.Name, out ushort exact) || ItemTypes.IndexLookup.TryGetIndex(RotatedName(field.Name), out exact))
                {
                    index = exact;
                    found++;
                }
                field.SetValue(null, index);
            }
            foreach (FieldInfo field in types)
            {
                // A Types field with no Indices field of the same name reads as index 0.
                ushort index = typeof(Indices).GetField(field.Name)?.GetValue(null) is ushort i ? i : (ushort)0;
                // Index 0 means not found, so the field becomes null, except for "air", which
                // keeps the type at index 0.
                field.SetValue(null, index == 0 && field.Name != "air" ? null : ItemTypes.GetType(index));
            }
            Log.Write("Builtin blocks: {0} of {1} are defined", found, types.Length);
        }

        /// <summary>
        /// Example: "torchyp_loaded" splits into head "torchyp" and tail "_loaded". The head ends
        /// in "yp", so the result is "torchy+_loaded".
        /// </summary>
        static string RotatedName(string name)
        {
            int cut = name.IndexOf('_');
            string head = cut < 0 ? name : name.Substring(0, cut);
            string tail = cut < 0 ? "" : name.Substring(cut);
            // Suffixes are tried in array order and the first match wins; only the part before the
            // first '_' is checked.
            for (int i = 0; i < RotationSuffixes.Length; i++)
            {
                if (head.EndsWith(RotationSuffixes[i]))
                    return head.Substring(0, head.Length - 2) + RotationNames[i] + tail;
            }
            return name;
        }
    }
}

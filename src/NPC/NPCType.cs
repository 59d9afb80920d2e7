/*
 * Gives each NPC type defined in the mods' "addNPCTypes" JSON files a ushort index, keeps its
 * settings in NPCTypes, and keeps a second map from key name to index. The loader collects the
 * definitions as files are read and registers them once item types are defined. A definition with
 * isMonster true gets monster settings with health and punch damage; any other definition gets
 * standard settings. GetServerPacket sends the resulting table to clients.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Shared.Networking;
using Welremex;

namespace NPC
{
    // Index of a registered NPC type (laborer, job types, monsters); 0 is invalid.
    public struct NPCType : IEquatable<NPCType>
    {
        public static readonly Dictionary<NPCType, NPCTypeSettings> NPCTypes = new Dictionary<NPCType, NPCTypeSettings>();
        static readonly Dictionary<string, NPCType> byKeyName = new Dictionary<string, NPCType>();

        /// <summary>
        /// Resolved at load from the key "welremex.laborer"; it stays the invalid type 0 when no
        /// definition has that key.
        /// </summary>
        public static NPCType LaborerType;

        public ushort Type;

        public NPCType(ushort type)
        {
            Type = type;
        }

        public bool IsValid { get { return Type != 0; } }

        public string KeyName { get { return NPCTypes.TryGetValue(this, out NPCTypeSettings settings) ? settings.KeyName : null; } }

        public static NPCType GetByKeyNameOrDefault(string keyName)
        {
            // A null key does not throw, and a key that is not found returns type 0, which is
            // invalid.
            byKeyName.TryGetValue(keyName ?? "", out NPCType type);
            return type;
        }

        public bool TryGetSettings<T>(out T settings) where T : NPCTypeSettings
        {
            NPCTypes.TryGetValue(this, out NPCTypeSettings found);
            // Returns false both when the type is unregistered and when its settings are not of
            // type T.
            settings = found as T;
            return settings != null;
        }

        static NPCType Register(NPCTypeSettings settings)
        {
            // Indices run from 1 in registration order, so three definitions become 1, 2 and 3,
            // and 0 stays free for the invalid type. A repeated key name gets a new index, and the
            // key map then points to the later one.
            NPCType type = new NPCType((ushort)(NPCTypes.Count + 1));
            NPCTypes[type] = settings;
            byKeyName[settings.KeyName] = type;
            return type;
        }

        [ModLoader.ModManager]
        static class Loader
        {
            static readonly List<JObject> definitions = new List<JObject>();

            [ModLoader.ModCallback(ModLoader.EModCallbackType.OnAssemblyLoaded, "welremex.server.registernpctypehandler")]
            static void RegisterJSONFileHandler(string file)
            {
                // The handler ignores the node it is given, reads the file at path again, and adds
                // every object among the root's children.
                ModLoader.RegisterJSONFileHandler("addNPCTypes", (string path, int index, JObject node) => definitions.AddRange(JSONHelper.DeserializeToToken(path).Children<JObject>()));
            }

            // The types the mods' "addNPCTypes" files define, numbered in file order.
            [ModLoader.ModCallback(ModLoader.EModCallbackType.AfterItemTypesDefined, "welremex.server.loadnpctypes")]
            static void LoadNPCTypes()
            {
                // Both maps are rebuilt from all the collected definitions, so the indices follow
                // the order in which the files were read.
                NPCTypes.Clear();
                byKeyName.Clear();
                foreach (JObject definition in definitions)
                {
                    string keyName = definition.GetAsOrDefault("keyName", (string)null);
                    // Defaults: speed 2.5, and for monsters 100 health and 10 punch damage.
                    float movementSpeed = definition.GetAsOrDefault("movementSpeed", 2.5f);
                    if (definition.GetAsOrDefault("isMonster", false))
                        Register(new NPCTypeMonsterSettings(keyName, definition.GetAsOrDefault("initialHealth", 100f), movementSpeed, definition.GetAsOrDefault("punchDamage", 10f)));
                    else
                        Register(new NPCTypeStandardSettings(keyName, movementSpeed));
                }
                LaborerType = GetByKeyNameOrDefault("welremex.laborer");
            }
        }

        // Table of the registered types for a client: count, then per type its index, key and kind.
        public static byte[] GetServerPacket()
        {
            using (ByteBuilder b = ByteBuilder.Get())
            {
                b.Write(ClientMessageType.NPCTypes);
                // Each entry carries its own index, so the table does not depend on the
                // dictionary's enumeration order.
                b.WriteVariable((uint)NPCTypes.Count);
                foreach (KeyValuePair<NPCType, NPCTypeSettings> pair in NPCTypes)
                {
                    b.WriteVariable(pair.Key.Type);
                    b.Write(pair.Value.KeyName);
                    b.Write(pair.Value is NPCTypeMonsterSettings);
                }
                return b.ToArray();
            }
        }

        public bool Equals(NPCType other) { return Type == other.Type; }
        public override bool Equals(object obj) { return obj is NPCType other && other.Type == Type; }
        public override int GetHashCode() { return Type; }
        public static bool operator ==(NPCType a, NPCType b) { return a.Type == b.Type; }
        public static bool operator !=(NPCType a, NPCType b) { return a.Type != b.Type; }
    }

    // What a registered NPC type is.
    public abstract class NPCTypeSettings
    {
        public string KeyName;
        public float movementSpeed;
    }

    public class NPCTypeStandardSettings : NPCTypeSettings
    {
        public static string AlbedoTexture, NormalTexture, SpecialTexture;
        public static FileTable.FileID AlbedoTextureID, NormalTextureID, SpecialTextureID;

        public NPCTypeStandardSettings(string keyName, float movementSpeed)
        {
            KeyName = keyName;
            this.movementSpeed = movementSpeed;
        }
    }

    public class NPCTypeMonsterSettings : NPCTypeSettings
    {
        public float initialHealth;
        public float punchDamage;
        /// <summary>
        /// Cooldowns keep these defaults, and the constructor sets door damage equal to punch
        /// damage.
        /// </summary>
        public int punchCooldownMS = 1500;
        public float doorHitDamage;
        public float doorHitCooldown = 1.5f;

        public NPCTypeMonsterSettings(string keyName, float initialHealth, float movementSpeed, float punchDamage)
        {
            KeyName = keyName;
            this.initialHealth = initialHealth;
            this.movementSpeed = movementSpeed;
            this.punchDamage = punchDamage;
            doorHitDamage = punchDamage;
        }
    }
}

/*
 * Loads item and block type definitions for the server and packs them for clients. JSON file
 * handlers registered at assembly load only queue work: texture mappings, added, overridden and
 * Lua-built types, colonist textures and generated block variants all go into patch loaders. Each
 * loader is consumed once at the AfterSelectedWorld or AddItemTypes callbacks and then set to
 * null. ReadTypesServer fills the shared rawByName dictionary through the AddItemTypes callbacks,
 * fills index gaps with placeholders, and turns each ItemTypeRaw (whose properties follow
 * parentType chains through rawByName) into a registered ItemType, then clears that dictionary.
 * Once types are defined, four compressed packages are built and registered as files, and WriteTo
 * sends their IDs to a player; BlockRotator supplies the rotated, lit, trap, sapling and outline
 * variants that land in the same dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LuaScripting;
using Newtonsoft.Json.Linq;
using ModLoaderInterfaces;
using Welremex;
using NPC;
using Welremex.Collections;
using Shared;
using Shared.Networking;
using System.IO;
using GrowableBlocks;
using Lua;
using static Players;
using UnityEngine;
using static ItemTypes;
using static ModLoader;
using Color = UnityEngine.Color;
using Color32 = UnityEngine.Color32;
using Formatting = Newtonsoft.Json.Formatting;
using IOHelper = Welremex.Helpers.IOHelper;
using Math = System.Math;
using Path = System.IO.Path;
using Quaternion = UnityEngine.Quaternion;
using Vector3 = UnityEngine.Vector3;
using Vector3Int = Welremex.Vector3Int;

/// <summary>
/// ModManager marks this class for the mod loader; its ModCallback-tagged methods run at the named
/// callback stages, and its static fields hold the texture mappings, tool configs, patch loaders
/// and package IDs they share.
/// </summary>
[ModLoader.ModManager]
public static class ItemTypesServer
{
    /// <summary>
    /// File IDs of the four client packages. They hold default values until
    /// Callbacks.AfterItemTypesDefined registers the built byte arrays. WriteTo sends whatever they
    /// hold, so it must run after that callback.
    /// </summary>
    static FileTable.FileID ItemTypesPackage;
    static FileTable.FileID ItemTypesMappingPackage;
    static FileTable.FileID PerClientSettingsPackage;
    static FileTable.FileID TextureMappingPackage;

    /// <summary>
    /// A type counts as a tool only if OnItemTypeRegistered found a "tool" behaviour on it and
    /// stored a config under its index.
    /// </summary>
    public static bool IsTool(ushort type)
    {
        return ItemToolConfigs.ContainsKey(type);
    }

    public static bool IsTool(ItemTypes.ItemType type)
    {
        return ItemToolConfigs.ContainsKey(type.ItemIndex);
    }

    /// <summary>
    /// Returns default when no config is stored; callers can detect that through CoreData.IsValid,
    /// which is false because the default ItemTypeIndex is 0.
    /// </summary>
    public static ItemToolConfigFull GetToolConfig(ItemTypes.ItemType configuredTool)
    {
        if(ItemToolConfigs.TryGetValue(configuredTool.ItemIndex, out ItemToolConfigFull value))
            return value;
        return default;
    }

    /// <summary>
    /// Same lookup by raw index; a missing entry again yields the default struct rather than an
    /// exception.
    /// </summary>
    public static ItemToolConfigFull GetToolConfig(ushort configuredTool)
    {
        if(ItemToolConfigs.TryGetValue(configuredTool, out ItemToolConfigFull value))
            return value;
        return default;
    }

    /// <summary>
    /// Prefer the Try overloads when a missing config must be told apart from a real one without
    /// checking IsValid.
    /// </summary>
    public static bool TryGetToolConfig(ItemTypes.ItemType configuredTool, out ItemToolConfigFull config)
    {
        return ItemToolConfigs.TryGetValue(configuredTool.ItemIndex, out config);
    }

    public static bool TryGetToolConfig(ushort configuredTool, out ItemToolConfigFull config)
    {
        return ItemToolConfigs.TryGetValue(configuredTool, out config);
    }

    /// <summary>
    /// Texture mappings by name. Type side keys such as sideall refer to these names, and
    /// CheckTypeSideMapping warns when a referenced name is absent. Values are structs, so changing
    /// one means writing the changed copy back.
    /// </summary>
    public static Dictionary<string, TextureMapping> TextureMappings = new Dictionary<string, TextureMapping>();

    /// <summary>
    /// Tool configs keyed by item index, filled as types register; nothing here removes entries.
    /// </summary>
    public static Dictionary<ushort, ItemToolConfigFull> ItemToolConfigs = new Dictionary<ushort, ItemToolConfigFull>();

    /// <summary>
    /// Replaces any mapping already stored under the key, so the last call wins.
    /// </summary>
    public static void SetTextureMapping(string key, TextureMapping mapping)
    {
        TextureMappings[key] = mapping;
    }

    /// <summary>
    /// Queues the texture mapping file path to be merged with other texture mappings at the texture mapping merge step.
    /// </summary>
    public static void QueueTextureMappingFile(string filePath, int index)
    {
        // The file is parsed inside the factory handed to the loader, not in this call, so a bad
        // file only shows up when the loader runs the factory; index is the patch's file index.
        TextureMappingPatches.AddPatchAsync(() =>
            new TextureMappingPatch(TextureMappingLoadHelper(filePath), index));
    }

    /// <summary>
    /// Adds an already built patch without going through an async factory.
    /// </summary>
    public static void QueueTextureMappingFile(TextureMappingPatch patch)
    {
        TextureMappingPatches.AddPatch(patch);
    }

    /// <summary>
    /// Copies each entry with the indexer, so a key in a later-consumed patch replaces the earlier
    /// mapping for that key. Patches reach this method through ApplyTextureMappingPatches.
    /// </summary>
    public static void MergeTextureMapping(TextureMappingPatch dict)
    {
        foreach (var pair in dict.Patches)
        {
            TextureMappings[pair.Key] = pair.Value;
        }
    }

    /// <summary>
    /// Loads a mapping file and returns the corresponding dictionary
    /// </summary>
    /// <param name="jsonPath">The path to the json to be parsed.</param>
    public static Dictionary<string, TextureMapping> TextureMappingLoadHelper(string jsonPath)
    {
        // The as-cast turns a root that is not a JSON object into null, which the other overload
        // logs and answers with a null dictionary.
        return TextureMappingLoadHelper(jsonPath, JSONHelper.DeserializeToToken(jsonPath) as JObject); 
    }

    /// <summary>
    /// Parses a mapping file from json for TextureMapping additions.
    /// </summary>
    /// <param name="node">The root json node of the file</param>
    /// <param name="basePath">The path to the file (maybe, if loaded from a file for example), used primarily when the _settings node is null</param>
    public static Dictionary<string, TextureMapping> TextureMappingLoadHelper(string basePath, JObject node)
    {
        if (node == null)
        {
            Log.WriteWarning("Root node was null/non-object for " + basePath);
            // A null result, not an empty dictionary, is what callers get for an unreadable or
            // non-object file.
            return null;
        }

        // The optional _settings object sets folders, default files and extension for every entry
        // in the file; when it is absent or not an object an empty JObject is used, so every
        // setting takes its built-in default.
        var settings = new TextureMappingParserSettings(basePath, node["_settings"] as JObject ?? new JObject());
            
        // Capacity excludes the _settings entry, and Math.Max keeps it positive: an empty root
        // gives Count - 1 = -1 and a root holding only _settings gives 0, and both become 1.
        var dict = new Dictionary<string, TextureMapping>(Math.Max(1, node.Count - 1));
        // Every other top-level property is one mapping, and its property name is the key that
        // type side settings refer to.
        foreach (var prop in node.Properties().Where((prop) => prop.Name != "_settings"))
        {
            dict[prop.Name] = new TextureMapping(prop.Value as JObject, settings);
        }
        return dict;
    }

    /// <summary>
    /// Registers one handler per JSON file key. Each handler only queues work into a patch loader
    /// or the NPC texture queue; parsing and merging happen later in the AfterSelectedWorld and
    /// AddItemTypes callbacks.
    /// </summary>
    [ModCallback(EModCallbackType.OnAssemblyLoaded, "itemtypesserver.registerjsonfilehandlers")]
    private static void RegisterJSONFileHandlers(string file)
    {
        //Loads the TextureMapping patch file.
        RegisterJSONFileHandler("addOrOverrideTextureMappingEntries", (string path, int index, JObject node) =>
        {
            QueueTextureMappingFile(path, index);
        });
        RegisterJSONFileHandler("overrideTypeProperties", (string path, int index, JObject node) =>
        {
            // Property overrides end up applied after adds and Lua results whatever order the
            // files arrive in, because ItemTypePatches sorts by patch type.
            QueueItemTypePatches(path, EItemTypePatchType.OverrideTypeProperties, index);
        });

        RegisterJSONFileHandler("addNewTypes", (string path, int index, JObject node) =>
        {
            QueueItemTypePatches(path, EItemTypePatchType.AddNewTypes, index);
        });
        
        RegisterJSONFileHandler("typesLua", (string path, int index, JObject node) =>
        {
            // The script key names a Lua script id; when the key is missing, null is stored as the
            // id.
            QueueItemTypePatches(path, EItemTypePatchType.TypesLua, index, node.GetAsOrDefault("script", (string)null));
        });

        RegisterJSONFileHandler("setColonistTextures", (string path, int index, JObject node) =>
        {
            // Each texture present in the node is combined with path by NPCTexturePatch; absent
            // ones stay null and leave the current colonist texture in place.
            QueueNPCTexturePatch(new NPCTexturePatch(
                index,
                path,
                node.GetAsOrDefault("albedo", (string)null),
                node.GetAsOrDefault("normal", (string)null),
                node.GetAsOrDefault("special", (string)null))
            );
        });
    }

    /// <summary>
    /// Waits for texture mapping patches to load, then merges them.
    /// </summary>
    [ModCallback(EModCallbackType.AfterSelectedWorld, "welremex.server.applytexturemappingpatches")]
    [ModDocumentation("Waits for texture mapping patches to load, then merges them.")]
    static void ApplyTextureMappingPatches()
    {
        // Consume hands every loaded patch to MergeTextureMapping. RegisterTextures depends on
        // this callback, so all mappings are merged before any is registered.
        TextureMappingPatches.Consume(MergeTextureMapping);
        // The loader is released here, so QueueTextureMappingFile must not be called after this
        // callback.
        TextureMappingPatches = null;
    }

    /// <summary>
    /// Registers the texture mapping files to load (from the registered texturemappings)
    /// </summary>
    [ModCallback(EModCallbackType.AfterSelectedWorld, "welremex.server.registertexturemappingtextures", -100f)]
    [ModCallbackDependsOn("welremex.server.applytexturemappingpatches")]
    [ModDocumentation("Registers the texture mapping files to load (from the registered texturemappings)")]
    static void RegisterTextures()
    {
        // Keys are copied to a list first because the loop writes back into TextureMappings; the
        // snapshot keeps the enumeration off the dictionary being written.
        foreach (var key in TextureMappings.Keys.ToList())
        {
            // TextureMapping is a struct, so mapping is a copy, and Register fills the copy's file
            // IDs.
            var mapping = TextureMappings[key];
            try
            {
                mapping.Register();
                // Writing the copy back is what keeps the new file IDs and nulled paths; without
                // it the dictionary would still hold the unregistered mapping.
                TextureMappings[key] = mapping;
            }
            catch (Exception e)
            {
                // A failing mapping is logged and the dictionary keeps its unregistered value, so
                // the remaining mappings still load.
                Log.WriteException($"Exception registering texture mapping for {key}", e);
            }
        };
    }

    /// <summary>
    /// Layout before compression: an int count, then for each mapping its name and the
    /// variable-length values of the albedo, emissive, height and normal file IDs, in that order.
    /// The reader must follow the same order. Mappings must already be registered, or the IDs
    /// written are defaults.
    /// </summary>
    static byte[] MakeTextureMappingPackage()
    {
        using (var finalSender = ByteBuilder.Get())
        {
            // The payload is written into a temporary builder and then compressed into the outer
            // one as a single unit; both builders are disposed by the using blocks after ToArray
            // produces the bytes.
            using (var tempPacket = ByteBuilder.Get())
            {
                tempPacket.Write(TextureMappings.Count);
                foreach (var mapping in TextureMappings)
                {
                    tempPacket.Write(mapping.Key);
                    tempPacket.WriteVariable(mapping.Value.AlbedoFile.value);
                    tempPacket.WriteVariable(mapping.Value.EmissiveFile.value);
                    tempPacket.WriteVariable(mapping.Value.HeightFile.value);
                    tempPacket.WriteVariable(mapping.Value.NormalFile.value);
                }
                finalSender.WriteCompressed(tempPacket);
            }
            return finalSender.ToArray();
        }
    }

    /// <summary>
    /// Per-file parse settings for texture mapping JSON: the resolved folder and default file for
    /// each channel, the extension for bare names, and the JSON file's own folder, which is the
    /// base for relative paths.
    /// </summary>
    public class TextureMappingParserSettings
    {
        public string DefaultAlbedo;
        public string FolderAlbedo;
        public string DefaultEmissive;
        public string FolderEmissive;
        /// <summary>
        /// Appended by ResolveKey only to values that do not already end in .png, .jpg or .jpeg.
        /// </summary>
        public string FileExtension;
        public string DefaultHeight;
        public string FolderHeight;
        public string DefaultNormal;
        public string FolderNormal;
        /// <summary>
        /// Directory of the mapping file, or empty when no path was given; used as the base for
        /// SimplifyRelativeDirectory.
        /// </summary>
        public string JSONFolder;

        private static TextureMappingParserSettings defaultSettings;
        public static TextureMappingParserSettings DefaultSettings
        {
            get
            {
                // Built lazily on first use and cached. It has an empty path, so JSONFolder is
                // empty and its folders resolve against no base.
                if (defaultSettings == null)
                {
                    defaultSettings = new TextureMappingParserSettings("", new JObject()
                    {
                        {"defaultAlbedo", "gamedata/textures/materials/blocks/albedo/error.png"},
                        {"defaultEmissive", "gamedata/textures/materials/blocks/emissiveMaskAlpha/neutral.png"},
                        {"defaultHeight", "gamedata/textures/materials/blocks/heightSmoothnessSpecularity/neutral.png"},
                        {"defaultNormal", "gamedata/textures/materials/blocks/normal/neutral.png"},
                        {"folderAlbedo", "gamedata/textures/materials/blocks/albedo/"},
                        {"folderEmissive", "gamedata/textures/materials/blocks/emissiveMaskAlpha/"},
                        {"folderHeight", "gamedata/textures/materials/blocks/heightSmoothnessSpecularity/"},
                        {"folderNormal", "gamedata/textures/materials/blocks/normal/"},
                        {"fileExtension", ".png"}
                    });
                }
                return defaultSettings;
            }
        }

        /// <summary>
        /// Leaves every field null; such an instance must be filled in before it reaches
        /// ResolveKey.
        /// </summary>
        public TextureMappingParserSettings()
        {
        }

        /// <summary>
        /// Reads each setting with its default and resolves folders and default files against the
        /// JSON file's folder.
        /// </summary>
        public TextureMappingParserSettings(string jsonPath, JObject settings)
        {
            FileExtension = settings.GetAsOrDefault("fileExtension", ".png");
            // Without a path there is no folder, so relative settings are resolved against an
            // empty base.
            if (!string.IsNullOrEmpty(jsonPath))
            {
                JSONFolder = Path.GetDirectoryName(jsonPath);
            }
            else
            {
                JSONFolder = "";
            }

            // Folder defaults are "./", so bare texture names are looked up next to the mapping
            // file unless _settings names another folder.
            FolderAlbedo = IOHelper.SimplifyRelativeDirectory(settings.GetAsOrDefault("folderAlbedo", "./"), JSONFolder);
            FolderEmissive = IOHelper.SimplifyRelativeDirectory(settings.GetAsOrDefault("folderEmissive", "./"), JSONFolder);
            FolderHeight = IOHelper.SimplifyRelativeDirectory(settings.GetAsOrDefault("folderHeight", "./"), JSONFolder);
            FolderNormal = IOHelper.SimplifyRelativeDirectory(settings.GetAsOrDefault("folderNormal", "./"), JSONFolder);
            // Default files are used whole when an entry omits a channel. They are also resolved
            // against JSONFolder, so a relative default given in _settings is read from the
            // mapping file's folder.
            DefaultAlbedo = IOHelper.SimplifyRelativeDirectory(settings.GetAsOrDefault("defaultAlbedo", "gamedata/textures/materials/blocks/albedo/error.png"), JSONFolder);
            DefaultEmissive = IOHelper.SimplifyRelativeDirectory(settings.GetAsOrDefault("defaultEmissive", "gamedata/textures/materials/blocks/emissiveMaskAlpha/neutral.png"), JSONFolder);
            DefaultHeight = IOHelper.SimplifyRelativeDirectory(settings.GetAsOrDefault("defaultHeight", "gamedata/textures/materials/blocks/heightSmoothnessSpecularity/neutral.png"), JSONFolder);
            DefaultNormal = IOHelper.SimplifyRelativeDirectory(settings.GetAsOrDefault("defaultNormal", "gamedata/textures/materials/blocks/normal/neutral.png"), JSONFolder);
        }
    }

    /// <summary>
    /// One named block texture set. Before Register the four paths are set and the file IDs are
    /// default; after Register the IDs are set and the paths are null.
    /// </summary>
    public struct TextureMapping
    {
        public string AlbedoPath, NormalPath, EmissivePath, HeightPath;
        public FileTable.FileID AlbedoFile, NormalFile, EmissiveFile, HeightFile;

        /// <summary>
        /// True only when all four paths end with the default file names. Register sets the paths
        /// to null, so call this only before Register.
        /// </summary>
        public bool IsDefault()
        {
            return AlbedoPath.EndsWith("error.png") && 
                   NormalPath.EndsWith("neutral.png") && 
                   EmissivePath.EndsWith("neutral.png") && 
                   HeightPath.EndsWith("neutral.png");
        }

        /// <summary>
        /// Uses the cached default settings, which point at the block texture folders.
        /// </summary>
        public TextureMapping(JObject node)
        : this(node, TextureMappingParserSettings.DefaultSettings) { }

        public TextureMapping(JObject node, TextureMappingParserSettings settings)
        {
            // Assigning default first makes every field definitely assigned, which C# requires
            // before the struct's fields can be passed by ref to ResolveKey.
            this = default(TextureMapping);
            // Each channel is resolved independently; a channel missing from the node gets that
            // channel's default file.
            ResolveKey(settings, node, "albedo", ref AlbedoPath, settings.FolderAlbedo, settings.DefaultAlbedo);
            ResolveKey(settings, node, "emissive", ref EmissivePath, settings.FolderEmissive, settings.DefaultEmissive);
            ResolveKey(settings, node, "height", ref HeightPath, settings.FolderHeight, settings.DefaultHeight);
            ResolveKey(settings, node, "normal", ref NormalPath, settings.FolderNormal, settings.DefaultNormal);
        }

        /// <summary>
        /// Starts loading all four textures and swaps the paths for file IDs. RegisterTextures
        /// calls it once per mapping and stores the changed struct back.
        /// </summary>
        public void Register()
        {
            // Paths that ResolveKey built from a bare name start with "." and are left as they
            // are; every other path is simplified against an empty base.
            if (!AlbedoPath.StartsWith("."))
                AlbedoPath = IOHelper.SimplifyRelativeDirectory(AlbedoPath, "");
            if (!EmissivePath.StartsWith("."))
                EmissivePath = IOHelper.SimplifyRelativeDirectory(EmissivePath, "");
            if (!HeightPath.StartsWith("."))
                HeightPath = IOHelper.SimplifyRelativeDirectory(HeightPath, "");
            if (!NormalPath.StartsWith("."))
                NormalPath = IOHelper.SimplifyRelativeDirectory(NormalPath, "");
            
            // Each channel loads as its own cached file type: emissive as Special2, height as
            // Special1.
            AlbedoFile = ServerManager.FileTable.StartLoading(AlbedoPath, ECachedFileType.BlockTextureAlbedo);
            EmissiveFile = ServerManager.FileTable.StartLoading(EmissivePath, ECachedFileType.BlockTextureSpecial2);
            HeightFile = ServerManager.FileTable.StartLoading(HeightPath, ECachedFileType.BlockTextureSpecial1);
            NormalFile = ServerManager.FileTable.StartLoading(NormalPath, ECachedFileType.BlockTextureNormal);
            
            // Paths are cleared once loading has started; after this only the file IDs describe
            // the mapping.
            AlbedoPath = null; NormalPath = null; EmissivePath = null; HeightPath = null;
        }

        /// <summary>
        /// Sets pathResult from the node's key, or to defaultFile when the key is absent.
        /// </summary>
        private static void ResolveKey(TextureMappingParserSettings settings, JObject node, string key, ref string pathResult, string folder, string defaultFile)
        {
            if (node.TryGetValue(key, out JToken value))
            {
                var val = value.Value<string>();
                //Not entirely proper
                if (!val.EndsWith(".png") && !val.EndsWith(".jpg") && !val.EndsWith(".jpeg"))
                {
                    // A value without a known extension is a bare name, placed in the channel
                    // folder with the settings extension; for folder "textures/", value "stone"
                    // and extension ".png" the path becomes "textures/stone.png".
                    val = $"{folder}{val}{settings.FileExtension}";
                    // The path is made absolute and the working-directory prefix is replaced by
                    // ".", so a file under the working directory yields a path starting with ".",
                    // which Register then leaves unchanged.
                    val = Path.GetFullPath(val).Replace(Environment.CurrentDirectory, ".");
                }
                else
                {
                    // A value that has an extension is a path relative to the mapping file's
                    // folder, not to the channel folder.
                    val = IOHelper.SimplifyRelativeDirectory(val, settings.JSONFolder);
                }
                pathResult = val;
            }
            else
                pathResult = defaultFile;

        }
    }

    /// <summary>
    /// The numeric order of these members is the first sort key used by ItemTypePatches, so
    /// reordering them changes which patches see which types.
    /// </summary>
    public enum EItemTypePatchType
    {
        AddNewTypes,
        TypesLua, 
        OverrideTypeProperties
    }

    /// <summary>
    /// Result of one texture mapping file, carrying its file index; Patches is null when the file
    /// could not be read as an object.
    /// </summary>
    public struct TextureMappingPatch : IPatch
    {
        public int Index { get; }

        public Dictionary<string, TextureMapping> Patches;

        public TextureMappingPatch(Dictionary<string, TextureMapping> patches, int index)
        {
            Index = index;
            Patches = patches;
        }
    }

    /// <summary>
    /// Created without an ordering function, unlike ItemTypePatches.
    /// </summary>
    static AsyncPatchLoader<TextureMappingPatch> TextureMappingPatches = new AsyncPatchLoader<TextureMappingPatch>();
    /// <summary>
    /// Item patches are applied by patch type in enum order (add, Lua, override), then by item
    /// name, then by file index. Every AddNewTypes entry is thus in place before a Lua result
    /// replaces a type of the same name, and overrides come last. All Lua patches share the name
    /// ".lua", so they run in file order.
    /// </summary>
    static AsyncPatchLoader<ItemTypePatch> ItemTypePatches = new AsyncPatchLoader<ItemTypePatch>((patches) => patches.OrderBy(patch => patch.Type).ThenBy(patch => patch.ItemName).ThenBy(patch => patch.Index));
    
    /// <summary>
    /// One queued item type change. JSON patches set ItemName and Data; Lua patches set FilePath
    /// and LuaScriptID instead and leave Data null.
    /// </summary>
    public struct ItemTypePatch : IPatch
    {
        public int Index { get; }

        public EItemTypePatchType Type;
        public string ItemName;
        public JObject Data;

        public string LuaScriptID;
        public string FilePath;

        public ItemTypePatch(string itemName, EItemTypePatchType type, JObject data, int index)
        {
            ItemName = itemName;
            Type = type;
            Data = data;
            this.Index = index;
            this.LuaScriptID = null;
            this.FilePath = null;
        }

        public ItemTypePatch(string filePath, EItemTypePatchType type, string luaScriptID, int index)
        {
            // The name only serves as a sort key. ApplyPatches reads FilePath and LuaScriptID for
            // TypesLua entries and never looks this name up.
            this.ItemName = ".lua";
            this.Type = type;
            this.LuaScriptID = luaScriptID;
            this.Index = index;
            this.Data = null;
            this.FilePath = filePath;
        }
    }

    /// <summary>
    /// Queues a factory that reads the whole file and yields one patch per top-level property; each
    /// patch is named by its property and all share the file's index.
    /// </summary>
    public static void QueueItemTypePatches(string filePath, EItemTypePatchType type, int index)
    {
        ItemTypePatches.AddPatchAsync(() =>
        {
            var node = JSONHelper.DeserializeToToken(filePath) as JObject;
            // A missing, non-object or empty file logs a warning and contributes no patches.
            if (node == null || node.Count == 0)
            {
                Log.WriteWarning("Patch " + filePath + " not found, wrong json format, or empty");
                return null;
            }

            // Relative icon and mesh paths must be resolved here, while the file path is still
            // known; the patches carry only the type data.
            ResolveRelativePathsOnTypesJSONFullFile(filePath, node);
            // A property whose value is not an object becomes a patch with null Data.
            return node.Properties().Select(pair => new ItemTypePatch(pair.Name, type, pair.Value as JObject, index)).ToArray();
        });
    }

    private static AsyncPatchLoader<NPCTexturePatch> NPCTexturePatches = new AsyncPatchLoader<NPCTexturePatch>();

    /// <summary>
    /// This overload reads no file; the script runs only when ApplyPatches consumes the patch.
    /// </summary>
    public static void QueueItemTypePatches(string filePath, EItemTypePatchType type, int index, string scriptID)
    {
        ItemTypePatches.AddPatchAsync(() =>
        {
            return new ItemTypePatch(filePath, type, scriptID, index);
        });
    }
    
    /// <summary>
    /// Adds one JSON patch directly. Its paths are not resolved here, so patchNode must already
    /// hold usable icon and mesh paths.
    /// </summary>
    public static void QueueItemTypePatch(string itemName, EItemTypePatchType patchType, JObject patchNode, int index)
    {
        ItemTypePatches.AddPatch(new ItemTypePatch(itemName, patchType, patchNode, index));
    }

    /// <summary>
    /// Raw types by name. ReadTypesServer, the AddItemTypes callbacks it drives, and every
    /// ItemTypeRaw parent lookup all use it. ReadTypesServer sets it to null when done, so parent
    /// walks in ItemTypeRaw only work while types are being read.
    /// </summary>
    private static Dictionary<string, ItemTypeRaw> rawByName = new Dictionary<string, ItemTypeRaw>();

    /// <summary>
    /// Waits for itemtype patches to load, then merges/registers them to the dict
    /// </summary>
    [ModCallback(EModCallbackType.AddItemTypes, "welremex.server.applymoditempatches")]
    [ModCallbackDependsOn("parse_starterpack_patches_additemtypes")]
    [ModCallbackDependsOn("blockgenerator.generateblocks")]
    [ModDocumentation("Waits for itemtype patches to load, then merges/registers them to the dict")]
    static void ApplyPatches(Dictionary<string, ItemTypeRaw> types)
    {
        // Consumes patches in the loader's sort order: adds, then Lua, then overrides. The
        // DependsOn attributes order this after the block generator and starter pack callbacks, so
        // their types are already in the dictionary.
        ItemTypePatches.Consume((entry) =>
        {
            switch (entry.Type){
                default:
                    return;
                case EItemTypePatchType.AddNewTypes:
                    // Add, unlike the indexer, throws when the name already exists, so an
                    // addNewTypes entry cannot replace a type that is already present.
                    types.Add(entry.ItemName, new ItemTypeRaw(entry.ItemName, entry.Data));
                    return;
                case EItemTypePatchType.OverrideTypeProperties:
                    // An override needs an existing type. That type may come from base types,
                    // generated blocks, an add patch or a Lua result, since all of those are in
                    // place before overrides run.
                    if (!types.TryGetValue(entry.ItemName, out var overrideType))
                    {
                        Log.WriteError("Type " + entry.ItemName + " had patches but is not registered yet");
                        return;
                    }

                    foreach (var pair in entry.Data.Properties())
                    {
                        // Only top-level properties are replaced, not merged: a type
                        // {"icon":"a","color":"#fff"} patched with {"color":"#000"} keeps icon and
                        // gets color "#000". DeepClone keeps the patch's tokens out of the type's
                        // tree.
                        overrideType.description[pair.Name] = pair.Value.DeepClone();
                    }
                    return;
                case EItemTypePatchType.TypesLua:
                    // The stored script id is resolved to the manager's handle; an unknown id logs
                    // an error and skips the patch.
                    if (!ServerManager.LuaManager.TryGetID(entry.LuaScriptID, out var luaScriptID))
                    {
                        Log.WriteError("typesLua patch failed to get lua script id for " + entry.LuaScriptID);
                        return;
                    }
                    // The script's returned table is read as an array; each element that is a
                    // table describes one type.
                    var luaResults = ServerManager.LuaManager.Execute<LuaTable>(luaScriptID).GetArraySpan();
                    // Relative paths in results are resolved against the folder of the JSON file
                    // that declared the script.
                    var dirName = Path.GetDirectoryName(entry.FilePath);
                    for (int j = 0; j < luaResults.Length; j++)
                    {
                        try
                        {
                            var result = luaResults[j];
                            // Non-table elements are skipped without a log; only tables that fail
                            // to read are logged.
                            if (result.Type != LuaValueType.Table)
                                continue;
                            if (!result.TryRead(out LuaTable resultTable))
                            {
                                Log.WriteError($"Got result type {result.Type} for lua script {entry.LuaScriptID} for typesLua as result #{j} out of {luaResults.Length}; expected LuaTable");
                                continue;
                            }
                            var jresult = LuaManager.ConvertToJToken(resultTable) as JObject;
                            if (jresult == null || !jresult.ContainsKey("name"))
                            {
                                Log.WriteError($"Got result {JSONHelper.SerializeTokenToString(jresult)} for lua script {entry.LuaScriptID} for typesLua as result #{j} out of {luaResults.Length}; null or missing a name entry");
                                continue;
                            }
                            // The name becomes the dictionary key, and it is removed so it is not
                            // kept as a type property.
                            var name = jresult.Value<string>("name");
                            jresult.Remove("name");
                            ResolveRelativePathsOnTypesJSONOneType(dirName, jresult);
                            var rawType = new ItemTypeRaw(name, jresult);
                            if (types.ContainsKey(name))
                            {
                                Log.Write($"Overriding type {name} via {entry.LuaScriptID} result #{j}");
                            }
                            // The indexer lets a Lua result replace an existing type, unlike
                            // addNewTypes; the replacement is logged just above.
                            types[name] = rawType;
                        }
                        catch (Exception e)
                        {
                            // Each result has its own try block, so one bad result is logged and
                            // the later ones are still processed.
                            Log.WriteException($"Exception parsing result ${j} for typesLua script {entry.LuaScriptID}:", e);
                        }
                    }
                    return;
            }
        });
        // The loader is released; QueueItemTypePatches and QueueItemTypePatch must not be called
        // after this callback.
        ItemTypePatches = null;
    }

    /// <summary>
    /// Fixes all "icon" and "mesh" paths that are relative.
    /// </summary>
    public static void ResolveRelativePathsOnTypesJSONFullFile(string filePath, JObject rootNode)
    {
        // Every top-level property of a types file is one type, and each is resolved against the
        // file's folder.
        string fileFolder = Path.GetDirectoryName(filePath);
        foreach (var typeObj in rootNode.Properties())
        {
            ResolveRelativePathsOnTypesJSONOneType(fileFolder, typeObj.Value as JObject);
        }
    }

    /// <summary>
    /// Rewrites only icon and mesh values; for an object mesh only its path entry changes. Other
    /// properties, texture side names included, are left as they are.
    /// </summary>
    public static void ResolveRelativePathsOnTypesJSONOneType(string fileFolder, JObject typeNode)
    {
        foreach (var nameValPair in typeNode.Properties())
        {
            switch (nameValPair.Name)
            {
                case "icon":
                    nameValPair.Value = IOHelper.SimplifyRelativeDirectory(nameValPair.Value as JValue, fileFolder);
                    continue;
                case "mesh":
                    // The object form keeps mesh settings next to the path, so only path is
                    // rewritten.
                    if (nameValPair.Value is JObject meshObj)
                    {
                        meshObj["path"] = IOHelper.SimplifyRelativeDirectory(meshObj["path"] as JValue, fileFolder);
                    }
                    else
                    {
                        nameValPair.Value = IOHelper.SimplifyRelativeDirectory(nameValPair.Value as JValue, fileFolder);
                    }
                    continue;
            }
        }
    }

    /// <summary>
    /// NPC texture patches take effect in RegisterNPCTextures, where each non-null path replaces
    /// the current texture for its channel.
    /// </summary>
    public static void QueueNPCTexturePatch(NPCTexturePatch patch)
    {
        NPCTexturePatches.AddPatch(patch);
    }

    /// <summary>
    /// Later-consumed patches override earlier ones per channel. Loading starts for all three
    /// textures even when no patch was queued, using whatever paths NPCTypeStandardSettings already
    /// holds.
    /// </summary>
    [ModCallback(EModCallbackType.AfterSelectedWorld, "registernpctextures", -100f)]
    static void RegisterNPCTextures()
    {
        NPCTexturePatches.Consume((patch) =>
        {
            if (patch.Albedo != null)
                NPCTypeStandardSettings.AlbedoTexture = patch.Albedo;
            if (patch.Normal != null)
                NPCTypeStandardSettings.NormalTexture = patch.Normal;
            if (patch.Special != null)
                NPCTypeStandardSettings.SpecialTexture = patch.Special;
        });
        // Albedo and special load as gamma textures and normal as a linear one.
        NPCTypeStandardSettings.AlbedoTextureID = ServerManager.FileTable.StartLoading(NPCTypeStandardSettings.AlbedoTexture, ECachedFileType.NPCTextureGamma);
        NPCTypeStandardSettings.NormalTextureID = ServerManager.FileTable.StartLoading(NPCTypeStandardSettings.NormalTexture, ECachedFileType.NPCTextureLinear);
        NPCTypeStandardSettings.SpecialTextureID = ServerManager.FileTable.StartLoading(NPCTypeStandardSettings.SpecialTexture, ECachedFileType.NPCTextureGamma);
    }

    /// <summary>
    /// Colonist texture overrides from one file; a null field leaves that channel unchanged.
    /// </summary>
    public struct NPCTexturePatch : IPatch
    {
        public string Albedo;
        public string Normal;
        public string Special;
        public int Index { get; }

        public NPCTexturePatch(int index, string folder, string albedo, string normal, string special)
        {
            // Each given name is combined with folder by Path.Combine, so an absolute name
            // replaces folder entirely.
            this.Albedo = albedo;
            if (Albedo != null)
                this.Albedo = Path.Combine(folder, albedo);
            this.Normal = normal;
            if (Normal != null)
                Normal = Path.Combine(folder, normal);
            this.Special = special;
            if (Special != null)
                Special = Path.Combine(folder, special);
            Index = index;
        }
    }

    /// <summary>
    /// Reads all the types: json-parse, apply patches, hook up icon/mesh IDs, and register the physics/non-physics types
    /// </summary>
    /// <param name="existingTypeMapping">If not null, will ensure no item indices are changed from these values, for running on a live save or with a packagedworld.</param>
    public static void ReadTypesServer(string worldName, Dictionary<string, int> existingTypeMapping = null)
    {
        // Converts and registers one raw type. A failure in ToType or RegisterType is logged with
        // the type's JSON and the type is skipped, so the other types still register.
        void TryRegister(ItemTypeRaw raw)
        {
            try
            {
                RegisterType(raw.ToType);
            }
            catch (Exception e)
            {
                Log.WriteException("Exception parsing json from type " + raw.name + ":", e);
                Log.WriteError("Type json: " + raw.description?.ToString(Formatting.None));
            }
        }


        // Clears all name-to-index assignments before this read.
        ItemTypes.IndexLookup.Reset();
        //before we actually run the mod callbacks, register any existing item indices
        if (existingTypeMapping != null)
        {
            // Known names are registered with their saved indices before any callback can generate
            // new ones, so types that exist in a save or packaged world keep their numbers.
            foreach(var pair in existingTypeMapping)
                IndexLookup.Register(pair.Key, (ushort)pair.Value, true);
        }
        // AddItemTypes callbacks fill rawByName, generated blocks and ApplyPatches included;
        // AfterAddingBaseTypes then sees the complete set.
        ModLoader.Callbacks.AddItemTypes.Invoke(rawByName);
        Log.Write("Mod: AddItemTypes");
        ModLoader.Callbacks.AfterAddingBaseTypes.Invoke(rawByName);
        Log.Write("Mod: AfterAddingBaseTypes");

        // Every index up to the highest registered one is checked, so no saved index is left
        // without a type. Index 0 is skipped because ItemIndex maps "air" to 0.
        for (ushort i = 0; i <= IndexLookup.MaxRegistered; i++)
        {
            if (i == 0)
                continue;

            if (IndexLookup.TryGetName(i, out string name))
            {
                // A saved name with no current definition gets a placeholder inheriting from
                // missingerror, which keeps its index. missingerror must exist in rawByName or the
                // lookup throws.
                if (!rawByName.ContainsKey(name))
                {
                    rawByName[name] = new ItemTypeRaw(
                        name,
                        new JObject()
                        {
                            {"parentType", rawByName["missingerror"].name}
                        });
                }
            }
            else
            {
                // A gap in the saved indices also gets a placeholder inheriting from missingerror,
                // so every index up to the maximum maps to some type.
                Log.WriteWarning("Missing item type table number {0}", i);
                string newName = "_MISSING:" + i + ":" + name;
                rawByName[newName] = new ItemTypeRaw(
                    newName,
                    new JObject()
                    {
                        {"parentType", rawByName["missingerror"].name}
                    });
            }
        }


        // Priority names that are defined receive indices before bulk registration, so they take
        // the next free indices in list order; the list is cleared afterwards.
        foreach (var prio in ServerManager.ServerSettings?.PriorityBlockIndices)
        {
            if(rawByName.ContainsKey(prio))
                IndexLookup.GetOrGenerate(prio);
        }
        ServerManager.ServerSettings.PriorityBlockIndices = null;
        // Solid placeable types register first. ItemIndex hands out new indices in call order, so
        // these types tend to get the lower free indices. Lookups inside ToType for parents, drops
        // or blueprint targets can still generate indices for other names earlier.
        foreach (var type in rawByName.Values.Where(type => type.IsPlaceable && type.IsSolid))
        {
            TryRegister(type);
        }

        // The rest (not placeable or not solid) register second; the two filters together cover
        // every raw type exactly once.
        foreach (var type in rawByName.Values.Where(type => !type.IsPlaceable || !type.IsSolid))
        {
            TryRegister(type);
        }

        // From here on ItemTypeRaw parent walks fail, so no raw type may be resolved after this
        // point.
        rawByName = null; //cleanup

        // Builtin block references are read after registration, once every type has an index.
        BlockTypes.BuiltinBlocks.ReadTypes();
    }

    /// <summary>
    /// Package holding the serverperclient settings JSON as serialized tokens, compressed.
    /// </summary>
    static byte[] MakePerClientSettingsPackage()
    {
        using (var finalSender = ByteBuilder.Get())
        {
            using (var tempPacket = ByteBuilder.Get())
            {
                JSONHelper.SerializeTokenToMemory(tempPacket, JSONHelper.DeserializeToToken("gamedata/settings/serverperclient.json"));
                finalSender.WriteCompressed(tempPacket);
            }
            return finalSender.ToArray();
        }
    }

    /// <summary>
    /// Name-to-index table package: the entry count, then each key and value in the table's
    /// enumeration order, compressed. It must be built after ReadTypesServer so every index is
    /// present.
    /// </summary>
    static byte[] MakeItemTypesMappingPackage()
    {
        using (var finalSender = ByteBuilder.Get())
        {
            using (var tempPacket = ByteBuilder.Get())
            {
                tempPacket.WriteVariable(IndexLookup.IndexLookupTable.Count);
                foreach (var val in IndexLookup.IndexLookupTable)
                {
                    tempPacket.WriteVariable(val.Key);
                    tempPacket.Write(val.Value);
                }

                finalSender.WriteCompressed(tempPacket);
            }
            return finalSender.ToArray();
        }
    }


    /// <summary>
    /// Types package in column layout: each field is written for all types before the next field
    /// starts. The reader has to read the same columns in the same order, so adding a field means
    /// adding a pass here and a matching read on the other side.
    /// </summary>
    static byte[] MakeItemTypesPackage()
    {
        void WriteTypes(ByteBuilder b)
        {
            // One array snapshot keeps the type order identical in every pass, so row i of every
            // column belongs to the i-th type.
            var types = ItemTypes._TypeByUShort.Values.ToArray();
            b.WriteVariable((uint)types.Length);
            void TypesNoCondition(Action<ItemType> action)
            {
                for (int i = 0; i < types.Length; i++)
                {
                    action(types[i]);
                }
            }

            #region UnconditionalFields
            // The index column comes first, so the reader can tie each later row to its type.
            TypesNoCondition(type =>
            {
                b.WriteVariable(type.ItemIndex);
            });

            TypesNoCondition(type =>
            {
                b.Write(type.Name);
            });

            TypesNoCondition(type =>
            {
                b.WriteVariable(type.MaxStackSize);
            });

            TypesNoCondition(type =>
            {
                b.Write(type.LightingTransparency);
            });

            TypesNoCondition(type =>
            {
                b.Write(type.PathingImpact.Value);
            });

            TypesNoCondition(type =>
            {
                type.BlueprintsSetting.WriteTo(b);
            });

            TypesNoCondition(type =>
            {
                b.WriteVariable(type.DestructionTime);
            });

            TypesNoCondition(type =>
            {
                b.WriteVariable((ushort)type.TypeFlags);
            });

            TypesNoCondition(type =>
            {
                b.WriteVariable((ushort)type.BlockFertility);
            });

            TypesNoCondition(type =>
            {
                b.WriteVariable((ushort)type.RequiredFertilityBelow);
            });

            TypesNoCondition(type =>
            {
                b.WriteVariable(type.ColonyPointsMeal);
            });

            TypesNoCondition(type =>
            {
                b.WriteVariable(type.SanctifiedPointsMeal);
            });

            TypesNoCondition(type =>
            {
                // A presence flag comes before the optional data, so the reader knows whether a
                // JSON block follows.
                b.Write(type.CustomDataNode != null);
                if(type.CustomDataNode != null)
                    JSONHelper.SerializeTokenToMemory(b, type.CustomDataNode);
            });

            // Behaviours: a presence flag and the count, then for each behaviour either a tag of 0
            // followed by its JSON or a tag of 1 followed by its identifier string.
            TypesNoCondition(type =>
            {
                b.Write(type.AttachedBehaviours != null);
                if (type.AttachedBehaviours != null)
                {
                    b.WriteVariable(type.AttachedBehaviours.Length);
                    for (int i = 0; i < type.AttachedBehaviours.Length; i++)
                    {
                        if (type.AttachedBehaviours[i].JSON != null)
                        {
                            b.WriteVariable(0);
                            JSONHelper.SerializeTokenToMemory(b, type.AttachedBehaviours[i].JSON);
                        }
                        else
                        {
                            b.WriteVariable(1);
                            b.Write(type.AttachedBehaviours[i].Identifier);
                        }
                    }
                }
            });

            { //Mesh stuff
                // Rotation matrices are deduplicated: a table of distinct matrices is written once
                // and each mesh then stores its position in that table. Ten meshes sharing one
                // matrix plus two sharing another write two matrices, and each mesh writes index 0
                // or 1.
                Dictionary<UnityEngine.Matrix4x4, int> matriceLUT = new Dictionary<Matrix4x4, int>();
                List<UnityEngine.Matrix4x4> matrices = new List<Matrix4x4>();
                TypesNoCondition(type =>
                {
                    if (type.Mesh != null)
                    {
                        if(!matriceLUT.ContainsKey(type.Mesh.MeshRotation))
                        {
                            // The index is the list count before the add, so table positions
                            // follow order of first appearance.
                            matriceLUT[type.Mesh.MeshRotation] = matrices.Count;
                            matrices.Add(type.Mesh.MeshRotation);
                        }
                    }
                });
                b.WriteVariable(matrices.Count);
                for (int i = 0; i < matrices.Count; i++)
                {
                    b.Write(matrices[i]);
                }

                // For each type: false for no mesh, or true followed by mesh file ID, matrix table
                // index, flip flag and optional generic data.
                TypesNoCondition(type =>
                {
                    if (type.Mesh != null)
                    {
                        var meshSettings = type.Mesh;
                        b.Write(true);
                        b.WriteVariable(meshSettings.MeshFileID);
                        b.WriteVariable(matriceLUT[meshSettings.MeshRotation]);
                        b.Write(meshSettings.FlipXHandedness);
                        b.Write(meshSettings.GenericData != null);
                        if (meshSettings.GenericData != null)
                        {
                            JSONHelper.SerializeTokenToMemory(b, meshSettings.GenericData);
                        }
                    }
                    else
                    {
                        b.Write(false);
                    }
                });
            }

            TypesNoCondition(type =>
            {
                // Types without an icon write the value of a default file ID.
                b.WriteVariable(type.Icon.value);
            });

            TypesNoCondition(type =>
            {
                b.WriteOptionalString(type.OnRemoveAudio);
            });

            TypesNoCondition(type =>
            {
                b.WriteOptionalString(type.OnPlaceAudio);
            });
            #endregion

            #region OptionalFields
            // Writes a name as its item index, or -1 for null. GetIndex needs the name to have an
            // index already; OnRegisteredItemType makes sure of that for parent types.
            Action<string> writeIndexLookup = (str =>
            {
                if (str == null)
                {
                    b.WriteVariable(-1);
                    return;
                }
                b.WriteVariable((int) IndexLookup.GetIndex(str));
            });

            TypesNoCondition(type =>
            {
                writeIndexLookup(type.ParentType);
            });

            // Rotation targets are written only if at least one is set, in the order x+, x-, z+,
            // z-.
            TypesNoCondition(type =>
            {
                if (type.RotatedXMinus != null || type.RotatedXPlus != null || type.RotatedZMinus != null ||
                    type.RotatedZPlus != null)
                {
                    b.Write(true);
                    writeIndexLookup(type.RotatedXPlus);
                    writeIndexLookup(type.RotatedXMinus);
                    writeIndexLookup(type.RotatedZPlus);
                    writeIndexLookup(type.RotatedZMinus);
                }
                else
                {
                    b.Write(false);
                }
            });

            // Side texture names follow a flag, in the order all, x+, x-, y+, y-, z+, z-, each
            // written as an optional string.
            TypesNoCondition(type =>
            {
                if (type.SideAll != null ||
                    type.SideXPlus != null ||
                    type.SideXMinus != null ||
                    type.SideYPlus != null ||
                    type.SideYMinus != null ||
                    type.SideZPlus != null ||
                    type.SideZMinus != null)
                {
                    b.Write(true);
                    b.WriteOptionalString(type.SideAll);
                    b.WriteOptionalString(type.SideXPlus);
                    b.WriteOptionalString(type.SideXMinus);
                    b.WriteOptionalString(type.SideYPlus);
                    b.WriteOptionalString(type.SideYMinus);
                    b.WriteOptionalString(type.SideZPlus);
                    b.WriteOptionalString(type.SideZMinus);
                }
                else
                {
                    b.Write(false);
                }
            });

            // Categories: false when the list is null; an empty list still writes true and a count
            // of 0.
            TypesNoCondition(type =>
            {
                if (type.Categories != null)
                {
                    b.Write(true);
                    b.WriteVariable(type.Categories.Count);
                    for (int i = 0; i < type.Categories.Count; i++)
                    {
                        b.Write(type.Categories[i]);
                    }
                }
                else
                {
                    b.Write(false);
                }
            });

            // A white colour writes only false; any other RGB writes true followed by r, g, b and
            // a.
            TypesNoCondition(type =>
            {
                if (type.Color.r != 255 || type.Color.g != 255 ||  type.Color.b != 255)
                {
                    b.Write(true);
                    b.Write(type.Color.r);
                    b.Write(type.Color.g);
                    b.Write(type.Color.b);
                    b.Write(type.Color.a);
                }
                else
                {
                    b.Write(false);
                }
            });

            // Drops use a tag byte: 0 for none, 2 for exactly one of the type itself at chance 1,
            // 3 for exactly one of another type followed by its index, and 1 for a full list. A
            // stone that drops one stone at chance 1 writes only the byte 2.
            TypesNoCondition(type =>
            {
                if (type.OnRemoveItems == null || type.OnRemoveItems.Count <= 0)
                {
                    b.Write((byte)0);
                }
                else if (type.OnRemoveItems.Count == 1 && type.OnRemoveItems[0].chance == 1f && type.OnRemoveItems[0].Amount == 1)
                {
                    if (type.OnRemoveItems[0].Type == type.ItemIndex)
                    {
                        b.Write((byte)2);
                    }
                    else
                    {
                        b.Write((byte)3);
                        b.WriteVariable(type.OnRemoveItems[0].Type);
                    }
                }
                else
                {
                    b.Write((byte)1);
                    b.WriteVariable(type.OnRemoveItems.Count);
                    for (int i = 0; i < type.OnRemoveItems.Count; i++)
                        type.OnRemoveItems[i].ToBytes(b);
                }
            });
            {//Box collider stuff
                // Box corners from colliders, attachment providers and attachment requirements
                // share one deduplicated vector table, and each box then refers to its min and max
                // by table position. A unit cube used by many types adds only its two corners.
                Dictionary<Vector3, int> boxIDs = new Dictionary<Vector3, int>();
                List<Vector3> boxes = new List<Vector3>();
                TypesNoCondition(type =>
                {
                    if (type.Colliders != null && type.Colliders.Count > 0)
                    {
                        for (int i = 0; i < type.Colliders.Count; i++)
                        {
                            var collider = type.Colliders[i];
                            if (!boxIDs.ContainsKey(collider.Box.Min))
                            {
                                boxIDs[collider.Box.Min] = boxes.Count;
                                boxes.Add(collider.Box.Min);
                            }
                            if (!boxIDs.ContainsKey(collider.Box.Max))
                            {
                                boxIDs[collider.Box.Max] = boxes.Count;
                                boxes.Add(collider.Box.Max);
                            }
                        }
                    }
                    if (type.AttachmentProviders.Count > 0)
                    {
                        for (int i = 0; i < type.AttachmentProviders.Count; i++)
                        {
                            var provider = type.AttachmentProviders[i];
                            if (!boxIDs.ContainsKey(provider.Box.Min))
                            {
                                boxIDs[provider.Box.Min] = boxes.Count;
                                boxes.Add(provider.Box.Min);
                            }
                            if (!boxIDs.ContainsKey(provider.Box.Max))
                            {
                                boxIDs[provider.Box.Max] = boxes.Count;
                                boxes.Add(provider.Box.Max);
                            }
                        }
                    }

                    if (type.AttachmentRequirements.Count > 0)
                    {
                        for (int i = 0; i < type.AttachmentRequirements.Count; i++)
                        {
                            var requirement = type.AttachmentRequirements[i];
                            if (!boxIDs.ContainsKey(requirement.Box.Min))
                            {
                                boxIDs[requirement.Box.Min] = boxes.Count;
                                boxes.Add(requirement.Box.Min);
                            }
                            if (!boxIDs.ContainsKey(requirement.Box.Max))
                            {
                                boxIDs[requirement.Box.Max] = boxes.Count;
                                boxes.Add(requirement.Box.Max);
                            }
                        }
                    }
                });
                // The table is written before any per-type box data, so the indices can be
                // resolved when read.
                b.WriteVariable(boxes.Count);
                for (int i = 0; i < boxes.Count; i++)
                {
                    b.Write(boxes[i]);
                }
                // For each collider: min and max table indices, then the three impact flags.
                TypesNoCondition(type =>
                {
                    if (type.Colliders != null && type.Colliders.Count > 0)
                    {
                        b.Write(true);
                        b.WriteVariable(type.Colliders.Count);
                        for (int i = 0; i < type.Colliders.Count; i++)
                        {
                            var collider = type.Colliders[i];
                            b.WriteVariable(boxIDs[collider.Box.Min]);
                            b.WriteVariable(boxIDs[collider.Box.Max]);
                            b.Write(collider.ImpactsPhysics);
                            b.Write(collider.ImpactsPlayerSelection);
                            b.Write(collider.ImpactsBlockPlacement);
                        }
                    }
                    else
                    {
                        b.Write(false); //wasn't set
                    }
                });
                TypesNoCondition(type =>
                {
                    if (type.AttachmentProviders.Count > 0)
                    {
                        b.Write(true);
                        b.WriteVariable(type.AttachmentProviders.Count);
                        for (int i = 0; i < type.AttachmentProviders.Count; i++)
                        {
                            var provider = type.AttachmentProviders[i];
                            b.WriteVariable(boxIDs[provider.Box.Min]);
                            b.WriteVariable(boxIDs[provider.Box.Max]);
                        }
                    }
                    else
                    {
                        b.Write(false);
                    }
                });
                // Requirement boxes also carry their offset, written as x, y and z after the two
                // corner indices.
                TypesNoCondition(type =>
                {
                    if (type.AttachmentRequirements.Count > 0)
                    {
                        b.Write(true);
                        b.WriteVariable(type.AttachmentRequirements.Count);
                        for (int i = 0; i < type.AttachmentRequirements.Count; i++)
                        {
                            var requirement = type.AttachmentRequirements[i];
                            b.WriteVariable(boxIDs[requirement.Box.Min]);
                            b.WriteVariable(boxIDs[requirement.Box.Max]);
                            b.Write(requirement.Offset.x);
                            b.Write(requirement.Offset.y);
                            b.Write(requirement.Offset.z);
                        }
                    }
                    else
                    {
                        b.Write(false);
                    }
                });
            }
            // The effect count column is written for every type, separately from the effect list.
            TypesNoCondition(type =>
            {
                b.Write(type.OnHitParticleEffectCount);
            });
            TypesNoCondition(type =>
            {
                if (type.OnHitParticleEffects == null || type.OnHitParticleEffects.Length == 0)
                {
                    b.Write((byte) 0);
                }
                else
                {
                    // The length header and the loop bound use the same byte cast, so the count
                    // written always equals the number of entries that follow.
                    b.Write((byte)type.OnHitParticleEffects.Length);
                    for (int i = 0; i < (byte)type.OnHitParticleEffects.Length; i++)
                    {
                        // A ref local reads the struct in place instead of copying it for each
                        // field.
                        ref var effect = ref type.OnHitParticleEffects[i];
                        b.Write(effect.Chance);
                        b.Write((byte)effect.Type);
                        // Effect colour is optional, and only its RGB is sent.
                        b.Write(effect.Color.HasValue);
                        if (effect.Color.HasValue)
                        {
                            var c = effect.Color.Value;
                            b.Write(c.r);
                            b.Write(c.g);
                            b.Write(c.b);
                        }
                    }
                }
            });

            #endregion
        }

        using (var finalSender = ByteBuilder.Get())
        {
            using (var tempPacket = ByteBuilder.Get())
            {
                // Type data goes into the temporary builder and is compressed into the outer one
                // as a single block.
                WriteTypes(tempPacket);
                finalSender.WriteCompressed(tempPacket);
            }
            return finalSender.ToArray();
        }
    }

    /// <summary>
    /// Instance callbacks: tool registration runs for each registered type, and the package build
    /// runs once types are defined.
    /// </summary>
    public class Callbacks : IOnItemTypeRegistered, IModCallbackConsumer, IAfterItemTypesDefined
    {
        /// <summary>
        /// Builds and registers the four packages once all types are defined; the IDs stored here
        /// are what WriteTo sends. Texture mappings must be registered by then, or their file IDs
        /// are still default.
        /// </summary>
        [ModCallback("prepare_network_packets", 10000f)]
        public void AfterItemTypesDefined()
        {
            TextureMappingPackage = ServerManager.FileTable.RegisterBinary(MakeTextureMappingPackage());
            PerClientSettingsPackage = ServerManager.FileTable.RegisterBinary(MakePerClientSettingsPackage());
            ItemTypesMappingPackage = ServerManager.FileTable.RegisterBinary(MakeItemTypesMappingPackage());
            // The types package is built last; each builder reads state fixed by earlier steps,
            // such as the index table and the texture file IDs.
            ItemTypesPackage = ServerManager.FileTable.RegisterBinary(MakeItemTypesPackage());
        }

        [ModCallback("register_tools")]
        public void OnItemTypeRegistered(ItemType type)
        {
            // Only types with a "tool" behaviour get a config; registering the same index again
            // replaces the stored config.
            if (type.HasBehaviour("tool", out var jObject))
            {
                ItemToolConfigs[type.ItemIndex] = new ItemToolConfigFull(type.ItemIndex, jObject);
            }
        }
    }

    /// <summary>
    /// Sends the four package file IDs in the order mapping, types, per-client settings, texture
    /// mappings; the receiver reads them in this order.
    /// </summary>
    public static void WriteTo(Player player)
    {
        using (var builder = ByteBuilder.Get())
        {
            builder.Write(ClientMessageType.SendItemTypesPackageForMapping);
            
            builder.WriteVariable(ItemTypesMappingPackage.value);
            builder.WriteVariable(ItemTypesPackage.value);
            builder.WriteVariable(PerClientSettingsPackage.value);
            builder.WriteVariable(TextureMappingPackage.value);
            NetworkWrapper.Send(builder, player);
        }
    }

    /// <summary>
    /// Registers parents, icons and meshes
    /// </summary>
    [ModCallback(EModCallbackType.OnItemTypeRegistered, "welremex.server.itemtypesserver")]
    [ModDocumentation("Registers parents, icons and meshes")]
    static void OnRegisteredItemType(ItemType type)
    {
        // A parent name gets an index here even if it is defined later, so writeIndexLookup can
        // resolve it when the package is built.
        if (type.ParentType != null)
            IndexLookup.GetOrGenerate(type.ParentType);
        if (type.IconPath != null)
        {
            // The icon path is simplified, loaded and then cleared; from then on the type refers
            // to its icon only through the file ID.
            type.IconPath = IOHelper.SimplifyRelativeDirectory(type.IconPath, "");
            type.Icon = ServerManager.FileTable.StartLoading(type.IconPath, ECachedFileType.Icon);
            type.IconPath = null;
        }
        if (type.Mesh != null)
        {
            type.Mesh.MeshPath = IOHelper.SimplifyRelativeDirectory(type.Mesh.MeshPath, "");
            // The mesh file type comes from the path's extension; an unknown extension falls back
            // to PLY and logs an error.
            var type2 = MeshFileTypeFromPath(type.Mesh.MeshPath);
            type.Mesh.MeshFileID = ServerManager.FileTable.StartLoading(type.Mesh.MeshPath, type2).value;
        }

        //checks if the uvmapping exists
        CheckTypeSideMapping(type.Name, type.SideAll);
        // Each missing side mapping only logs a warning, and the type stays registered.
        CheckTypeSideMapping(type.Name, type.SideXMinus);
        CheckTypeSideMapping(type.Name, type.SideXPlus);
        CheckTypeSideMapping(type.Name, type.SideYMinus);
        CheckTypeSideMapping(type.Name, type.SideYPlus);
        CheckTypeSideMapping(type.Name, type.SideZMinus);
        CheckTypeSideMapping(type.Name, type.SideZPlus);
    }

    /// <summary>
    /// Matches the path's ending with a case-sensitive comparison: "rock.obj" gives MeshObj, while
    /// "rock.fbx" logs an error and gives MeshPly.
    /// </summary>
    public static ECachedFileType MeshFileTypeFromPath(string path)
    {
        if (path.EndsWith(".ply"))
            return ECachedFileType.MeshPly;

        if (path.EndsWith(".obj"))
            return ECachedFileType.MeshObj;

        if (path.EndsWith(".glb"))
            return ECachedFileType.MeshGLBObject;

        Log.WriteError("Expected .ply, .obj or .glb mesh path: got " + path + ". Returning .ply type");
        return ECachedFileType.MeshPly;
    }

    //logs a text if the mapping isn't found
    static void CheckTypeSideMapping(string name, string side)
    {
        // A null side means the type does not set that face, so there is nothing to check.
        if(side == null)
            return;
        if(!TextureMappings.ContainsKey(side))
            Log.WriteWarning("Type {0} has sidemapping {1} but that mapping isn't registered", name, side);
    }

    /// <summary>
    /// Tool settings read from the tool behaviour JSON.
    /// </summary>
    public struct ItemToolConfigCore
    {
        public ItemToolConfigCore(ushort itemTypeIndex, JObject node)
        {
            this.ItemTypeIndex = itemTypeIndex;
            // Durability is given in seconds and stored in milliseconds, so the default 100
            // becomes 100000.
            this.DurabilityMS = node.GetAsOrDefault("durability", 100) * 1000;
            this.CraftingSpeed = node.GetAsOrDefault("craftingspeed", 1f);
            // requiresItem defaults to true when absent.
            this.RequiresStockpileItem = node.GetAsOrDefault("requiresItem", true);
        }

        /// <summary>
        /// A default struct has ItemTypeIndex 0, so it is not valid.
        /// </summary>
        public bool IsValid => ItemTypeIndex > 0;

        public int DurabilityMS;
        public float CraftingSpeed;
        public ushort ItemTypeIndex;
        public bool RequiresStockpileItem;
        /// <summary>
        /// Looked up on each access rather than stored.
        /// </summary>
        public ItemType ItemType => ItemTypes.GetType(ItemTypeIndex);

        public string ToDebugString()
        {
            return $"[Tool: {ItemType.Name}; {DurabilityMS} ms of {CraftingSpeed}x speed]";
        }
    }

    public struct ItemToolConfigFull
    {
        public ItemToolConfigCore CoreData;
        public string UnlockHintScienceKey;

        /// <summary>
        /// Returns false with a default key when no hint is set. When the key is invalid, it logs a
        /// warning and returns false, with that invalid key left in key.
        /// </summary>
        public bool TryGetUnlockHintScienceKey(out Science.ScienceKey key)
        {
            if(UnlockHintScienceKey == null)
            {
                key = default;
                return false;
            }
            key = new Science.ScienceKey(UnlockHintScienceKey);
            if (!key.IsValid)
            {
                Log.WriteWarning("Tried to get sciencehint " + UnlockHintScienceKey + " for tool " + CoreData.ItemType.Name + " but couldn't find the science");
                return false;
            }

            return true;
        }

        /// <summary>
        /// scienceHint is optional; without it the hint stays null and TryGetUnlockHintScienceKey
        /// returns false.
        /// </summary>
        public ItemToolConfigFull(ushort itemTypeIndex, JObject node)
        {
            CoreData = new ItemToolConfigCore(itemTypeIndex, node);
            if (node.TryGetValue("scienceHint", out JValue jvalue))
            {
                UnlockHintScienceKey = jvalue.Value<string>();
            }
            else
            {
                UnlockHintScienceKey = null;
            }
        }
    }

    /// <summary>
    /// A type as raw JSON before conversion. Most properties look a key up in this description and
    /// then up the parentType chain through rawByName; some read only this description. Every
    /// property is recomputed from the JSON on each read, and ToType reads them all to build an
    /// ItemType.
    /// </summary>
    public class ItemTypeRaw
    {
        public string name;
        public JObject description;
        /// <summary>
        /// Inherited from parents; defaults to true.
        /// </summary>
        public bool IsDestructible => PropertyOrDefault("isDestructible", true);

        /// <summary>
        /// Not inherited: a child of a rotatable type is rotatable only if its own JSON says so.
        /// </summary>
        public bool IsRotatable => PropertyOrDefault("isRotatable", false, false);

        public ItemType.ItemMeshSettings Mesh
        {
            get
            {
                // The mesh is inherited; an explicit JSON null means no mesh.
                if (!TryGetProperty("mesh", out JToken jToken, true) || jToken == null)
                    return null;
                string meshPathIn;
                ItemType.ItemMeshSettings result = new ItemType.ItemMeshSettings();
                if (jToken is JValue val)
                {
                    meshPathIn = val.Value<string>();
                }
                else if (jToken is JObject meshSettings)
                {
                    // The object form must contain path; its other entries are copied, without
                    // path, into GenericData.
                    meshPathIn = meshSettings["path"].Value<string>();
                    result.GenericData = jToken.DeepClone();
                    ((JObject)result.GenericData).Remove("path");
                }
                else
                {
                    return null;
                }
                
                // An empty or whitespace path counts as no mesh.
                if (string.IsNullOrWhiteSpace(meshPathIn))
                    return null;
                
                result.MeshPath = meshPathIn;

                Vector3 offset = Vector3.zero;
                Vector3 scale = Vector3.one;
                Quaternion rotation = Quaternion.identity;
                // Rotation, offset and scale are read only from this type's own JSON, even when
                // the mesh itself is inherited, so a child that inherits a mesh but sets none of
                // them gets identity, zero and one. CreateRotatedTypeJObject writes all three into
                // each rotated child it builds.
                if (TryGetProperty("meshRotationEuler", out JObject vec, false))
                {
                    Vector3 rotationEuler = Vector3.zero;
                    rotationEuler.x = vec.GetAsOrDefault("x", 0f);
                    rotationEuler.y = vec.GetAsOrDefault("y", 0f);
                    rotationEuler.z = vec.GetAsOrDefault("z", 0f);
                    rotation = Quaternion.Euler(rotationEuler);
                }

                if (TryGetProperty("meshOffset", out vec, false))
                {
                    offset.x = vec.GetAsOrDefault("x", 0f);
                    offset.y = vec.GetAsOrDefault("y", 0f);
                    offset.z = vec.GetAsOrDefault("z", 0f);
                }
                if (TryGetProperty("meshScale", out vec, false))
                {
                    scale.x = vec.GetAsOrDefault("x", 1f);
                    scale.y = vec.GetAsOrDefault("y", 1f);
                    scale.z = vec.GetAsOrDefault("z", 1f);
                }

                // Offset, rotation and scale combine into one matrix: offset (0, 0.5, 0) with no
                // rotation and unit scale gives a plain translation of 0.5 along y.
                result.MeshRotation = Matrix4x4.TRS(offset, rotation, scale);

                // Inherited; defaults to true.
                result.FlipXHandedness = PropertyOrDefault("meshFlipX", true);

                return result;
            }
        }

        public string Icon => PropertyOrDefault<string>("icon", null);

        public bool IsSolid => PropertyOrDefault("isSolid", true);

        /// <summary>
        /// Stored as integers in the JSON and cast to EFertileState; the default is Not.
        /// </summary>
        public EFertileState BlockFertility => (EFertileState)PropertyOrDefault("blockFertility", (int)EFertileState.Not);

        public EFertileState RequiredFertilityBelow => (EFertileState)PropertyOrDefault("requiredFertilityBelow", (int)EFertileState.Not);

        public bool IsPlaceable => PropertyOrDefault("isPlaceable", true);

        public bool NeedsBase => PropertyOrDefault("needsBase", false);

        /// <summary>
        /// Reads the inherited blueprints object. default keeps itemCountCost, skip skips, and
        /// parseAs maps to another type's index, generating one if needed. An unknown type string,
        /// or no blueprints object at all, gives default with cost -1.
        /// </summary>
        public BlueprintsSetting GetBlueprintsSetting()
        {
            if(TryGetProperty("blueprints", out JObject val, true))
            {
                string type = val.GetAsOrDefault("type", "default");
                short itemCountCost = val.GetAsOrDefault("itemCountCost", (short)-1);
                switch (type)
                {
                    case "default":
                        return BlueprintsSetting.NewDefault(itemCountCost);
                    case "skip":
                        return BlueprintsSetting.NewSkip();
                    case "parseAs":
                        return BlueprintsSetting.NewParseAs(IndexLookup.GetOrGenerate(val.Value<string>("value")), itemCountCost);
                }
            }
            return BlueprintsSetting.NewDefault(-1);
        }

        /// <summary>
        /// An explicit canBuildUpon wins; otherwise solid types without a mesh can be built upon. A
        /// solid cube gives true and a solid type with a mesh gives false.
        /// </summary>
        public bool GetCanBuildUpon(bool isSolid, bool hasMesh)
        {
            if(TryGetProperty("canBuildUpon", out JValue value, true))
            {
                return value.Value<bool>();
            }
            return isSolid && !hasMesh;
        }

        /// <summary>
        /// Defaults to 50. Values above 65535 are lowered with a warning, so 100000 becomes 65535.
        /// </summary>
        public ushort MaxStackSize
        {
            get
            {
                var maxStackSize = PropertyOrDefault("maxStackSize", 50);
                if (maxStackSize > ushort.MaxValue)
                {
                    Log.WriteWarning($"Lowered stack size for type {name} to {ushort.MaxValue}, {maxStackSize} is not supported");
                    maxStackSize = ushort.MaxValue;
                }
                return (ushort)maxStackSize;
            }
        }

        /// <summary>
        /// An explicit value wins; otherwise non-solid types get 255 and solid types 0.
        /// </summary>
        public byte LightingTransparency
        {
            get
            {
                if (TryGetProperty("lightingTransparency", out JToken value, true))
                    return value.Value<byte>();

                if (!IsSolid)
                    return 255;

                return 0;
            }
        }

        /// <summary>
        /// Not inherited, so each type reports only its direct parent.
        /// </summary>
        public string ParentType => PropertyOrDefault<string>("parentType", null, false);

        public string OnRemoveAudio => PropertyOrDefault<string>("onRemoveAudio", null, true);

        public string OnPlaceAudio => PropertyOrDefault<string>("onPlaceAudio", null, true);

        /// <summary>
        /// Inherited; defaults to 400.
        /// </summary>
        public int DestructionTime => PropertyOrDefault("destructionTime", 400);

        /// <summary>
        /// Builds the pathing value from three optional keys: pathingImpact sets the base masks,
        /// movementCost the smoothness and blocksPathing the flags.
        /// </summary>
        public PathingImpactValue PathingImpact
        {
            get
            {
                PathingImpactValue impact = new PathingImpactValue();
                if (TryGetProperty("pathingImpact", out JValue value, true))
                {
                    // AsAir adds no masks, while AsUntouchableSolid adds both the unstandable and
                    // the solid mask.
                    switch (value.Value<string>())
                    {
                        case "AsAir":
                            break;
                        case "AsSolid":
                            impact.Value |= PathingImpactValue.MaskSolid;
                            break;
                        case "AsUntouchableSolid":
                            impact.Value |= PathingImpactValue.MaskUnstandable | PathingImpactValue.MaskSolid;
                            break;
                        case "AsDoor":
                            impact.Value |= PathingImpactValue.MaskDoor;
                            break;
                        default:
                            Log.WriteError("Unrecognised pathingImpact value on a type: " + value.Value<string>() + ", type " + name);
                            // An unknown mode logs an error and falls back to the rule for a
                            // missing key: solid only when the type is solid.
                            impact.Value |= (byte)(IsSolid ? PathingImpactValue.MaskSolid : 0);
                            break;
                    }
                }
                else
                {
                    impact.Value |= (byte) (IsSolid ? PathingImpactValue.MaskSolid : 0);
                }

                if (TryGetProperty("movementCost", out value, true))
                {
                    // The cost is negated, shifted by 4 and clamped to 0..5: 2 gives 2, 1 gives 3,
                    // 0 gives 4, -3 gives 7 and then 5, and 5 gives -1 and then 0.
                    var val = value.Value<int>();
                    val = val * -1; //switch around: 2 is fastest now
                    val = val + 4; //2 => 2 ; 1 => 3
                    val = Welremex.Math.Clamp(val, 0, 5);
                    impact.SetRoughnessSmoothnessRaw((byte)val);
                }
                else
                {
                    impact.SetDefaultSmoothness();
                }

                // When set, both flags follow the value; when absent, the flags stay as the steps
                // above left them.
                if (TryGetProperty("blocksPathing", out value, true))
                {
                    if (value.Value<bool>())
                        impact.SetFlags(true, true);
                    else
                        impact.SetFlags(false, false);
                }

                return impact;
            }
        }

        /// <summary>
        /// Meal points are not inherited and default to 0.
        /// </summary>
        public ushort ColonyPointsMeal => PropertyOrDefault<ushort>("colonyPointsMeal", 0, false);

        public ushort SanctifiedPointsMeal => PropertyOrDefault<ushort>("sanctifiedPointsMeal", 0, false);

        /// <summary>
        /// Not inherited; null when this type has no categories, which the package writer sends as
        /// false.
        /// </summary>
        public List<string> Categories
        {
            get
            {
                if (TryGetProperty("categories", out JArray array, false))
                {
                    var res = new List<string>();
                    for (int i = 0; i < array.Count; i++)
                    {
                        res.Add(array[i].Value<string>());
                    }
                    return res;
                }
                return null;
            }
        }

        /// <summary>
        /// A string naming an effect type gives one effect at chance 255 with no colour; a
        /// non-empty array gives one effect per element. Unparsable names, other shapes, empty
        /// arrays and exceptions all give null.
        /// </summary>
        public ItemType.OnHitParticleEffect[] OnHitParticleEffects
        {
            get
            {
                if (TryGetProperty("onHitParticleEffect", out JToken token, true))
                {
                    try
                    {
                        if (token is JValue val && val.Type == JTokenType.String)
                        {
                            if (Enum.TryParse(val.Value<string>(), out ItemType.EOnHitParticleEffectType value))
                            {
                                //particle
                                var onHitParticleEffects = new[] { new ItemType.OnHitParticleEffect() { Chance = byte.MaxValue, Color = null, Type = value } };
                                return onHitParticleEffects;
                            }
                            Log.WriteWarning("Failed to parse " + val.Value<string>() + " as enum of type EOnHitParticleEffectType for itemtype " + this.name);
                        }
                        else if (token is JArray arr && arr.Count > 0)
                        {
                            var onHitParticleEffects = new ItemType.OnHitParticleEffect[arr.Count];
                            for (int i = 0; i < arr.Count; i++)
                            {
                                onHitParticleEffects[i] = new ItemType.OnHitParticleEffect(arr[i]);
                            }
                            return onHitParticleEffects;
                        }
                    }
                    catch (Exception e)
                    {
                        Log.WriteException($"Exception reading onhitparticleeffects of type {this.name}", e);
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Inherited; defaults to 3. The JSON key is onHitParticleEffectCount, with Effect in the
        /// singular.
        /// </summary>
        public byte OnHitParticleEffectsCount => PropertyOrDefault<byte>("onHitParticleEffectCount", 3);

        /// <summary>
        /// Only an array is read, and non-object entries are skipped; a missing key, another shape
        /// or an exception gives a default list.
        /// </summary>
        public StructList<ItemType.AttachmentProviderCollider> AttachmentProviders
        {
            get
            {
                if (TryGetProperty("attachmentProviders", out JToken token, true))
                {
                    try
                    {
                        if (token is JArray arr)
                        {
                            var result = new StructList<ItemType.AttachmentProviderCollider>(arr.Count);
                            for (int i = 0; i < arr.Count; i++)
                            {
                                if (arr[i] is JObject boxObj)
                                {
                                    result.Add(new ItemType.AttachmentProviderCollider(boxObj));
                                }
                            }
                            return result;
                        }
                    }
                    catch (Exception e)
                    {
                        Log.WriteException($"Exception reading attachmentProviders of type {this.name}", e);
                    }
                }
                return default;
            }
        }

        public StructList<ItemType.AttachmentRequirementCollider> AttachmentRequirements
        {
            get
            {
                if (TryGetProperty("attachmentRequirements", out JToken token, true))
                {
                    try
                    {
                        if (token is JArray arr)
                        {
                            var result = new StructList<ItemType.AttachmentRequirementCollider>(arr.Count);
                            for (int i = 0; i < arr.Count; i++)
                            {
                                if (arr[i] is JObject boxObj)
                                {
                                    result.Add(new ItemType.AttachmentRequirementCollider(boxObj));
                                }
                            }
                            return result;
                        }
                    }
                    catch (Exception e)
                    {
                        Log.WriteException($"Exception reading attachmentRequirements of type {this.name}", e);
                    }
                }
                return default;
            }
        }

        /// <summary>
        /// Two forms are read. An array of box objects gives one collider per box. An object's
        /// boxes array shares collidePlayer and collideSelection, which override each box's physics
        /// and selection settings and set block placement to false.
        /// </summary>
        public List<ItemType.Collider> Colliders
        {
            get
            {
                if (TryGetProperty("colliders", out JToken token, true))
                {
                    try
                    {
                        if (token is JArray arr)
                        {
                            var newColliders = new List<ItemType.Collider>(arr.Count);
                            for (int i = 0; i < arr.Count; i++)
                            {
                                if (arr[i] is JObject boxObj)
                                {
                                    newColliders.Add(new ItemType.Collider(boxObj));
                                }
                            }
                            return newColliders;
                        }
                        else if (token is JObject obj)
                        {
                            var boxes = obj["boxes"] as JArray;
                            var collidePlayer = obj.GetAsOrDefault("collidePlayer", true);
                            var collideSelection = obj.GetAsOrDefault("collideSelection", true);
                            var newColliders = new List<ItemType.Collider>(boxes.Count);
                            for (int i = 0; i < boxes.Count; i++)
                            {
                                if (boxes[i] is JObject boxObj)
                                {
                                    newColliders.Add(new ItemType.Collider(boxObj)
                                    {
                                        ImpactsPhysics = collidePlayer,
                                        ImpactsPlayerSelection = collideSelection,
                                        ImpactsBlockPlacement = false
                                    });
                                }
                            }
                            return newColliders;
                        }
                    }
                    catch (Exception e)
                    {
                        Log.WriteException($"Exception reading boxColliders of type {this.name}", e);
                    }
                }
                return null;
            }
        }

        public Color32 Color
        {
            get
            {
                // The colour string defaults to white. A parsed colour is converted to linear
                // space before it is returned, and an unparsable one gives white; white stays
                // white because linear 1 is 1.
                if (Welremex.Math.TryParseColor(PropertyOrDefault("color", "#FFFFFF"), out Color32 color))
                {
                    return ((UnityEngine.Color)color).linear;
                }
                else
                {
                    return UnityEngine.Color.white;
                }
            }
        }

        /// <summary>
        /// air is fixed at index 0; any other name gets or generates an index, so reading this
        /// property can assign a new index.
        /// </summary>
        public ushort ItemIndex => name == "air" ? (ushort)0 : IndexLookup.GetOrGenerate(name);

        /// <summary>
        /// Returns the customData of the nearest type in the chain that has one, as the stored
        /// object, not a copy.
        /// </summary>
        public JObject CustomDataNode
        {
            get
            {
                ItemTypeRaw curr;
                ItemTypeRaw next = this;
                do
                {
                    curr = next;
                    if (curr.description.ContainsKey("customData"))
                    {
                        return curr.description["customData"] as JObject;
                    }
                } while (curr.TryGetParent(out next));

                return null;
            }
        }

        /// <summary>
        /// attachBehaviour is found the same way: the nearest array in the chain is used whole,
        /// with no merging of parent behaviours.
        /// </summary>
        public JArray Behaviours
        {
            get
            {
                ItemTypeRaw curr;
                ItemTypeRaw next = this;
                do
                {
                    curr = next;
                    if (curr.description.ContainsKey("attachBehaviour"))
                    {
                        return curr.description["attachBehaviour"] as JArray;
                    }
                } while (curr.TryGetParent(out next));

                return null;
            }
        }

        /// <summary>
        /// Rotation targets are not inherited; the setters write to this type's own description.
        /// </summary>
        public string RotatedXPlus { get => PropertyOrDefault<string>("rotatablex+", null, false); set => description["rotatablex+"] = value; }
        public string RotatedXMinus { get => PropertyOrDefault<string>("rotatablex-", null, false); set => description["rotatablex-"] = value; }
        public string RotatedZPlus { get => PropertyOrDefault<string>("rotatablez+", null, false); set => description["rotatablez+"] = value; }
        public string RotatedZMinus { get => PropertyOrDefault<string>("rotatablez-", null, false); set => description["rotatablez-"] = value; }

        /// <summary>
        /// Walks up to the type that defines sideall; SELF resolves to the name of that defining
        /// type, not this one. If log has sideall SELF and logx+ inherits it, logx+ gets "log".
        /// </summary>
        public string SideAll
        {
            get
            {
                if (TryGetPropertyDepth("sideall", out int depth))
                {
                    ItemTypeRaw type = this;
                    while (depth > 0)
                    {
                        // Parents are followed by name through rawByName; TryGetPropertyDepth has
                        // already walked this chain, so each hop exists.
                        type = rawByName[type.description.Value<string>("parentType")];
                        depth--;
                    }
                    var side = type.description.Value<string>("sideall");
                    if (side == "SELF") side = type.name;
                    return side;
                }
                return null;
            }
        }

        public List<ItemTypeDrops> OnRemoveItems
        {
            get
            {
                // The nearest depth among the four drop keys picks the single type whose drop
                // settings apply.
                int depth = int.MaxValue;
                if (TryGetPropertyDepth("onRemoveType", out int val))
                {
                    if (val < depth) depth = val;
                }
                if (TryGetPropertyDepth("onRemoveAmount", out val))
                {
                    if (val < depth) depth = val;
                }
                if (TryGetPropertyDepth("onRemoveChance", out val))
                {
                    if (val < depth) depth = val;
                }
                if (TryGetPropertyDepth("onRemove", out val))
                {
                    if (val < depth) depth = val;
                }
                ItemTypeRaw type = this;
                // With no drop keys anywhere in the chain, the root of the chain drops one of
                // itself at chance 1, so a rotated child of stone with no drop keys drops one
                // stone.
                if (depth == int.MaxValue)
                {
                    while(type.TryGetParent(out ItemTypeRaw next))
                    {
                        type = next;
                    }
                    return new List<ItemTypeDrops> {
                        new ItemTypeDrops(type.ItemIndex, 1, 1f)
                    };
                }
                while (depth > 0)
                {
                    type = rawByName[type.description.Value<string>("parentType")];
                    depth--;
                }
                // An onRemove array takes precedence at that level; an empty array gives an empty
                // list, meaning no drops.
                if (type.description.TryGetValue("onRemove", out JArray array))
                {
                    var newType = new List<ItemTypeDrops>(array.Count);
                    foreach (var entry in array.Children())
                    {
                        // Non-object entries are skipped; amount and chance default to 1.
                        if (!(entry is JObject obj))
                            continue;
                        newType.Add(new ItemTypeDrops(
                            IndexLookup.GetOrGenerate(obj.Value<string>("type")),
                            obj.GetAsOrDefault("amount", 1),
                            obj.GetAsOrDefault("chance", 1.0f)
                            ));
                    }
                    return newType;
                }
                else
                {
                    // Otherwise the three single keys are read from that type only, and the drop
                    // type defaults to that type's own name.
                    string str = type.PropertyOrDefault("onRemoveType", type.name, false);
                    try
                    {
                        var entry = new ItemTypeDrops(
                            rawByName[str].ItemIndex,
                            type.PropertyOrDefault("onRemoveAmount", 1, false),
                            type.PropertyOrDefault("onRemoveChance", 1f, false)
                        );
                        // An amount of 0 or less yields an empty list. A drop name missing from
                        // rawByName is logged and also yields an empty list.
                        if (entry.Amount > 0)
                            return new List<ItemTypeDrops> { entry };
                    }
                    catch (Exception e)
                    {
                        Log.WriteException("Can't get parent type " + str + " for type " + this.name, e);
                    }
                    return new List<ItemTypeDrops>();
                }
            }
        }

        /// <summary>
        /// A face key counts only if it is defined at the same depth as sideall or closer. If a
        /// parent sets sidey+ and the child sets sideall, the child gets null for sidey+ and only
        /// sideall applies.
        /// </summary>
        public string GetUVSide(string key)
        {
            if (!TryGetPropertyDepth("sideall", out int sideAllDepth))
                sideAllDepth = int.MaxValue;
            if (TryGetPropertyDepth(key, out int depth) && depth <= sideAllDepth)
                return PropertyOrDefault<string>(key, null);
            return null;
        }

        /// <summary>
        /// Converts the found token with Value&lt;T&gt;; a token that cannot be converted throws.
        /// </summary>
        private T PropertyOrDefault<T>(string name, T defaultProperty, bool recursion = true)
        {
            return TryGetProperty(name, out JToken val, recursion) ? val.Value<T>() : defaultProperty;
        }

        /// <summary>
        /// Depth counts parent hops to the first type that has the key: 0 for this type, 1 for its
        /// parent. This lookup always follows parents.
        /// </summary>
        private bool TryGetPropertyDepth(string name, out int depth)
        {
            var val = this;
            depth = 0;
            while (!val.description.ContainsKey(name))
            {
                if (!val.TryGetParent(out val))
                {
                    return false;
                }
                depth++;
            }
            return true;
        }

        /// <summary>
        /// Stops at the first type in the chain where the lookup succeeds; with recursion false
        /// only this description is checked.
        /// </summary>
        private bool TryGetProperty<T>(string name, out T property, bool recursion = true) where T:JToken
        {
            var val = this;
            while (!val.description.TryGetValue(name, out property))
            {
                if (!recursion || !val.TryGetParent(out val))
                {
                    property = default;
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// A missing parentType ends the chain quietly; a parentType not found in rawByName logs a
        /// warning and also ends it.
        /// </summary>
        public bool TryGetParent(out ItemTypeRaw parent)
        {
            var parentStr = description.Value<string>("parentType");
            if(parentStr != null)
            {
                if(rawByName.TryGetValue(parentStr, out parent))
                {
                    return true;
                }
                Log.WriteWarning("Could not find parent " + parentStr + " for type " + this.name);
                parent = null;
                return false;
            }
            parent = null;
            return false;
        }

        public ItemTypeRaw(string itemName, JObject description)
        {
            this.name = itemName;
            this.description = description;
        }

        /// <summary>
        /// A child whose description holds only parentType, so every inheritable property comes
        /// from the parent.
        /// </summary>
        public ItemTypeRaw(string itemName, ItemTypeRaw parent)
        {
            this.name = itemName;
            this.description = new JObject() { { "parentType", parent.name } };
        }

        /// <summary>
        /// Builds an ItemType by reading every property once; ItemIndex is read first, which can
        /// assign this type its index.
        /// </summary>
        public ItemType ToType
        {
            get
            {
                ItemType type = new ItemType();

                //definitely check
                type.ItemIndex = ItemIndex;
                type.Name = name;
                type.LightingTransparency = LightingTransparency;
                type.TypeFlags = ItemTypeFlags.None;
                type.TypeFlags |= IsDestructible ? ItemTypeFlags.isDestructible : ItemTypeFlags.None;
                type.TypeFlags |= IsRotatable ? ItemTypeFlags.isRotatable : ItemTypeFlags.None;
                type.TypeFlags |= IsSolid ? ItemTypeFlags.isSolid : ItemTypeFlags.None;
                type.TypeFlags |= IsPlaceable ? ItemTypeFlags.isPlaceable : ItemTypeFlags.None;
                type.TypeFlags |= NeedsBase ? ItemTypeFlags.needsBase : ItemTypeFlags.None;
                type.BlockFertility = BlockFertility;
                type.RequiredFertilityBelow = RequiredFertilityBelow;
                type.BlueprintsSetting = GetBlueprintsSetting();
                type.PathingImpact = PathingImpact;
                type.ColonyPointsMeal = ColonyPointsMeal;
                type.SanctifiedPointsMeal = SanctifiedPointsMeal;
                type.MaxStackSize = MaxStackSize;
                type.Mesh = Mesh;
                type.IconPath = Icon;
                type.OnRemoveAudio = OnRemoveAudio;
                type.OnPlaceAudio = OnPlaceAudio;
                type.DestructionTime = DestructionTime;
                type.SetCustomDataNode(CustomDataNode);
                type.SetBehaviours(Behaviours);
                type.ParentType = ParentType;
                type.RotatedXPlus = RotatedXPlus;
                type.RotatedXMinus = RotatedXMinus;
                type.RotatedZPlus = RotatedZPlus;
                type.RotatedZMinus = RotatedZMinus;
                // Face sides go through GetUVSide, so a nearer sideall hides a face key set
                // farther up the chain.
                type.SideAll = SideAll;
                type.SideXPlus = GetUVSide("sidex+");
                type.SideXMinus = GetUVSide("sidex-");
                type.SideYPlus = GetUVSide("sidey+");
                type.SideYMinus = GetUVSide("sidey-");
                type.SideZPlus = GetUVSide("sidez+");
                type.SideZMinus = GetUVSide("sidez-");
                type.Color = Color;
                type.OnRemoveItems = OnRemoveItems;
                type.Colliders = Colliders;
                type.Categories = Categories;
                // Needs IsSolid and Mesh already set on the new type, so it must stay after those
                // assignments.
                type.TypeFlags |= GetCanBuildUpon(type.IsSolid, type.Mesh != null) ? ItemTypeFlags.canBuildUpon : ItemTypeFlags.None;
                type.AttachmentProviders = AttachmentProviders;
                type.AttachmentRequirements = AttachmentRequirements;
                type.OnHitParticleEffectCount = OnHitParticleEffectsCount;
                type.OnHitParticleEffects = OnHitParticleEffects;

                return type;
            }
        }
    }

    /// <summary>
    /// Turns generateBlocks files into raw types: plain copies, rotated and lit variants, job
    /// outlines, traps and saplings. ApplyPatches depends on this class's AddItemTypes callback, so
    /// generated types exist before item patches are applied.
    /// </summary>
    [ModLoader.ModManager]
    public static class BlockRotator
    {
        public static AsyncPatchLoader<BlockGeneratePatch> Patches = new AsyncPatchLoader<BlockGeneratePatch>();

        [ModCallback(EModCallbackType.OnAssemblyLoaded, "blockgenerator.registerjsonfilehandlers")]
        public static void RegisterJSONFileHandlers(string assemblyPath)
        {
            // The JSON file itself must be an array of generate entries; it is read when the
            // loader runs the factory.
            ModLoader.RegisterJSONFileHandler("generateBlocks", (path, index, node) =>
            {
                Patches.AddPatchAsync(() => new BlockGeneratePatch(path, index, JSONHelper.DeserializeToToken(path) as JArray));
            });
            // The Lua form stores the script name from the handler node; the script runs later, in
            // AddLitTypes.
            ModLoader.RegisterJSONFileHandler("generateBlocksLua", (path, index, node) =>
            {
                Patches.AddPatchAsync(() => new BlockGeneratePatch(path, index, node.Value<string>("script")));
            });
        }

        /// <summary>
        /// Processes the generateBlocks patches; furnaces, guard outline blocks etc
        /// </summary>
        [ModCallback(EModCallbackType.AddItemTypes, "blockgenerator.generateblocks")]
        [ModDocumentation("Processes the generateBlocks patches; furnaces, guard outline blocks etc")]
        public static void AddLitTypes(Dictionary<string, ItemTypeRaw> items)
        {
            // Each patch collects its types into newItems first and then copies them into items,
            // so a name produced by a later patch replaces an earlier one.
            Patches.Consume((patch) =>
            {
                var newItems = new Dictionary<string, ItemTypeRaw>();
                // Lua patches run their script and treat each table element of the returned array
                // as one generate entry.
                if (patch.LuaScriptName != null)
                {
                    if (!ServerManager.LuaManager.TryGetID(patch.LuaScriptName, out var id))
                    {
                        Log.WriteError($"Couldn't find scriptname " + patch.LuaScriptName + " for generateBlockLua script");
                        // An unknown script name skips the whole patch.
                        return;
                    }

                    var resultsLua = ServerManager.LuaManager.Execute<LuaTable>(id).GetArraySpan();
                    for (int i = 0; i < resultsLua.Length; i++)
                    {
                        var result = resultsLua[i];
                        if (result.Type != LuaValueType.Table)
                            continue;
                        if (!result.TryRead(out LuaTable resultJson))
                        {
                            Log.WriteError($"Got result type {result.Type} for lua script {patch.LuaScriptName} for generateBlockLua as result #{i} out of {resultsLua.Length}; expected LuaTable");
                            continue;
                        }
                        var convert = LuaManager.ConvertToJToken(resultJson);
                        ProcessEntry(newItems, convert);
                    }
                }
                else
                {
                    foreach (var entry in patch.Data.Children())
                    {
                        ProcessEntry(newItems, entry);
                    }
                }

                var dirName = Path.GetDirectoryName(patch.FilePath);
                foreach (var entry in newItems)
                {
                    // Relative icon and mesh paths in the generated entries are resolved against
                    // the patch file's folder before the types are stored.
                    ItemTypesServer.ResolveRelativePathsOnTypesJSONOneType(dirName, entry.Value.description);
                    items[entry.Key] = entry.Value;
                }
            });

            // The loader is released; no generate patch may be queued after this.
            Patches = null;
        }

        /// <summary>
        /// Dispatches one entry on generateType; unknown values are ignored without a log. An
        /// exception while building is logged, and types already put into newItems by that entry
        /// stay there.
        /// </summary>
        static void ProcessEntry(Dictionary<string, ItemTypeRaw> newItems, JToken data)
        {
            if (!(data is JObject jObject))
            {
                Log.WriteError("Expected root json object for generateBlocks, got " + JSONHelper.SerializeTokenToString(data));
                return;
            }

            try
            {
                var type = jObject.Value<string>("generateType");
                switch (type)
                {
                    case "type":
                        {
                            var typeName = jObject.Value<string>("typeName");
                            // type copies baseType unchanged under typeName.
                            newItems[typeName] = new ItemTypeRaw(typeName, data["baseType"] as JObject);
                            return;
                        }
                    case "jobOutline":
                        {
                            CreateAndRegisterJobOutlineType(
                                newItems,
                                jObject.Value<string>("typeName"),
                                jObject.Value<string>("outlineColor")
                            );
                            return;
                        }
                    // rotateBlock rotates around Y; rotateBlockX and rotateBlockZ pass the other
                    // axes, for which lit variants are not generated.
                    case "rotateBlock":
                        CreateAndRegisterRotatedBlocks(
                            newItems,
                            new ItemTypeRaw(
                                jObject.Value<string>("typeName"),
                                data["baseType"] as JObject
                            ),
                            jObject.GetAsOrDefault("sideTopLit", (string)null),
                            jObject.GetAsOrDefault("sideTopUnLit", (string)null),
                            jObject.GetAsOrDefault("sideFrontLit", (string)null),
                            jObject.GetAsOrDefault("sideFrontUnlit", (string)null),
                            jObject.GetAsOrDefault("sideAllLit", (string)null),
                            data["litTypeCustomData"] as JObject,
                            data["rotatedTypeJSON"] as JArray
                        );
                        return;
                    case "rotateBlockX":
                        CreateAndRegisterRotatedBlocks(
                            newItems,
                            new ItemTypeRaw(
                                jObject.Value<string>("typeName"),
                                data["baseType"] as JObject
                            ),
                            jObject.GetAsOrDefault("sideTopLit", (string)null),
                            jObject.GetAsOrDefault("sideTopUnLit", (string)null),
                            jObject.GetAsOrDefault("sideFrontLit", (string)null),
                            jObject.GetAsOrDefault("sideFrontUnlit", (string)null),
                            jObject.GetAsOrDefault("sideAllLit", (string)null),
                            data["litTypeCustomData"] as JObject,
                            data["rotatedTypeJSON"] as JArray,
                            VoxelSide.xPlus
                        );
                        return;
                    case "rotateBlockZ":
                        CreateAndRegisterRotatedBlocks(
                            newItems,
                            new ItemTypeRaw(
                                jObject.Value<string>("typeName"),
                                data["baseType"] as JObject
                            ),
                            jObject.GetAsOrDefault("sideTopLit", (string)null),
                            jObject.GetAsOrDefault("sideTopUnLit", (string)null),
                            jObject.GetAsOrDefault("sideFrontLit", (string)null),
                            jObject.GetAsOrDefault("sideFrontUnlit", (string)null),
                            jObject.GetAsOrDefault("sideAllLit", (string)null),
                            data["litTypeCustomData"] as JObject,
                            data["rotatedTypeJSON"] as JArray,
                            VoxelSide.zPlus
                        );
                        return;
                    // trap builds three state types; trapSideways also adds four rotated sets of
                    // them.
                    case "trap":
                        CreateAndRegisterTrapType(
                            newItems,
                            jObject,
                            false
                        );
                        return;
                    case "trapSideways":
                        CreateAndRegisterTrapType(
                            newItems,
                            jObject,
                            true
                        );
                        return;
                    case "sapling":
                        CreateAndRegisterSaplingType(
                            newItems,
                            jObject
                        );
                        return;
                    case "playersapling":
                        CreateAndRegisterPlayerSaplingType(
                            newItems,
                            jObject
                        );
                        return;
                }
            }
            catch (Exception e)
            {
                Log.WriteException("Exception parsing a generateType patch!", e);
            }
        }

        /// <summary>
        /// Adds the sapling type and queues a growable patch for it.
        /// </summary>
        public static void CreateAndRegisterSaplingType(Dictionary<string, ItemTypeRaw> newItems, JObject dataObj)
        {
            var typeName = dataObj.Value<string>("typeName");
            var leavesType = dataObj.Value<string>("leavesType");
            var logType = dataObj.Value<string>("logType");
            var color = dataObj.Value<string>("color");
            var index = dataObj.Value<int>("index");
            
            newItems[typeName] = new ItemTypeRaw(
                typeName,
                NewSaplingType(color)
            );

            // The growable patch uses the entry's own index field, not the file index.
            GrowableBlocks.GrowablePatchHandler.QueuePatch(new GrowablePatchHandler.SaplingPatch(index, NewSaplingGrowable(typeName, leavesType, logType)));
        }

        public static void CreateAndRegisterPlayerSaplingType(Dictionary<string, ItemTypeRaw> newItems, JObject dataObj)
        {
            var typeName = dataObj.Value<string>("typeName");
            var color = dataObj.Value<string>("color");
            // Growth hours default to 18 to 23 and height to 3.5 to 8.
            var heightMin = dataObj.GetAsOrDefault<float>("heightMin", 3.5f);
            var heightMax = dataObj.GetAsOrDefault<float>("heightMax", 8f);
            var growthMin = dataObj.GetAsOrDefault<float>("growthMin", 18f);
            var growthMax = dataObj.GetAsOrDefault<float>("growthMax", 23f);

            newItems[typeName] = new ItemTypeRaw(
                typeName,
                NewPlayerSaplingType(color, growthMin, growthMax, heightMin, heightMax)
            );
        }

        /// <summary>
        /// Growable definition: a four-log trunk from y 0 to 3, eight leaves around its top at y 3
        /// and one more at y 4; the sapling stage is the type itself.
        /// </summary>
        public static JObject NewSaplingGrowable(string typeName, string leavesName, string logName)
        {
            return new JObject
            {
                {"blocks", new JArray
                {
                    new JObject
                    {
                        {"blocks", new JArray
                        {
                            new JObject { {"x", 0}, {"y", 0}, {"z", 0} },
                            new JObject { {"x", 0}, {"y", 1}, {"z", 0} },
                            new JObject { {"x", 0}, {"y", 2}, {"z", 0} },
                            new JObject { {"x", 0}, {"y", 3}, {"z", 0} }
                        }},
                        {"type", logName}
                    },
                    new JObject
                    {
                        {"blocks", new JArray
                        {
                            new JObject { {"x", 1}, {"y", 3}, {"z", 1} },
                            new JObject { {"x", 1}, {"y", 3}, {"z", 0} },
                            new JObject { {"x", 1}, {"y", 3}, {"z", -1} },
                            new JObject { {"x", 0}, {"y", 3}, {"z", -1} },
                            new JObject { {"x", -1}, {"y", 3}, {"z", -1} },
                            new JObject { {"x", -1}, {"y", 3}, {"z", 0} },
                            new JObject { {"x", -1}, {"y", 3}, {"z", 1} },
                            new JObject { {"x", 0}, {"y", 3}, {"z", 1} },
                            new JObject { {"x", 0}, {"y", 4}, {"z", 0} }
                        }},
                        {"type", leavesName}
                    }
                }},
                {"growthType", "Always"},
                {"identifier", typeName},
                {"patchType", "saplingType"},
                {"randomGrowthStartMax", 0.42857},
                {"saplingStage", new JObject
                {
                    {"growthTime", 21},
                    {"type", typeName}
                }}
            };
        }

        /// <summary>
        /// Player sapling JSON: looks like NewSaplingType, but has a playersapling behaviour
        /// carrying growth and height ranges instead of blueprints and categories. color is
        /// appended after "#", so it is passed without one: "3a7d2c" becomes "#00ff00-&gt;#3a7d2c".
        /// </summary>
        public static JObject NewPlayerSaplingType(string color, float minGrowthHours, float maxGrowthHours, float heightMin, float heightMax)
        {
            return new JObject
            {
                {"attachBehaviour", new JArray
                {
                    new JObject
                    {
                        {"id", "playersapling"},
                        {"growthTimeMin", minGrowthHours},
                        {"growthTimeMax", maxGrowthHours},
                        {"heightMin", heightMin},
                        {"heightMax", heightMax}
                    }
                }},
                {"colliders", new JArray
                {
                    new JObject
                    {
                        {"impactsPhysics", false},
                        {"max", new JArray{0.25, 0d, 0.25}},
                        {"min", new JArray{-0.25, -0.5, -0.25}}
                    }
                }},
                {"customData", new JObject
                {
                    {"colors", new JArray{"#ff0000->#542909", "#00ff00->#" + color}}
                }},
                {"icon", "gamedata/textures/icons/sapling.png"},
                {"isSolid", false},
                {"mesh", "gamedata/meshes/sapling.ply"},
                {"needsBase", true},
                {"onPlaceAudio", "woodPlace"},
                {"onRemoveAudio", "grassDelete"},
                {"onRemoveType", "sapling"},
                {"requiredFertilityBelow", 1},
                {"sideall", "neutral"}
            };
        }

        /// <summary>
        /// Sapling JSON with the given leaf colour; blueprints treat it as sapling and removal
        /// drops sapling.
        /// </summary>
        public static JObject NewSaplingType(string color)
        {
            return new JObject
            {
                {"blueprints", new JObject
                {
                    {"type", "parseAs"},
                    {"value", "sapling"}
                }},
                {"categories", new JArray{"decorative", "sapling"}},
                {"colliders", new JArray
                {
                    new JObject
                    {
                        {"impactsPhysics", false},
                        {"max", new JArray{0.25, 0d, 0.25}},
                        {"min", new JArray{-0.25, -0.5, -0.25}}
                    }
                }},
                {"customData", new JObject
                {
                    {"colors", new JArray{"#ff0000->#542909", "#00ff00->#" + color}}
                }},
                {"icon", "gamedata/textures/icons/sapling.png"},
                {"isSolid", false},
                {"mesh", "gamedata/meshes/sapling.ply"},
                {"needsBase", true},
                {"onPlaceAudio", "woodPlace"},
                {"onRemoveAudio", "grassDelete"},
                {"onRemoveType", "sapling"},
                {"requiredFertilityBelow", 1},
                {"sideall", "neutral"}
            };
        }
        
        /// <summary>
        /// Builds the loaded, partial and empty states of a trap as deep copies of baseType, each
        /// optionally merged with its own override object. The empty state is named trapName; the
        /// others add _loaded and _partial.
        /// </summary>
        public static void CreateAndRegisterTrapType(Dictionary<string, ItemTypeRaw> newItems, JObject dataObj, bool isSideways)
        {
            void AddTrapBehaviour(JObject type, JObject behaviourType)
            {
                // Behaviours are appended to any array already in the type rather than replacing
                // it.
                if (!type.TryGetValue("attachBehaviour", out JArray attachedBehaviours))
                {
                    attachedBehaviours = new JArray();
                    type["attachBehaviour"] = attachedBehaviours;
                }

                attachedBehaviours.Add(behaviourType);
            }

            void AddDropType(JObject type, string dropType)
            {
                // A drop is added only when the type sets no drop of its own.
                if (type.TryGetValue("onRemove", out _) ||
                    type.TryGetValue("onRemoveType", out _) ||
                    type.TryGetValue("onRemoveAmount", out _))
                    return;

                type["onRemoveType"] = dropType;
            }


            var trapName = dataObj.Value<string>("trapName");

            // The casts throw when baseType or trapConfig is missing or not an object, and
            // ProcessEntry logs that.
            var baseType = (JObject)dataObj["baseType"];

            var trapConfig = (JObject)dataObj["trapConfig"];

            var typeLoaded = (JObject)baseType.DeepClone();
            var typePartial = (JObject)baseType.DeepClone();
            var typeEmpty = (JObject)baseType.DeepClone();

            void RegisterType(string name, ItemTypeRaw type)
            {
                newItems[name] = type;
            }

            // Overrides merge into the copies with ordinal key comparison, so keys match
            // case-sensitively.
            if (dataObj.TryGetValue("typeLoaded", out var overloadedLoaded))
                typeLoaded.Merge(overloadedLoaded, new JsonMergeSettings() { PropertyNameComparison = System.StringComparison.Ordinal });
            if (dataObj.TryGetValue("typePartial", out var loadedPartial))
                typePartial.Merge(loadedPartial, new JsonMergeSettings() { PropertyNameComparison = System.StringComparison.Ordinal });
            if (dataObj.TryGetValue("typeEmpty", out var loadedEmpty))
                typeEmpty.Merge(loadedEmpty, new JsonMergeSettings() { PropertyNameComparison = System.StringComparison.Ordinal });

            //add rotations if sideways
            if (isSideways)
            {
                // The unrotated loaded and partial states inherit from the empty type.
                typeLoaded["parentType"] = trapName;
                typePartial["parentType"] = trapName;
                var loadedName = trapName + "_loaded";
                var partialName = trapName + "_partial";
                var emptyName = trapName;

                // Builds one rotated set. With trapName "trap" and suffix "x+" it registers
                // trapx+_loaded, trapx+_partial and trapx+, which inherit from trap_loaded,
                // trap_partial and trap. Loaded and partial parse as the rotated empty type for
                // blueprints.
                void MakeRotatedTrap(string suffix, Quaternion rot)
                {
                    var thisName = trapName + suffix;
                    var loadedType = CreateRotatedTypeJObject(typeLoaded, rot);
                    var partialType = CreateRotatedTypeJObject(typePartial, rot);
                    var emptyType = CreateRotatedTypeJObject(typeEmpty, rot);

                    loadedType["parentType"] = loadedName;
                    partialType["parentType"] = partialName;
                    emptyType["parentType"] = emptyName;

                    loadedType["blueprints"] = new JObject()
                    {
                        {"type", "parseAs"},
                        {"value", emptyName + suffix}
                    };

                    partialType["blueprints"] = new JObject()
                    {
                        {"type", "parseAs"},
                        {"value", emptyName + suffix}
                    };

                    // Only the empty state carries trapConfig, with its style set by the suffix;
                    // any other suffix throws.
                    var rotatedConfig = (JObject)trapConfig.DeepClone();
                    rotatedConfig["style"] = suffix switch
                    {
                        "x+" => "SidewaysXP",
                        "x-" => "SidewaysXN",
                        "z+" => "SidewaysZP",
                        "z-" => "SidewaysZN",
                        _ => throw new ArgumentException(suffix)
                    };

                    // Behaviours use the rotated name, so each rotated set is a trap of its own.
                    AddTrapBehaviour(loadedType, CreateTrapBehaviour(thisName, "loaded"));
                    AddTrapBehaviour(partialType, CreateTrapBehaviour(thisName, "partial"));
                    AddTrapBehaviour(emptyType, CreateTrapBehaviour(thisName, "empty", rotatedConfig));

                    var rotatedLoadedName = thisName + "_loaded";
                    var rotatedPartialName = thisName + "_partial";
                    var rotatedEmptyName = thisName;
                    //let the empty one drop the actual trap
                    AddDropType(loadedType, trapName);
                    // All rotated states drop the unrotated trap unless they already define a
                    // drop.
                    AddDropType(partialType, trapName);
                    AddDropType(emptyType, trapName);

                    RegisterType(rotatedLoadedName, new ItemTypeRaw(rotatedLoadedName, loadedType));
                    RegisterType(rotatedPartialName, new ItemTypeRaw(rotatedPartialName, partialType));
                    RegisterType(rotatedEmptyName, new ItemTypeRaw(rotatedEmptyName, emptyType));
                }
                
                // Rotations are about Y: identity for x+, then 180 degrees for x-, 270 for z+ and
                // 90 for z-.
                MakeRotatedTrap("x+", Quaternion.identity);
                MakeRotatedTrap("x-", Quaternion.Euler(0, 180, 0));
                MakeRotatedTrap("z+", Quaternion.Euler(0, 270, 0));
                MakeRotatedTrap("z-", Quaternion.Euler(0, 90, 0));
                // The unrotated empty type becomes rotatable into the four rotated empty types.
                // The unrotated states get no trap behaviour; only the rotated sets do.
                typeEmpty["isRotatable"] = true;
                typeEmpty["rotatablex+"] = trapName + "x+";
                typeEmpty["rotatablex-"] = trapName + "x-";
                typeEmpty["rotatablez+"] = trapName + "z+";
                typeEmpty["rotatablez-"] = trapName + "z-";

                RegisterType(emptyName, new ItemTypeRaw(emptyName, typeEmpty));
                RegisterType(loadedName, new ItemTypeRaw(loadedName, typeLoaded));
                RegisterType(partialName, new ItemTypeRaw(partialName, typePartial));
            }
            else
            {
                //normal 
                AddTrapBehaviour(typeLoaded, CreateTrapBehaviour(trapName, "loaded"));
                // Only the empty state receives trapConfig.
                AddTrapBehaviour(typePartial, CreateTrapBehaviour(trapName, "partial"));
                AddTrapBehaviour(typeEmpty, CreateTrapBehaviour(trapName, "empty", trapConfig));

                var loadedName = trapName + "_loaded";
                var partialName = trapName + "_partial";
                var emptyName = trapName;

                //let the empty one drop the trap
                AddDropType(typeLoaded, emptyName);
                // Loaded and partial drop the empty trap and count as it for blueprints; the empty
                // state keeps whatever drop baseType gives it.
                AddDropType(typePartial, emptyName);

                typeLoaded["blueprints"] = new JObject()
                {
                    {"type", "parseAs"},
                    {"value", emptyName}
                };

                typePartial["blueprints"] = new JObject()
                {
                    {"type", "parseAs"},
                    {"value", emptyName}
                };
                newItems[loadedName] = new ItemTypeRaw(loadedName, typeLoaded);
                newItems[partialName] = new ItemTypeRaw(partialName, typePartial);
                newItems[emptyName] = new ItemTypeRaw(emptyName, typeEmpty);
            }
        }

        /// <summary>
        /// Behaviour JSON with id trap; trapConfig is added only when given.
        /// </summary>
        static JObject CreateTrapBehaviour(string trapName, string trapPart, JObject trapConfig = null)
        {
            var json = new JObject()
            {
                {"id", "trap"},
                {"trapName", trapName},
                {"trapPart", trapPart}
            };
            if (trapConfig != null)
            {
                json["trapConfig"] = trapConfig;
            }
            return json;
        }

        /// <summary>
        /// createBaseType contains everything normal from the blockjobs, such as mesh relation, the various box colliders, and the side-mappings
        /// RATIONALE: we want to save the created "lit block" as a type and not a jtoken. Because of that, we need to combine stuff so we have one end type saved as a .TYPE variable.
        /// To do this, we need to inherit the mesh-relation, box colliders, and the side-mappings, or it would act wrong.
        /// Further, we need to flip the X, Z and -Z mappings since the mesh and the box colliders are going to be rotated
        /// After that, we set the position to rotate, and trust that the remainder will rotate itself
        /// </summary>
        public static void CreateAndRegisterRotatedBlocks(
            Dictionary<string, ItemTypeRaw> items,
            ItemTypeRaw BaseType,
            string sideTopLit,
            string sideTopUnlit,
            string rotatedSideLit,
            string rotatedSideUnlit,
            string sideAllLit,
            JObject customDataLitOnly,
            JArray rotatedJSON
            )
        {
            // Rotates around Y by default.
            CreateAndRegisterRotatedBlocks(
                items, 
                BaseType,
                sideTopLit, 
                sideTopUnlit, 
                rotatedSideLit, 
                rotatedSideUnlit, 
                sideAllLit, 
                customDataLitOnly, 
                rotatedJSON, 
                VoxelSide.yPlus
                );
        }

        /// <summary>
        /// Creates four unlit rotated children of BaseType. When customDataLitOnly is given and the
        /// axis is Y, it also creates a lit base and four lit rotated children. BaseType's own
        /// description is changed in place to point at its rotations.
        /// </summary>
        public static void CreateAndRegisterRotatedBlocks(
            Dictionary<string, ItemTypeRaw> items,
            ItemTypeRaw BaseType,
            string sideTopLit,
            string sideTopUnlit,
            string rotatedSideLit,
            string rotatedSideUnlit,
            string sideAllLit,
            JObject customDataLitOnly,
            JArray rotatedJSON,
            VoxelSide axis
        )
        {
            //unlit constructs
            var unrotatedX = CreateRotatedChildType("x+", Quaternion.identity, BaseType.name, BaseType.description, rotatedSideUnlit);
            // Each suffix has a fixed angle about the chosen axis: 180 degrees for x-, 270 for z+
            // and 90 for z-, with x+ the identity; each child is named BaseType.name plus the
            // suffix.
            var qX = axis == VoxelSide.yPlus ? Quaternion.Euler(0, 180, 0) : (axis == VoxelSide.xPlus ? Quaternion.Euler(180, 0, 0) : Quaternion.Euler(0, 0, 180));
            var rotatedX = CreateRotatedChildType("x-", qX, BaseType.name, BaseType.description, rotatedSideUnlit);
            qX = axis == VoxelSide.yPlus ? Quaternion.Euler(0, 270, 0) : (axis == VoxelSide.xPlus ? Quaternion.Euler(270, 0, 0) : Quaternion.Euler(0, 0, 270));
            var rotatedZ = CreateRotatedChildType("z+", qX, BaseType.name, BaseType.description, rotatedSideUnlit);
            qX = axis == VoxelSide.yPlus ? Quaternion.Euler(0, 90, 0) : (axis == VoxelSide.xPlus ? Quaternion.Euler(90, 0, 0) : Quaternion.Euler(0, 0, 90));
            var rotatedZb = CreateRotatedChildType("z-", qX, BaseType.name, BaseType.description, rotatedSideUnlit);
            //apply user changes if they wish them
            if(rotatedJSON != null)
            {
                // rotatedJSON entries are merged in the order x+, x-, z+, z-, so the array needs
                // at least four elements.
                var settings = new JsonMergeSettings() { PropertyNameComparison = StringComparison.Ordinal };
                unrotatedX.description.Merge(rotatedJSON[0], settings);
                rotatedX.description.Merge(rotatedJSON[1], settings);
                rotatedZ.description.Merge(rotatedJSON[2], settings);
                rotatedZb.description.Merge(rotatedJSON[3], settings);
            }

            //fix the unlit old base type as well
            var oldBase = BaseType.description;
            // The base description is the one stored in items, so these edits change the
            // registered base type.
            oldBase["isRotatable"] = true;
            oldBase["rotatablex+"] = unrotatedX.name;
            oldBase["rotatablex-"] = rotatedX.name;
            oldBase["rotatablez+"] = rotatedZ.name;
            oldBase["rotatablez-"] = rotatedZb.name;

            // sidey+ is set only when an unlit top is given; otherwise the base keeps its own.
            if(sideTopUnlit != null)
                oldBase["sidey+"] = sideTopUnlit;
            
            //add unlit blocks ASAP
            items[unrotatedX.name] = unrotatedX;
            items[rotatedX.name] = rotatedX;
            items[rotatedZ.name] = rotatedZ;
            items[rotatedZb.name] = rotatedZb;
            items[BaseType.name] = BaseType;

            // Without lit custom data only the unlit types are added; job outlines take this path.
            if (customDataLitOnly == null)
            {
                //no lit variants, no more parsing needed
                return;
            }
            if (axis != VoxelSide.yPlus)
            {
                Log.WriteWarning("customDataLitOnly not supported on non-Y-axis rotation");
                return;
            }

            // The lit base is named BaseType.name plus "lit" and starts as a copy of the already
            // rotatable base description.
            var litBaseName = BaseType.name + "lit";
            var litItemDescription = oldBase.DeepClone() as JObject;

            //let's write some lambdas!
            ItemTypeRaw RotatedTypeLit(string suffix, Quaternion rot)
            {
                // Rotates the torch offset in x and z by suffix, using the same quarter turns as
                // the lit children: offset (1, 0, 0) becomes (-1, 0, 0) for x- and (0, 0, 1) for
                // z+.
                void RotateLegacyOffset(JObject node)
                {
                    Vector3 vec = new Vector3(node.GetAsOrDefault("offsetx", 0f), node.GetAsOrDefault("offsety", 0f), node.GetAsOrDefault("offsetz", 0f));
                    switch (suffix)
                    {
                        case "x+":
                            vec = new Vector3(vec.x, vec.y, vec.z);
                            break;
                        case "x-":
                            vec = new Vector3(-vec.x, vec.y, -vec.z);
                            break;
                        case "z+":
                            vec = new Vector3(-vec.z, vec.y, vec.x);
                            break;
                        case "z-":
                            vec = new Vector3(vec.z, vec.y, -vec.x);
                            break;
                        default:
                            throw new ArgumentException();
                    }
                    node["offsetx"] = vec.x;
                    node["offsety"] = vec.y;
                    node["offsetz"] = vec.z;
                }

                // Same table for integer injection points, whose keys use capital X, Y and Z.
                void RotateInjectionPoint(JObject point)
                {
                    Vector3Int vec = new Vector3Int(point.GetAsOrDefault("offsetX", 0), point.GetAsOrDefault("offsetY", 0), point.GetAsOrDefault("offsetZ", 0));

                    switch (suffix)
                    {
                        case "x+":
                            vec = new Vector3Int(vec.x, vec.y, vec.z);
                            break;
                        case "x-":
                            vec = new Vector3Int(-vec.x, vec.y, -vec.z);
                            break;
                        case "z+":
                            vec = new Vector3Int(-vec.z, vec.y, vec.x);
                            break;
                        case "z-":
                            vec = new Vector3Int(vec.z, vec.y, -vec.x);
                            break;
                        default:
                            throw new ArgumentException();
                    }
                    point["offsetX"] = vec.x;
                    point["offsetY"] = vec.y;
                    point["offsetZ"] = vec.z;
                }
                // Built from litItemDescription as it stands at call time, which is after the
                // edits below; the child inherits from the lit base.
                var rotatedLit = CreateRotatedChildType(suffix, rot, litBaseName, litItemDescription, rotatedSideLit);

                var rotatedCustomDataLit = (JObject)customDataLitOnly.DeepClone();

                //fix offset
                if (rotatedCustomDataLit.TryGetValue("torches", out var legacy))
                {
                    // Only torches.merged is rotated, meaning its offset and each injection point;
                    // other custom data is copied unchanged.
                    if (legacy is JObject torchNode && torchNode.TryGetValue("merged", out JToken mergedToken) && mergedToken is JObject mergedNode)
                    {
                        RotateLegacyOffset(mergedNode);
                        if (mergedNode.TryGetValue("injectionPoints", out JToken arr) && arr is JArray ary)
                        {
                            foreach(var point in ary.Children())
                            {
                                RotateInjectionPoint(point as JObject);
                            }
                        }
                    }
                }

                // Set on the child itself, so it replaces the lit base's customData for this
                // rotation.
                rotatedLit.description["customData"] = rotatedCustomDataLit;

                // Blueprints treat the lit rotated type as the unlit rotated type with the same
                // suffix.
                rotatedLit.description["blueprints"] = new JObject()
                {
                    { "type", "parseAs" },
                    { "value", BaseType.name + suffix },
                    { "itemCostCount", 1 }
                };

                return rotatedLit;
            }

            //lit variants backs into: an unrotated lit variant (obligatory), rotated lit variants
            litItemDescription["parentType"] = BaseType.name;
            // The lit base rotates into its own lit children, not the unlit ones named in the
            // copied description.
            litItemDescription["rotatablex+"] = litBaseName + "x+";
            litItemDescription["rotatablex-"] = litBaseName + "x-";
            litItemDescription["rotatablez+"] = litBaseName + "z+";
            litItemDescription["rotatablez-"] = litBaseName + "z-";
            // Without a lit top the copied sidey+ is removed, so the lookup falls through to the
            // parent base type.
            if(sideTopLit != null)
                litItemDescription["sidey+"] = sideTopLit;
            else
                litItemDescription.Remove("sidey+");
            if(sideAllLit != null)
                litItemDescription["sideall"] = sideAllLit;

            var litLit = new ItemTypeRaw(litBaseName, litItemDescription);

            // Lit children use the Y rotations only; the non-Y axes returned earlier.
            var rotatedLitX = RotatedTypeLit("x+", Quaternion.identity);
            var rotatedLitX2 = RotatedTypeLit("x-", Quaternion.Euler(0, 180, 0));
            var rotatedLitZ = RotatedTypeLit("z+", Quaternion.Euler(0, 270, 0));
            var rotatedLitZ2 = RotatedTypeLit("z-", Quaternion.Euler(0, 90, 0));

            items[rotatedLitX.name] = rotatedLitX;
            items[rotatedLitX2.name] = rotatedLitX2;
            items[rotatedLitZ.name] = rotatedLitZ;
            items[rotatedLitZ2.name] = rotatedLitZ2;
            items[litLit.name] = litLit;
        }

        /// <summary>
        /// Returns a new object holding only rotated geometry: colliders, attachment boxes with
        /// their offsets, and mesh rotation, offset and scale. Everything else is left to
        /// parentType inheritance. Only keys present in parentType itself are read, not inherited
        /// ones.
        /// </summary>
        public static JObject CreateRotatedTypeJObject(JObject parentType, Quaternion typeRotation)
        {
            // Rotates both corners and rebuilds min and max per axis, because a rotation can swap
            // them. With a 180-degree turn about Y, min (-0.5, -0.5, 0) and max (0.5, 0.5, 0.5)
            // become min (-0.5, -0.5, -0.5) and max (0.5, 0.5, 0).
            void RotateBox(JObject boxNode)
            {
                var minai = boxNode["min"] as JArray;
                var maxai = boxNode["max"] as JArray;

                Vector3 axis = new Vector3(minai[0].Value<float>(), minai[1].Value<float>(), minai[2].Value<float>());
                Vector3 axis2 = new Vector3(maxai[0].Value<float>(), maxai[1].Value<float>(), maxai[2].Value<float>());

                //rotate and re-min/max
                axis = typeRotation * axis;
                axis2 = typeRotation * axis2;

                Vector3 min = new Vector3(Math.Min(axis.x, axis2.x), Math.Min(axis.y, axis2.y), Math.Min(axis.z, axis2.z));
                Vector3 max = new Vector3(Math.Max(axis.x, axis2.x), Math.Max(axis.y, axis2.y), Math.Max(axis.z, axis2.z));
                minai[0] = min.x;
                minai[1] = min.y;
                minai[2] = min.z;

                maxai[0] = max.x;
                maxai[1] = max.y;
                maxai[2] = max.z;
            }

            var newType = new JObject();
            if (parentType.TryGetValue("colliders", out JArray boxColliders))
            {
                var boxCollidersRotated = boxColliders.DeepClone() as JArray;
                newType["colliders"] = boxCollidersRotated;
                foreach (var boxNode in boxCollidersRotated.Children())
                {
                    RotateBox((JObject)boxNode);
                }
            }

            if (parentType.TryGetValue("attachmentProviders", out JArray providerBoxes))
            {
                var boxProvidersRotated = providerBoxes.DeepClone() as JArray;
                newType["attachmentProviders"] = boxProvidersRotated;
                foreach (var boxNode in boxProvidersRotated.Children())
                {
                    RotateBox((JObject)boxNode);
                }
            }

            if (parentType.TryGetValue("attachmentRequirements", out JArray requirementBoxes))
            {
                var boxRequirementsRotated = requirementBoxes.DeepClone() as JArray;
                newType["attachmentRequirements"] = boxRequirementsRotated;
                foreach (var boxNodeO in boxRequirementsRotated.Children())
                {
                    var boxNode = (JObject)boxNodeO;
                    RotateBox(boxNode);
                    var offset = boxNode["offset"] as JArray;
                    // Offsets are rotated as vectors and rounded back to integers to drop float
                    // error: a 90-degree turn about Y takes (1, 0, 0) to about (0, 0, -1).
                    Vector3 vo = new Vector3(offset[0].Value<int>(), offset[1].Value<int>(), offset[2].Value<int>());
                    vo = typeRotation * vo;
                    offset[0] = (int)Math.Round(vo.x);
                    offset[1] = (int)Math.Round(vo.y);
                    offset[2] = (int)Math.Round(vo.z);
                }
            }

            // Mesh settings are written whenever this description has a mesh key; the child still
            // inherits the mesh path itself.
            if (parentType.ContainsKey("mesh"))
            {
                Quaternion internalRotation;
                if (parentType.TryGetValue("meshRotationEuler", out JObject vec))
                {
                    Vector3 rotationEuler = Vector3.zero;
                    rotationEuler.x = vec.GetAsOrDefault("x", 0f);
                    rotationEuler.y = vec.GetAsOrDefault("y", 0f);
                    rotationEuler.z = vec.GetAsOrDefault("z", 0f);
                    internalRotation = Quaternion.Euler(rotationEuler);
                }
                else
                {
                    internalRotation = Quaternion.identity;
                }

                // The type rotation is applied after the mesh's own rotation, and the result is
                // stored as Euler angles, which Unity reports in the 0 to 360 range.
                internalRotation = typeRotation * internalRotation;

                var rot = internalRotation.eulerAngles;
                newType["meshRotationEuler"] = new JObject()
                {
                    { "x", rot.x },
                    { "y", rot.y },
                    { "z", rot.z },
                };

                // The offset is rotated by the type rotation as a position would be.
                if (parentType.TryGetValue("meshOffset", out vec))
                {
                    Vector3 offset = new Vector3();
                    offset.x = vec.GetAsOrDefault("x", 0f);
                    offset.y = vec.GetAsOrDefault("y", 0f);
                    offset.z = vec.GetAsOrDefault("z", 0f);
                    offset = typeRotation * offset;
                    newType["meshOffset"] = new JObject()
                    {
                        { "x", offset.x },
                        { "y", offset.y },
                        { "z", offset.z },
                    };
                }

                // The scale is rotated by the same rotation as a vector.
                if (parentType.TryGetValue("meshScale", out vec))
                {
                    Vector3 scale = new Vector3();
                    scale.x = vec.GetAsOrDefault("x", 1f);
                    scale.y = vec.GetAsOrDefault("y", 1f);
                    scale.z = vec.GetAsOrDefault("z", 1f);
                    scale = typeRotation * scale;
                    newType["meshScale"] = new JObject()
                    {
                        { "x", scale.x },
                        { "y", scale.y },
                        { "z", scale.z },
                    };
                }
            }

            return newType;
        }

        /// <summary>
        /// Makes a child named parentName plus suffix that inherits from parentName and holds the
        /// rotated geometry. When a front side is given, it is stored under "side" plus the suffix,
        /// for example sidex- for suffix x-.
        /// </summary>
        public static ItemTypeRaw CreateRotatedChildType(string suffix, Quaternion suffixRot, string parentName, JObject parentDescription, string solidTextureFrontSideName = null)
        {
            var newType = CreateRotatedTypeJObject(parentDescription, suffixRot);
            newType["parentType"] = parentName;
            if(solidTextureFrontSideName != null)
                newType["side" + suffix] = solidTextureFrontSideName;

            return new ItemTypeRaw(parentName + suffix, newType);
        }

        /// <summary>
        /// Registers an outline type and its four rotations with no lit variants; its colors entry
        /// maps red to colorGoal.
        /// </summary>
        public static void CreateAndRegisterJobOutlineType(Dictionary<string, ItemTypeRaw> items, string name, string colorGoal)
        {
            CreateAndRegisterRotatedBlocks(
                items,
                new ItemTypeRaw(
                    name,
                    new JObject
                    {
                        {"blueprints", new JObject{ { "type", "skip" }}},
                        {"colliders",new JArray{new JObject{
                            {"min", new JArray{-0.5f, -0.5f, -0.5f}},
                            {"max", new JArray{0.5f, -0.35f, 0.5f} },
                            {"impactsPhysics", false},
                        }}},
                        {"onRemoveAudio", "woodDeleteLight"},
                        {"needsBase", true},
                        {"isSolid", false},
                        {"onRemove", new JArray {} /* no drops */},
                        {"mesh", "gamedata/meshes/outlinedblock.ply"},
                        {"sideall", "outlinedblock"},
                        {"customData", new JObject{
                            {"renderOnlyIfSelected", "commandtool" },
                            {"colors", new JArray{new JValue(string.Format("#ff0000->{0}", colorGoal))} },
                        }}
                    }
                ), null, null, null, null, null, null, null
            );
        }
    
        /// <summary>
        /// One generateBlocks file: Data holds the JSON form and LuaScriptName the Lua form, and
        /// whichever is unused is null.
        /// </summary>
        public struct BlockGeneratePatch : IPatch
        {
            public int Index { get; }

            public JArray Data;
            public string LuaScriptName;
            
            public string FilePath;

            public BlockGeneratePatch(string filePath, int index, JArray data)
            {
                this.FilePath = filePath;
                Index = index;
                LuaScriptName = null;
                this.Data = data;
            }

            public BlockGeneratePatch(string filePath, int index, string luaScriptName)
            {
                this.FilePath = filePath;
                Index = index;
                this.LuaScriptName = luaScriptName;
                this.Data = null;
            }
        }
    }
}

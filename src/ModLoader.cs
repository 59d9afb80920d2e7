/*
 * Finds mods through their modInfo.json files, loads their assemblies and adds each static
 * [ModCallback] method and each IModCallbackConsumer implementation to a typed callback list per
 * event. LoadMods registers everything and then sorts each list once; Invoke reads only the sorted
 * array, so all registration has to come before Sort. Each list orders its callbacks by
 * DependsOn/ProvidesFor names, then by priority, and Invoke logs a callback that throws and goes
 * on with the next one. LoadFiles later passes each mod's listed JSON files to handlers registered
 * per file type, and AsyncPatchLoader gathers patches loaded in tasks and applies them in index
 * order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using ModLoaderInterfaces;
using Newtonsoft.Json.Linq;
using Welremex;
using Banner = BlockEntities.Implementations.BannerTracker.Banner;
using IJob = Jobs.IJob;
using IMonster = Monsters.IMonster;
using JobTracker = Jobs.AreaJobTracker;
using NetworkMenu = NetworkUI.NetworkMenu;
using NPCBase = NPC.NPCBase;
using Player = Players.Player;
using Vector3 = UnityEngine.Vector3;

/// <summary>
/// Finds the mods' callbacks and runs them in order.
/// </summary>
public static class ModLoader
{
    /// <summary>
    /// Static callbacks are routed by this value's name through reflection
    /// (attribute.Type.ToString() looked up as a field of Callbacks). A value with no field of the
    /// same name is logged and its callback dropped.
    /// </summary>
    public enum EModCallbackType
    {
        AddItemTypes,
        AfterAddingBaseTypes,
        AfterItemTypesDefined,
        AfterModsLoaded,
        AfterNetworkSetup,
        AfterSelectedWorld,
        AfterWorldLoad,
        OnActiveColonyChanges,
        OnAddResearchables,
        OnApplicationFocus,
        OnApplicationPause,
        OnAssemblyLoaded,
        OnAutoSaveWorld,
        OnChangedBlock,
        OnConstructBannerClickedUI,
        OnConstructBannerPlacementUI,
        OnConstructColonyManageJobsUI,
        OnConstructColonyOwnerManagementUI,
        OnConstructColonyRecruitmentUI,
        OnConstructColonySettingsUI,
        OnConstructColonyStartSettingsUI,
        OnConstructCommandTool,
        OnConstructDiplomacyUI,
        OnConstructInventoryManageColonyUI,
        OnConstructNPCContextMenu,
        OnConstructOutpostStartSettingsUI,
        OnConstructPointUpgradesMenu,
        OnConstructTooltipUI,
        OnCreatedAreaJob,
        OnCreatedColony,
        OnCreatedColonyGroup,
        OnEndMainthread,
        OnEndReadOnly,
        OnFixedUpdate,
        OnGatherAvailableBlueprints,
        OnGatherGroupStatisticsData,
        OnGatherMonsterParsers,
        OnGatherStatisticsData,
        OnGenerateNPCName,
        OnInventorySelectionChanged,
        OnItemTypeRegistered,
        OnLateUpdate,
        OnLoadingPlayer,
        OnLoadWorldMisc,
        OnMonsterDied,
        OnMonsterHit,
        OnMonsterSpawned,
        OnNPCCraftedRecipe,
        OnNPCDied,
        OnNPCGathered,
        OnNPCHit,
        OnNPCJobChanged,
        OnPlayerChangedNetworkUIStorage,
        OnPlayerClicked,
        OnPlayerConnectedEarly,
        OnPlayerConnectedLate,
        OnPlayerDeath,
        OnPlayerDisconnected,
        OnPlayerHit,
        OnPlayerMoved,
        OnPlayerMoved2,
        OnPlayerPushedNetworkUIButton,
        OnPlayerRespawn,
        OnPlayerSelectedTypePopup,
        OnPlayerSelectedTypePopupCancel,
        OnQuit,
        OnRecalculateSanctifiedPointCapacity,
        OnRecalculateThreatLevel,
        OnSaveWorldMisc,
        OnSavingPlayer,
        OnSendAreaHighlights,
        OnSendingStatisticsData,
        OnShouldKeepChunkLoaded,
        OnStartReadOnly,
        OnTryChangeBlock,
        OnUpdate,
        OnUpdateEnd,
        OnUpdateStart,
    }

    /// <summary>
    /// Marks a class whose static [ModCallback] methods are registered.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ModManagerAttribute : Attribute { }

    /// <summary>
    /// AllowMultiple lets one static method register for several callback types; each attribute is
    /// registered separately, with its own name and priority.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class ModCallbackAttribute : Attribute
    {
        /// <summary>
        /// Null only after the name-only constructor. Register rejects that on a static method,
        /// because only an interface implementation can take its type from the interface.
        /// </summary>
        public EModCallbackType? Type;
        /// <summary>
        /// The name other callbacks of the same type refer to in DependsOn and ProvidesFor. Entries
        /// that share a name are all bound by a constraint on that name.
        /// </summary>
        public string Name;
        /// <summary>
        /// Among the callbacks whose ordering constraints are met, the lowest value runs first, so
        /// negative values run earlier than the default 0.
        /// </summary>
        public float Priority;

        public ModCallbackAttribute(EModCallbackType type, string name, float priority = 0f)
        {
            Type = type;
            Name = name;
            Priority = priority;
        }

        /// <summary>
        /// For an interface method: the type comes from the interface.
        /// </summary>
        public ModCallbackAttribute(string name, float priority = 0f)
        {
            Name = name;
            Priority = priority;
        }
    }

    /// <summary>
    /// Runs this callback after the named one of the same type.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class ModCallbackDependsOnAttribute : Attribute
    {
        public string Name;

        public ModCallbackDependsOnAttribute(string name)
        {
            Name = name;
        }
    }

    /// <summary>
    /// Runs this callback before the named one of the same type.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class ModCallbackProvidesForAttribute : Attribute
    {
        public string Name;

        public ModCallbackProvidesForAttribute(string name)
        {
            Name = name;
        }
    }

    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Class, AllowMultiple = true)]
    public class ModDocumentationAttribute : Attribute
    {
        public string Description;

        public ModDocumentationAttribute(string description)
        {
            Description = description;
        }
    }

    /// <summary>
    /// The name, priority and ordering constraints of one registered callback.
    /// </summary>
    public class ModCallbackDescription
    {
        public string Name;
        public float Priority;
        /// <summary>
        /// Names that match no callback in the same list are ignored by Sort, because it only
        /// compares entries against each other.
        /// </summary>
        public List<string> DependsOn = new List<string>();
        public List<string> ProvidesFor = new List<string>();

        public ModCallbackDescription(string name)
        {
            Name = name;
        }
    }

    /// <summary>
    /// The callbacks of one type, run in the order Sort settles.
    /// </summary>
    public abstract class CallbackList
    {
        readonly List<(Delegate callback, ModCallbackDescription description)> entries = new List<(Delegate, ModCallbackDescription)>();
        /// <summary>
        /// Empty until Sort runs. Invoke walks only this array, so a callback added after the last
        /// Sort is not run.
        /// </summary>
        protected Delegate[] Ordered = Array.Empty<Delegate>();

        /// <summary>
        /// The Action shape a registered method must have. CreateDelegate throws ArgumentException
        /// on a mismatch, and the string-based Register catches and logs it.
        /// </summary>
        internal abstract Type DelegateType { get; }

        protected void Add(Delegate callback, ModCallbackDescription description)
        {
            entries.Add((callback, description));
        }

        internal void Add(MethodInfo method, object target, ModCallbackDescription description)
        {
            // target is null for a static method and the consumer instance for an interface
            // implementation.
            Add(method.CreateDelegate(DelegateType, target), description);
        }

        /// <summary>
        /// Orders by DependsOn/ProvidesFor first; among the callbacks free to run, the lowest priority goes first.
        /// </summary>
        public void Sort()
        {
            // This is a topological sort. The pair loop builds an edge i→j for each pair where i
            // must run before j, and waitsOn[j] counts the predecessors j still has. The loop is
            // O(n²) in the number of callbacks.
            int count = entries.Count;
            var runsBefore = new List<int>[count];
            int[] waitsOn = new int[count];
            for (int i = 0; i < count; i++)
            {
                runsBefore[i] = new List<int>();
            }
            for (int i = 0; i < count; i++)
            {
                for (int j = 0; j < count; j++)
                {
                    if (i == j)
                        continue;
                    ModCallbackDescription a = entries[i].description, b = entries[j].description;
                    // a runs before b when b depends on a or a provides for b
                    if (b.DependsOn.Contains(a.Name) || a.ProvidesFor.Contains(b.Name))
                    {
                        // Example: A with priority 5 provides for B with priority 1. This gives
                        // runsBefore[A] = {B} and waitsOn[B] = 1, so only A is free in the first
                        // round and runs first despite its higher priority. B runs once A releases
                        // it.
                        runsBefore[i].Add(j);
                        waitsOn[j]++;
                    }
                }
            }
            var ordered = new Delegate[count];
            bool[] done = new bool[count];
            // Each round places exactly one entry, so every callback appears once in ordered. A
            // tie in priority goes to the entry registered first, since only a strictly lower
            // priority replaces best.
            for (int n = 0; n < count; n++)
            {
                int next = Lowest(done, waitsOn, true);
                // When no entry is free, all remaining ones sit in a cycle or wait on one. The
                // loop breaks it by taking the lowest-priority remaining entry whatever its waits,
                // so sorting always finishes.
                if (next < 0)
                {
                    next = Lowest(done, waitsOn, false);
                    Log.WriteError("Callback {0} is part of a dependency cycle; running it anyway", entries[next].description.Name);
                }
                done[next] = true;
                ordered[n] = entries[next].callback;
                // Each edge is released once, when its source is placed; a successor becomes free
                // when its count reaches zero.
                foreach (int j in runsBefore[next])
                {
                    waitsOn[j]--;
                }
            }
            Ordered = ordered;
        }

        /// <summary>
        /// A linear scan. With onlyFree false it ignores waits, which is used only to break cycles.
        /// It returns -1 only when no entry that is not yet placed qualifies.
        /// </summary>
        int Lowest(bool[] done, int[] waitsOn, bool onlyFree)
        {
            int best = -1;
            for (int i = 0; i < done.Length; i++)
            {
                if (!done[i] && (!onlyFree || waitsOn[i] <= 0) && (best < 0 || entries[i].description.Priority < entries[best].description.Priority))
                    best = i;
            }
            return best;
        }

        /// <summary>
        /// Logs the failing method's declaring type and name. Invoke then carries on with the
        /// remaining callbacks.
        /// </summary>
        protected static void Failed(Delegate callback, Exception e)
        {
            Log.WriteException("Callback " + callback.Method.DeclaringType + "." + callback.Method.Name + " failed:", e);
        }
    }

    /// <summary>
    /// The callback list for events without arguments. Every element of Ordered is an Action,
    /// because Add created each delegate from DelegateType.
    /// </summary>
    public class Callback : CallbackList
    {
        internal override Type DelegateType => typeof(Action);

        public void AddCallback(Action callback, ModCallbackDescription description) => Add(callback, description);

        public void Invoke()
        {
            foreach (Action callback in Ordered)
            {
                try { callback(); }
                catch (Exception e) { Failed(callback, e); }
            }
        }
    }

    /// <summary>
    /// The same arguments go to every callback in order, so a reference-type argument changed by
    /// one callback is seen changed by the later ones.
    /// </summary>
    public class Callback<T1> : CallbackList
    {
        internal override Type DelegateType => typeof(Action<T1>);

        public void AddCallback(Action<T1> callback, ModCallbackDescription description) => Add(callback, description);

        public void Invoke(T1 a)
        {
            foreach (Action<T1> callback in Ordered)
            {
                try { callback(a); }
                catch (Exception e) { Failed(callback, e); }
            }
        }
    }

    public class Callback<T1, T2> : CallbackList
    {
        internal override Type DelegateType => typeof(Action<T1, T2>);

        public void AddCallback(Action<T1, T2> callback, ModCallbackDescription description) => Add(callback, description);

        public void Invoke(T1 a, T2 b)
        {
            foreach (Action<T1, T2> callback in Ordered)
            {
                try { callback(a, b); }
                catch (Exception e) { Failed(callback, e); }
            }
        }
    }

    public class Callback<T1, T2, T3> : CallbackList
    {
        internal override Type DelegateType => typeof(Action<T1, T2, T3>);

        public void AddCallback(Action<T1, T2, T3> callback, ModCallbackDescription description) => Add(callback, description);

        public void Invoke(T1 a, T2 b, T3 c)
        {
            foreach (Action<T1, T2, T3> callback in Ordered)
            {
                try { callback(a, b, c); }
                catch (Exception e) { Failed(callback, e); }
            }
        }
    }

    /// <summary>
    /// One list per callback type, each named as its EModCallbackType value and its IOn*/IAfter* interface.
    /// </summary>
    public static class Callbacks
    {
        /// <summary>
        /// Field names are the lookup keys. Static callbacks are found by their EModCallbackType
        /// name, and consumers by their interface name without its first character, e.g. an
        /// interface named IOnQuit maps to OnQuit. LoadMods casts every public field here to
        /// CallbackList, so each public field must be one.
        /// </summary>
        public static readonly Callback<Dictionary<string, ItemTypesServer.ItemTypeRaw>> AddItemTypes = new();
        public static readonly Callback<Dictionary<string, ItemTypesServer.ItemTypeRaw>> AfterAddingBaseTypes = new();
        public static readonly Callback AfterItemTypesDefined = new();
        public static readonly Callback<List<ModDescription>> AfterModsLoaded = new();
        public static readonly Callback AfterNetworkSetup = new();
        public static readonly Callback AfterSelectedWorld = new();
        public static readonly Callback AfterWorldLoad = new();
        public static readonly Callback<Player, Colony, Colony> OnActiveColonyChanges = new();
        public static readonly Callback OnAddResearchables = new();
        public static readonly Callback<bool> OnApplicationFocus = new();
        public static readonly Callback<bool> OnApplicationPause = new();
        public static readonly Callback<string> OnAssemblyLoaded = new();
        public static readonly Callback OnAutoSaveWorld = new();
        public static readonly Callback<OnTryChangeBlockData> OnChangedBlock = new();
        public static readonly Callback<Player, NetworkMenu, Banner> OnConstructBannerClickedUI = new();
        public static readonly Callback<Player, NetworkMenu> OnConstructBannerPlacementUI = new();
        public static readonly Callback<Player, NetworkMenu, Colony> OnConstructColonyManageJobsUI = new();
        public static readonly Callback<Player, NetworkMenu> OnConstructColonyOwnerManagementUI = new();
        public static readonly Callback<Player, JObject, List<NetworkUI.IItem>> OnConstructColonyRecruitmentUI = new();
        public static readonly Callback<Player, JObject, List<NetworkUI.IItem>> OnConstructColonySettingsUI = new();
        public static readonly Callback<Player, NetworkMenu> OnConstructColonyStartSettingsUI = new();
        public static readonly Callback<Player, NetworkMenu, string> OnConstructCommandTool = new();
        public static readonly Callback<Player, NetworkMenu, Colony> OnConstructDiplomacyUI = new();
        public static readonly Callback<Player, NetworkMenu, (NetworkUI.Items.Table, NetworkUI.Items.Table)> OnConstructInventoryManageColonyUI = new();
        public static readonly Callback<Player, NetworkMenu, NPCBase> OnConstructNPCContextMenu = new();
        public static readonly Callback<Player, NetworkMenu> OnConstructOutpostStartSettingsUI = new();
        public static readonly Callback<Player, NetworkMenu> OnConstructPointUpgradesMenu = new();
        public static readonly Callback<Player, NetworkUI.ConstructTooltipUIData> OnConstructTooltipUI = new();
        public static readonly Callback<Player, Jobs.IAreaJob> OnCreatedAreaJob = new();
        public static readonly Callback<Colony> OnCreatedColony = new();
        public static readonly Callback<ColonyGroup> OnCreatedColonyGroup = new();
        public static readonly Callback OnEndMainthread = new();
        public static readonly Callback OnEndReadOnly = new();
        public static readonly Callback OnFixedUpdate = new();
        public static readonly Callback<Player, Colony, List<Blueprints.Blueprint>> OnGatherAvailableBlueprints = new();
        public static readonly Callback<ColonyGroup, int, int> OnGatherGroupStatisticsData = new();
        public static readonly Callback<Dictionary<NPC.NPCType, Func<Saving.WorldDB.MonsterData, IMonster>>> OnGatherMonsterParsers = new();
        public static readonly Callback<Colony, int, int> OnGatherStatisticsData = new();
        public static readonly Callback<NPC.NPCNames.NamingContext> OnGenerateNPCName = new();
        public static readonly Callback<Inventory.InventorySelectionContext> OnInventorySelectionChanged = new();
        public static readonly Callback<ItemTypes.ItemType> OnItemTypeRegistered = new();
        public static readonly Callback OnLateUpdate = new();
        public static readonly Callback<JObject, Player> OnLoadingPlayer = new();
        public static readonly Callback<JObject> OnLoadWorldMisc = new();
        public static readonly Callback<IMonster> OnMonsterDied = new();
        public static readonly Callback<IMonster, OnHitData> OnMonsterHit = new();
        public static readonly Callback<IMonster> OnMonsterSpawned = new();
        public static readonly Callback<IJob, Recipes.Recipe, List<Recipes.RecipeResult>> OnNPCCraftedRecipe = new();
        public static readonly Callback<NPCBase> OnNPCDied = new();
        public static readonly Callback<IJob, Vector3Int, List<ItemTypes.ItemTypeDrops>> OnNPCGathered = new();
        public static readonly Callback<NPCBase, OnHitData> OnNPCHit = new();
        public static readonly Callback<(NPCBase, IJob, IJob)> OnNPCJobChanged = new();
        public static readonly Callback<(Player, JObject, string)> OnPlayerChangedNetworkUIStorage = new();
        public static readonly Callback<Player, Shared.PlayerClickedData> OnPlayerClicked = new();
        public static readonly Callback<Player> OnPlayerConnectedEarly = new();
        public static readonly Callback<Player> OnPlayerConnectedLate = new();
        public static readonly Callback<Player> OnPlayerDeath = new();
        public static readonly Callback<Player> OnPlayerDisconnected = new();
        public static readonly Callback<Player, OnHitData> OnPlayerHit = new();
        public static readonly Callback<Player, Vector3> OnPlayerMoved = new();
        public static readonly Callback<Player, Vector3, Vector3> OnPlayerMoved2 = new();
        public static readonly Callback<NetworkUI.ButtonPressCallbackData> OnPlayerPushedNetworkUIButton = new();
        public static readonly Callback<Player> OnPlayerRespawn = new();
        public static readonly Callback<Player, ushort, JObject> OnPlayerSelectedTypePopup = new();
        public static readonly Callback<Player, JObject> OnPlayerSelectedTypePopupCancel = new();
        public static readonly Callback OnQuit = new();
        public static readonly Callback<ColonyGroup.SanctifiedPointCapacityData> OnRecalculateSanctifiedPointCapacity = new();
        public static readonly Callback<ColonyGroup> OnRecalculateThreatLevel = new();
        public static readonly Callback<JObject> OnSaveWorldMisc = new();
        public static readonly Callback<JObject, Player> OnSavingPlayer = new();
        public static readonly Callback<Player, List<JobTracker.AreaHighlight>, List<ushort>> OnSendAreaHighlights = new();
        public static readonly Callback<Statistics.StatisticsManager> OnSendingStatisticsData = new();
        public static readonly Callback<ChunkUpdating.KeepChunkLoadedData> OnShouldKeepChunkLoaded = new();
        public static readonly Callback OnStartReadOnly = new();
        public static readonly Callback<OnTryChangeBlockData> OnTryChangeBlock = new();
        public static readonly Callback OnUpdate = new();
        public static readonly Callback OnUpdateEnd = new();
        public static readonly Callback OnUpdateStart = new();
    }

    /// <summary>
    /// A loaded mod; the server itself is the first, with its own assembly.
    /// </summary>
    public class ModDescription
    {
        public string Name;
        public Assembly Assembly;
        /// <summary>
        /// Empty for a mod without an assembly. After a partial load failure it holds the types
        /// that loaded and null entries for the rest, which Register skips.
        /// </summary>
        public Type[] LoadedAssemblyTypes = Type.EmptyTypes;

        /// <summary>
        /// LoadMods raises OnAssemblyLoaded only for mods where this is true.
        /// </summary>
        public bool HasAssembly => Assembly != null;

        public ModDescription(string name, Assembly assembly)
        {
            Name = name;
            Assembly = assembly;
            if (assembly == null)
                return;
            try
            {
                // GetTypes throws ReflectionTypeLoadException when any type of the assembly cannot
                // be loaded.
                LoadedAssemblyTypes = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                // the types that failed to load are null entries
                LoadedAssemblyTypes = e.Types;
            }
        }
    }

    /// <summary>
    /// A gamedata/mods/*/modInfo.json file: an array of mod descriptions.
    /// </summary>
    public static class ModInfoJSONContent
    {
        /// <summary>
        /// dllpath, jsonFiles [{fileType, relativePath, ...}] and luaFiles [{id, relativePath}] are relative to the mod's folder.
        /// </summary>
        public class ModDescription
        {
            public string name;
            public string version;
            public string dllpath;
            /// <summary>
            /// jsonFiles and luaFiles stay null when modInfo.json leaves them out; LoadMods and
            /// LoadFiles treat null as an empty list.
            /// </summary>
            public List<JObject> jsonFiles;
            public List<JObject> luaFiles;
        }
    }

    /// <summary>
    /// The mods found, in load order, as the world loads them.
    /// </summary>
    public class ModLoadingState
    {
        /// <summary>
        /// A mod's position here is its load index, passed to JSON file handlers and used as its
        /// lua files' SortIndex. The server entry is not in this list, so a mod's index here is one
        /// less than its index in LoadedMods.
        /// </summary>
        public List<(ModInfoFile file, ModInfoJSONContent.ModDescription mod)> ModDescriptions = new List<(ModInfoFile, ModInfoJSONContent.ModDescription)>();

        public class ModInfoFile
        {
            public string Path;
            public Steamworks.PublishedFileId_t ModID = Steamworks.PublishedFileId_t.Invalid;
        }
    }

    /// <summary>
    /// Order: the server's own assembly first, then mods by ordinal folder name and by their order
    /// within each modInfo.json.
    /// </summary>
    public static List<ModDescription> LoadedMods = new List<ModDescription>();
    /// <summary>
    /// One instance per consumer class. The same instance is the target of all its interface
    /// callbacks and is what TryGetCallbackImplementationInstance returns.
    /// </summary>
    static readonly List<IModCallbackConsumer> consumers = new List<IModCallbackConsumer>();
    /// <summary>
    /// Keyed by a listed file's fileType. Registering the same key again replaces the earlier
    /// handler.
    /// </summary>
    static readonly Dictionary<string, Action<string, int, JObject>> jsonFileHandlers = new Dictionary<string, Action<string, int, JObject>>();

    /// <summary>
    /// Finds the mods in gamedata/mods/*/modInfo.json, loads their assemblies and registers the callbacks of the
    /// server's and the mods' assemblies; then OnAssemblyLoaded per assembly, the mods' lua files and AfterModsLoaded.
    /// </summary>
    public static ModLoadingState LoadMods()
    {
        var state = new ModLoadingState();
        var luaFiles = new List<LuaScripting.LoadLuaFileContext>();
        // Added first, so its callbacks register before any mod's and win ties in priority,
        // because Lowest keeps the earliest entry on a tie.
        LoadedMods.Add(new ModDescription("server", typeof(ModLoader).Assembly));
        string[] folders = Directory.Exists("gamedata/mods") ? Directory.GetDirectories("gamedata/mods") : Array.Empty<string>();
        // An ordinal sort makes load order independent of how the file system lists folders and of
        // culture; e.g. "B" comes before "a".
        Array.Sort(folders, StringComparer.Ordinal);
        foreach (string folder in folders)
        {
            var file = new ModLoadingState.ModInfoFile { Path = Path.Combine(folder, "modInfo.json") };
            if (!File.Exists(file.Path))
                continue;
            // One modInfo.json may describe several mods, and all of them resolve their relative
            // paths against the same folder.
            foreach (ModInfoJSONContent.ModDescription mod in JSONHelper.Deserialize<List<ModInfoJSONContent.ModDescription>>(file.Path))
            {
                Log.Write("Loading mod {0} {1}", mod.name, mod.version);
                foreach (JObject lua in mod.luaFiles ?? new List<JObject>())
                {
                    // SortIndex is read before this mod is added, so it equals the mod's index in
                    // state.ModDescriptions; the first mod's lua files get 0.
                    luaFiles.Add(new LuaScripting.LoadLuaFileContext { ID = lua.Value<string>("id"), SortIndex = state.ModDescriptions.Count, FilePath = Path.Combine(folder, lua.Value<string>("relativePath")) });
                }
                state.ModDescriptions.Add((file, mod));
                // A mod without dllpath gets no assembly. Assembly.LoadFrom throws on a missing or
                // unloadable file, and nothing here catches that.
                LoadedMods.Add(new ModDescription(mod.name, mod.dllpath == null ? null : Assembly.LoadFrom(Path.GetFullPath(Path.Combine(folder, mod.dllpath)))));
            }
        }
        // Registration starts only after every listed assembly is loaded.
        foreach (ModDescription mod in LoadedMods)
        {
            Register(mod.LoadedAssemblyTypes);
        }
        // Sort runs once per list, after all registration and before any Invoke here, so
        // OnAssemblyLoaded and AfterModsLoaded already run in their final order.
        foreach (FieldInfo field in typeof(Callbacks).GetFields())
        {
            ((CallbackList)field.GetValue(null)).Sort();
        }
        // Each assembly's file location is passed on, the server's first.
        foreach (ModDescription mod in LoadedMods)
        {
            if (mod.HasAssembly)
                Callbacks.OnAssemblyLoaded.Invoke(mod.Assembly.Location);
        }
        // Lua files are handed over only after every callback is registered and sorted, and
        // AfterModsLoaded follows them.
        ServerManager.LuaManager.ParseModInfoJSON(luaFiles);
        Callbacks.AfterModsLoaded.Invoke(LoadedMods);
        return state;
    }

    static void Register(Type[] types)
    {
        foreach (Type type in types)
        {
            // Null entries come from a partial assembly load (see ModDescription).
            if (type == null)
                continue;
            // Only classes that carry [ModManager] themselves (inherit false) have their static
            // methods scanned, and DeclaredOnly leaves out static methods of base classes.
            if (type.IsDefined(typeof(ModManagerAttribute), false))
            {
                foreach (MethodInfo method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    foreach (ModCallbackAttribute attribute in method.GetCustomAttributes<ModCallbackAttribute>())
                    {
                        // A static method can only be routed by an explicit callback type; one
                        // without it is logged and dropped.
                        if (attribute.Type.HasValue)
                            Register(attribute.Type.Value.ToString(), method, null, attribute.Name, attribute.Priority);
                        else
                            Log.WriteError("{0}.{1}: a static [ModCallback] needs its callback type", type, method.Name);
                    }
                }
            }
            // This test is independent of the [ModManager] scan above, so a class can register
            // both ways. Interfaces, abstract classes and open generic types are never
            // instantiated.
            if (!type.IsClass || type.IsAbstract || type.ContainsGenericParameters || !typeof(IModCallbackConsumer).IsAssignableFrom(type))
                continue;
            IModCallbackConsumer instance;
            try
            {
                // nonPublic true allows a private parameterless constructor. A type without one,
                // or whose constructor throws, is logged and skipped.
                instance = (IModCallbackConsumer)Activator.CreateInstance(type, true);
            }
            catch (Exception e)
            {
                Log.WriteException("Could not create callback consumer " + type + ":", e);
                continue;
            }
            consumers.Add(instance);
            // Every interface that extends IModCallbackConsumer counts as one callback;
            // IModCallbackConsumer itself is skipped.
            foreach (Type callbackInterface in type.GetInterfaces())
            {
                if (callbackInterface == typeof(IModCallbackConsumer) || !typeof(IModCallbackConsumer).IsAssignableFrom(callbackInterface))
                    continue;
                // Only the implementation of the interface's first method is registered; any other
                // method of the interface gets no callback.
                MethodInfo implementation = type.GetInterfaceMap(callbackInterface).TargetMethods[0];
                ModCallbackAttribute attribute = implementation.GetCustomAttribute<ModCallbackAttribute>();
                // Without [ModCallback] on the implementation, the name defaults to the class's
                // full name with priority 0. E.g. class Mods.Foo implementing IOnQuit registers on
                // Callbacks.OnQuit under the name "Mods.Foo".
                Register(callbackInterface.Name.Substring(1), implementation, instance, attribute?.Name ?? type.FullName, attribute?.Priority ?? 0f);
            }
        }
    }

    static void Register(string callbackName, MethodInfo method, object target, string name, float priority)
    {
        // GetField matches case-sensitively and only public fields, so a name with no such field
        // yields null.
        var list = (CallbackList)typeof(Callbacks).GetField(callbackName)?.GetValue(null);
        if (list == null)
        {
            Log.WriteError("{0}.{1}: there is no callback {2}", method.DeclaringType, method.Name, callbackName);
            return;
        }
        // Ordering attributes are read from the method itself, not from its class or interface.
        var description = new ModCallbackDescription(name) { Priority = priority };
        description.DependsOn.AddRange(method.GetCustomAttributes<ModCallbackDependsOnAttribute>().Select(a => a.Name));
        description.ProvidesFor.AddRange(method.GetCustomAttributes<ModCallbackProvidesForAttribute>().Select(a => a.Name));
        try
        {
            // A method whose signature does not fit the list's delegate type is logged and
            // skipped; the other callbacks are unaffected.
            list.Add(method, target, description);
        }
        catch (ArgumentException e)
        {
            Log.WriteException(string.Format("{0}.{1} does not fit callback {2}:", method.DeclaringType, method.Name, callbackName), e);
        }
    }

    /// <summary>
    /// The instance the mod loader made of a callback consumer class T.
    /// </summary>
    public static bool TryGetCallbackImplementationInstance<T>(out T instance)
    {
        // Searches in registration order and returns the first consumer assignable to T, so T may
        // also be a base class or an interface.
        foreach (IModCallbackConsumer consumer in consumers)
        {
            if (consumer is T found)
            {
                instance = found;
                return true;
            }
        }
        instance = default;
        return false;
    }

    /// <summary>
    /// The handler runs for each file a mod lists under this fileType, with the file's path, the mod's load index and
    /// the mod info entry.
    /// </summary>
    public static void RegisterJSONFileHandler(string key, Action<string, int, JObject> handler)
    {
        // Handlers must be registered before LoadFiles runs; after that, a file whose type has no
        // handler only gets a warning.
        jsonFileHandlers[key] = handler;
    }

    /// <summary>
    /// Runs the JSON file handlers over the mods' listed files.
    /// </summary>
    public static void LoadFiles(ModLoadingState state)
    {
        // Mods are walked in load order and each mod's files in listed order, so a handler sees
        // earlier mods' files first.
        for (int index = 0; index < state.ModDescriptions.Count; index++)
        {
            (ModLoadingState.ModInfoFile file, ModInfoJSONContent.ModDescription mod) = state.ModDescriptions[index];
            foreach (JObject node in mod.jsonFiles ?? new List<JObject>())
            {
                string fileType = node.Value<string>("fileType");
                // A missing relativePath resolves to the mod's folder itself.
                string path = Path.Combine(Path.GetDirectoryName(file.Path), node.Value<string>("relativePath") ?? "");
                // A missing fileType is looked up as the empty string.
                if (!jsonFileHandlers.TryGetValue(fileType ?? "", out Action<string, int, JObject> handler))
                {
                    Log.WriteWarning("Mod {0}: no handler for file type {1} ({2})", mod.name, fileType, path);
                    continue;
                }
                // A failing file is logged and loading goes on with the next file and mod.
                try
                {
                    handler(path, index, node);
                }
                catch (Exception e)
                {
                    Log.WriteException("Mod " + mod.name + ": loading " + path + " failed:", e);
                }
            }
        }
    }

    public interface IPatch
    {
        /// <summary>
        /// The default sort key of AsyncPatchLoader. Patches with equal indexes keep their adding
        /// order, because OrderBy is a stable sort.
        /// </summary>
        int Index { get; }
    }

    /// <summary>
    /// Collects patches, loading files off the main thread; Consume applies them in Index order (or the given order).
    /// </summary>
    public class AsyncPatchLoader<T> where T : IPatch
    {
        /// <summary>
        /// Tasks are kept in adding order. Synchronous patches are wrapped in completed tasks so
        /// that Consume handles both kinds alike.
        /// </summary>
        readonly List<Task<IEnumerable<T>>> loads = new List<Task<IEnumerable<T>>>();
        readonly Func<IEnumerable<T>, IEnumerable<T>> order;

        public AsyncPatchLoader(Func<IEnumerable<T>, IEnumerable<T>> order = null)
        {
            this.order = order ?? (patches => patches.OrderBy(patch => patch.Index));
        }

        public void AddPatch(T patch) => loads.Add(Task.FromResult<IEnumerable<T>>(new T[] { patch }));

        public void AddPatch(IEnumerable<T> patches) => loads.Add(Task.FromResult(patches));

        /// <summary>
        /// Task.Run runs load on the thread pool, and any exception it throws surfaces only when
        /// Consume reads the result.
        /// </summary>
        public void AddPatchAsync(Func<T> load) => loads.Add(Task.Run(() => (IEnumerable<T>)new T[] { load() }));

        public void AddPatchAsync(Func<IEnumerable<T>> load) => loads.Add(Task.Run(load));

        /// <summary>
        /// Consume waits on each task in turn through Result.
        /// </summary>
        public void Consume(Action<T> apply)
        {
            var patches = new List<T>();
            foreach (Task<IEnumerable<T>> load in loads)
            {
                try
                {
                    // A null result counts as no patches, and null patches are filtered out.
                    patches.AddRange((load.Result ?? Enumerable.Empty<T>()).Where(patch => patch != null));
                }
                catch (Exception e)
                {
                    // Result wraps a task's exception in an AggregateException; GetBaseException
                    // unwraps it. Only that task's patches are lost, the others still apply.
                    Log.WriteException("Loading a patch failed:", e.GetBaseException());
                }
            }
            // Cleared before applying, so each patch is consumed once. An exception thrown by
            // apply is not caught here and stops the remaining patches.
            loads.Clear();
            foreach (T patch in order(patches))
            {
                apply(patch);
            }
        }
    }

    /// <summary>
    /// A requested block change that OnTryChangeBlock callbacks may cancel, consume or rewrite.
    /// </summary>
    public class OnTryChangeBlockData
    {
        /// <summary>
        /// The delegate passed to the pool gives PlayerClickedData back to its own pool and nulls
        /// the field.
        /// </summary>
        public static readonly ThreadedObjectPool<OnTryChangeBlockData> ObjectPool = new ThreadedObjectPool<OnTryChangeBlockData>(null, 4, data =>
        {
            if (data.PlayerClickedData != null)
                Shared.PlayerClickedData.PoolReturn(data.PlayerClickedData);
            data.PlayerClickedData = null;
        });

        public enum ECallbackOrigin
        {
            Client,
            Server,
            Script,
        }

        public enum ECallbackState
        {
            Default,
            /// <summary>
            /// NoChange and NothingDone are aliases of Default, all 0, so a comparison cannot tell
            /// them apart.
            /// </summary>
            NoChange = Default,
            NothingDone = Default,
            Cancelled,
            CallbackConsumed,
        }

        public ItemTypes.ItemType TypeOld;
        public ItemTypes.ItemType TypeNew;
        public Vector3Int Position;
        public BlockChangeRequestOrigin RequestOrigin;
        public ECallbackOrigin CallbackOrigin;
        public ECallbackState CallbackState;
        public EServerChangeBlockResult CallbackConsumedResult;
        public Shared.PlayerClickedData PlayerClickedData;
        /// <summary>
        /// The list object is reused across pooled uses; ResetToClient empties it rather than
        /// making a new one.
        /// </summary>
        public List<InventoryItem> InventoryItemResults = new List<InventoryItem>();

        /// <summary>
        /// A change whose new type has index 0 is not a placement, i.e. it removes the block.
        /// </summary>
        public bool IsPlacement() => TypeNew.ItemIndex != 0;

        /// <summary>
        /// Reads a client's ChangeBlock request: var Vector3Int position, var ushort old type, var ushort new type, PlayerClickedData.
        /// </summary>
        public void ResetToClient(ByteReader reader, Player player)
        {
            // Every field is set again, so nothing carries over from the instance's previous use.
            // The reads must keep the wire order: position, old type, new type, then click data.
            InventoryItemResults.Clear();
            Position = reader.ReadVariableVector3Int();
            TypeOld = ItemTypes.GetType(reader.ReadVariableUShort());
            TypeNew = ItemTypes.GetType(reader.ReadVariableUShort());
            PlayerClickedData = Shared.PlayerClickedData.PoolGet(reader);
            RequestOrigin = player;
            CallbackOrigin = ECallbackOrigin.Client;
            CallbackState = ECallbackState.Default;
            CallbackConsumedResult = EServerChangeBlockResult.None;
        }
    }

    /// <summary>
    /// A hit on a player, NPC or monster; callbacks may change ResultDamage and HitForce.
    /// </summary>
    public class OnHitData
    {
        /// <summary>
        /// This cleanup clears only HitSourceObject. Damage values, source type and force keep
        /// their old values until the next user sets them.
        /// </summary>
        public static readonly ThreadedObjectPool<OnHitData> ObjectPool = new ThreadedObjectPool<OnHitData>(null, 4, data => data.HitSourceObject = null);

        public enum EHitSourceType
        {
            None,
            Melee,
            FallDamage,
            Explosive,
            Misc,
            Monster,
            MonsterHit,
            MonsterReturnAttack,
            NPC,
            PlayerClick,
            PlayerProjectile,
            Trap,
            Traps,
        }

        public float HitDamage;
        public float ResultDamage;
        public EHitSourceType HitSourceType;
        public object HitSourceObject;
        public Vector3? HitForce;
    }
}

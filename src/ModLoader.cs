using System;

/// <summary>
/// Finds the mods' callbacks and runs them in order.
/// </summary>
public static class ModLoader
{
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

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class ModCallbackAttribute : Attribute
    {
        public EModCallbackType? Type;
        public string Name;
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
}

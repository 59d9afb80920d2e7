/*
 * Contract for a levelled colony upgrade: it gives its level count and key, localized text for a
 * player, the cost for a given number of unlocked levels, and applies a level to a colony, with a
 * flag for whether this happens during loading.
 */
namespace Assets.ColonyPointUpgrades
{
    public interface IUpgrade
    {
        int LevelCount { get; }
        string UniqueKey { get; }

        void GetLocalizedValues(
            Players.Player player,
            ColonyGroup colony,
            int unlockedLevelCount,
            out string upgradeName,
            out string currentResults,
            out string nextResults);

        long GetUpgradeCost(int unlockedLevels);

        void ApplyLevel(ColonyGroup colony, int unlockedLevels, bool isLoading);

        bool AppliesToColony(ColonyGroup colony);
    }
}

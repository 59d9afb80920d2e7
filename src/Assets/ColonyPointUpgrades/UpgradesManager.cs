namespace Assets.ColonyPointUpgrades
{
    /// <summary>
    /// The colony point upgrades (ServerManager.UpgradeManager; no member is used yet).
    /// </summary>
    public class UpgradesManager
    {
    }
}

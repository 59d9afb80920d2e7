/*
 * Mod callback run with the player and job when an area job is created.
 */
using Jobs;
using static Players;

namespace ModLoaderInterfaces
{
    public interface IOnCreatedAreaJob : IModCallbackConsumer
    {
        void OnCreatedAreaJob(Player player, IAreaJob job);
    }
}

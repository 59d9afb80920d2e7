using Recipes;

namespace ModLoaderInterfaces
{
    /// <summary>
    /// Implement this if you'd would like to add data to the group statistics
    /// </summary>
    public interface IOnGatherGroupStatisticsData : IModCallbackConsumer
    {
        /// <summary>
        /// This is called when the resulting colony UInts do not fit the positive int or the server is requested
        /// to gather statistics data, which happens every Config.AMOUNT_AUTO_SAVES_BETWEEN_SENDING_STATISTICS
        /// and is sent to the statistics listeners (currently only the mod analytics http logger)
        /// </summary>
        /// <param name="colonyGroup">The colonygroup</param>
        /// <param name="timePeriodIndex">Time period index in (60/<see cref="Config.TIME_PERIOD_COUNT_SAMPLE_STATISTICS"/>), i.e. 5s if sample is 12/min</param>
        /// <param name="millisecondsPerSample">
        /// The amount of milliseconds passed since the last time this was provided in ms. Only really useful for items
        /// or other timings that do not tie neatly into the <see cref="Config.AMOUNT_AUTO_SAVES_BETWEEN_SENDING_STATISTICS"/> that is in-game minutes
        /// </param>
        void OnGatherGroupStatisticsData(ColonyGroup colonyGroup, int timePeriodIndex, int millisecondsPerSample);
    }
}

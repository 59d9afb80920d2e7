using Recipes;

namespace ModLoaderInterfaces
{
    /// <summary>
    /// Implemend this if you'd like to execute code when the application is paused or resumed
    /// </summary>
    public interface IOnApplicationPause : IModCallbackConsumer
    {
        /// <summary>
        /// This is called when the application changes pause state
        /// </summary>
        /// <param  name="state">
        /// True if the app is paused, false if it is resumed
        /// </param>
        void OnApplicationPause(bool state);
    }
}

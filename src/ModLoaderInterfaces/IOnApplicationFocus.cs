using Recipes;

namespace ModLoaderInterfaces
{
    /// <summary>
    /// Implemend this if you'd like to execute code when the application loses or gains focus
    /// </summary>
    public interface IOnApplicationFocus : IModCallbackConsumer
    {
        /// <summary>
        /// This is called when the application changes focus
        /// </summary>
        /// <param  name="state">
        /// True if the app gains focus, false if it looses focus
        /// </param>
        void OnApplicationFocus(bool state);
    }
}

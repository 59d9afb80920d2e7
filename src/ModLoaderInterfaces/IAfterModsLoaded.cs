using static ModLoader;
using System.Collections.Generic;

namespace ModLoaderInterfaces
{
    /// <summary>
    /// Implement this if you'd like to be informed when all mods are loaded
    /// </summary>
    public interface IAfterModsLoaded : IModCallbackConsumer
    {
        /// <summary>
        /// This is called after LoadMods is called on all <see cref="IModCallbackConsumer"/>
        /// </summary>
        void AfterModsLoaded(List<ModLoader.ModDescription> mods);
    }
}

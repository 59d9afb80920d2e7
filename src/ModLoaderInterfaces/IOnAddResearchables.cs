using Welremex;
using Recipes;

namespace ModLoaderInterfaces
{
    /// <summary>Implement this if you'd like to add Researchables.</summary>
    public interface IOnAddResearchables : IModCallbackConsumer
    {
        /// <summary>
        /// Takes no arguments, so nothing is handed to the implementation to add to.
        /// </summary>
        void OnAddResearchables();
    }
}

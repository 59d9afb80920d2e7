using Welremex;
using Recipes;

namespace ModLoaderInterfaces {
    /// <summary>Implement this if you'd like to know when a colony group was created.</summary>
    public interface IOnCreatedColonyGroup : IModCallbackConsumer {

        /// <summary>
        /// The parameter is named colony but is typed ColonyGroup.
        /// </summary>
        void OnCreatedColonyGroup(ColonyGroup colony);
    }
}

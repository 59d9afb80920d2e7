using static ItemTypesServer;
using System.Collections.Generic;

namespace ModLoaderInterfaces
{
    /// <summary>
    /// Implement this if you would like to add an itemtype from script
    /// </summary>
    public interface IAddItemTypes : IModCallbackConsumer
    {
        /// <summary>
        /// This is called to add itemTypes
        /// </summary>
        void AddItemTypes(Dictionary<string, ItemTypeRaw> types);
    }
}

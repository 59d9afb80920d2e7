/*
 * Mod callback given the raw item type dictionary after the base types are added.
 */
using static ItemTypesServer;
using System.Collections.Generic;

namespace ModLoaderInterfaces
{
    public interface IAfterAddingBaseTypes : IModCallbackConsumer
    {
        void AfterAddingBaseTypes(Dictionary<string, ItemTypeRaw> types);
    }
}

using System;
using Jobs.Implementations.Construction.Iterators;
using Welremex;

namespace Jobs
{
    // The command tool: top-down clicks and the construction menu's choices.
    public static class CommandToolManager
    {
        public static void OnReceiveTopDownRequest(Players.Player player, ByteReader data)
        {
            throw new NotImplementedException("handle a top-down command tool click: read the clicked position and open or apply the command tool menu for it");
        }

        public static class ConstructionMenuHelper
        {
            // The construction menu that picks a shape is not built yet, so areas are full boxes.
            public static EShape GetShape(Players.Player player)
            {
                return EShape.FullBox;
            }
        }
    }
}

using UnityEngine;

namespace ModLoaderInterfaces
{
    /// <summary>Called when a player moved, with the old standing and camera positions.</summary>
    public interface IOnPlayerMoved2 : IModCallbackConsumer
    {
        void OnPlayerMoved2(Players.Player player, Vector3 oldStandingPosition, Vector3 oldCameraPosition);
    }
}

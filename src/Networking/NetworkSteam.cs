/*
 * Implements INetwork with Steamworks types but connects nobody. The constructor only logs a
 * warning naming the requested network type, TryGetMessage always reports None, and Send,
 * Disconnect and Close do nothing. A caller polling for messages therefore gets none, and data
 * sent to any player is dropped.
 */
using System.Collections.Generic;
using Shared.Options;
using Steamworks;
using Welremex;

namespace Networking
{
    // Steam transport. Steam is not available here: it never connects, receives or sends.
    public class NetworkSteam : INetwork
    {
        public enum EConnectingState
        {
            Connecting,
            Authenticated,
        }

        public struct SteamConnectionHandle
        {
            /// <summary>
            /// Always returns false with a default status, so a status must not be read without
            /// checking the result.
            /// </summary>
            public bool TryGetConnectionRealTimeStatus(out SteamNetConnectionRealTimeStatus_t status)
            {
                status = default;
                return false;
            }
        }

        public class PlayerConnectionState
        {
            public CSteamID SteamID;
            public EConnectingState state;
            public bool HasTCPConnection;
            public SteamConnectionHandle SteamConnection;
        }

        public readonly List<PlayerConnectionState> ConnectionStates = new List<PlayerConnectionState>();

        public NetworkSteam(EServerNetworkType type)
        {
            Log.WriteWarning("Steam networking ({0}) is not available; no connections will be made", type);
        }

        public EMessageResult TryGetMessage(out Players.Player player, out ByteBuilder data)
        {
            player = null;
            data = null;
            // None tells the poller there are no more messages now, which is true on every call
            // here.
            return EMessageResult.None;
        }

        public void Send(byte[] data, int length, Players.Player player, bool bypassMeta)
        {
        }

        public void OnUpdate()
        {
        }

        public void Disconnect(Players.PlayerID id)
        {
        }

        public void Close()
        {
        }
    }
}

// Stands in for Steam's networking types: plain data; with Steam absent an identity holds no address or account.
namespace Steamworks
{
    public struct HSteamNetConnection
    {
        public uint m_HSteamNetConnection;
    }

    public struct SteamNetworkingMicroseconds
    {
        public long m_SteamNetworkingMicroseconds;
    }

    public enum ESteamNetworkingIdentityType
    {
        k_ESteamNetworkingIdentityType_IPAddress = 1,
        k_ESteamNetworkingIdentityType_SteamID = 16,
    }

    public struct SteamNetworkingIPAddr
    {
        public uint GetIPv4() => 0;
    }

    public struct SteamNetworkingIdentity
    {
        public ESteamNetworkingIdentityType m_eType;

        public SteamNetworkingIPAddr GetIPAddr() => default;
        /// <summary>
        /// Always 0 here; Steam gives 0 only for an identity that holds no SteamID.
        /// </summary>
        public ulong GetSteamID64() => 0;
    }

    public struct SteamNetConnectionRealTimeStatus_t
    {
        public int m_nPing;
        public float m_flConnectionQualityLocal;
        public float m_flConnectionQualityRemote;
        public float m_flOutBytesPerSec;
        public float m_flInBytesPerSec;
        public int m_nSendRateBytesPerSecond;
        public int m_cbPendingReliable;
        public int m_cbSentUnackedReliable;
        public SteamNetworkingMicroseconds m_usecQueueTime;
    }
}

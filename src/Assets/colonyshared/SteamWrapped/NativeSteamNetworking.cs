/*
 * Blittable mirrors of Steam networking identity and message structs, so message memory can be
 * read through pointers. The message struct embeds the identity and holds raw data and function
 * pointers.
 */
using System;
using System.Runtime.InteropServices;
using Steamworks;

namespace Assets.colonyshared.SteamWrapped
{
    /// <summary>
    /// Pack = 1 with Size = 136 reserves the identity's full size, although only the type and size
    /// fields are declared.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential, Pack = 1, Size = 136)]
    public struct NativeSteamNetworkingIdentity
    {
        public ESteamNetworkingIdentityType m_eType;
        private int m_cbSize;

        public const int k_cchMaxString = 128;
        public const int k_cchMaxGenericString = 32;
        public const int k_cchMaxXboxPairwiseID = 33;
        public const int k_cbMaxGenericBytes = 32;
    }

    [Serializable]
    public struct NativeSteamNetworkingMessage_t
    {
        public unsafe void* m_pData;
        public int m_cbSize;
        public HSteamNetConnection m_conn;
        public NativeSteamNetworkingIdentity m_identityPeer;
        public long m_nConnUserData;
        private SteamNetworkingMicroseconds m_usecTimeReceived;
        private long m_nMessageNumber;
        /// <summary>
        /// These function pointers take the message's own pointer, one to free its data and one to
        /// release the message.
        /// </summary>
        private unsafe delegate*<NativeSteamNetworkingMessage_t*, void> m_pfnFreeData;
        private unsafe delegate*<NativeSteamNetworkingMessage_t*, void> m_pfnRelease;
        private int m_nChannel;
        private int m_nFlags;
        private long m_nUserData;
    }
}

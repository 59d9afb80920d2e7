namespace Shared.Networking
{
    // Byte and packet counters of the transports since start or the last Reset.
    public static class NetworkStatistics
    {
        public static long BytesReceived;
        public static long BytesSent;
        public static long PacketsSent;
        public static long PreparedPacketSize;
        public static long PreparedPacketCount;

        public static void Reset()
        {
            BytesReceived = BytesSent = PacketsSent = PreparedPacketSize = PreparedPacketCount = 0;
        }
    }
}

// Stands in for Steam's workshop file ID: plain data.
namespace Steamworks
{
    public struct PublishedFileId_t
    {
        public static readonly PublishedFileId_t Invalid = new PublishedFileId_t(ulong.MaxValue);

        public ulong m_PublishedFileId;

        public PublishedFileId_t(ulong value)
        {
            m_PublishedFileId = value;
        }

        public static bool operator ==(PublishedFileId_t a, PublishedFileId_t b) => a.m_PublishedFileId == b.m_PublishedFileId;
        public static bool operator !=(PublishedFileId_t a, PublishedFileId_t b) => a.m_PublishedFileId != b.m_PublishedFileId;
        public override bool Equals(object obj) => obj is PublishedFileId_t other && this == other;
        public override int GetHashCode() => m_PublishedFileId.GetHashCode();
    }
}

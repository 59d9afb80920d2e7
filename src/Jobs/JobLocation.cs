/*
 * Job position, and whether an NPC may stand offset from it.
 */
namespace Jobs
{
    public struct JobLocation
    {
        public Welremex.Vector3Int Location;
        public bool AllowStandingAtOffset;
    }
}

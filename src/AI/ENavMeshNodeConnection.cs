/*
 * Bit flags for a navigation node's links to its neighbours: three bits (Down, Forward, Up) for
 * each of the four straight directions plus one bit per diagonal, filling all sixteen bits of the
 * ushort.
 */
namespace AI
{
    [System.Flags]
    public enum ENavMeshNodeConnection : ushort
    {
        None = 0,

        LeftDown = 1 << 0,
        LeftForward = 1 << 1,
        LeftUp = 1 << 2,
        /// <summary>
        /// The MaskAny values let one AND test whether any of a direction's three links is set.
        /// </summary>
        LeftMaskAny = LeftDown | LeftForward | LeftUp,

        RightDown = 1 << 3,
        RightForward = 1 << 4,
        RightUp = 1 << 5,
        RightMaskAny = RightDown | RightForward | RightUp,

        ForwardDown = 1 << 6,
        ForwardForward = 1 << 7,
        ForwardUp = 1 << 8,
        ForwardMaskAny = ForwardDown | ForwardForward | ForwardUp,

        BackDown = 1 << 9,
        BackForward = 1 << 10,
        BackUp = 1 << 11,
        BackMaskAny = BackDown | BackForward | BackUp,

        DiagonalForwardRight = 1 << 12,
        /// <summary>
        /// Each diagonal's Dependencies value joins the two straight Forward links on either side
        /// of it, e.g. DiagonalForwardRight pairs ForwardForward and RightForward.
        /// </summary>
        DiagonalForwardRightDependencies = ForwardForward | RightForward,
        DiagonalForwardLeft = 1 << 13,
        DiagonalForwardLeftDependencies = ForwardForward | LeftForward,
        DiagonalBackRight = 1 << 14,
        DiagonalBackRightDependencies = BackForward | RightForward,
        DiagonalBackLeft = 1 << 15,
        DiagonalBackLeftDependencies = BackForward | LeftForward,
    }
}

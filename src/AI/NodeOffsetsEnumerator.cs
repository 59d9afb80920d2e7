/*
 * Walks the set bits of a connection mask one at a time, lowest bit first, and turns each bit into
 * the one-block step offset it stands for. Each MoveNext finds the lowest set bit, clears it from
 * the stored mask and returns that bit's offset, so the mask is used up as enumeration goes on.
 * Because this is a struct, a copy advances independently of the original. The offsets reverse
 * NavWorld.TryTranslateToEnum, so feeding one back through it gives the same connection. The
 * second overload also reports which bit it consumed.
 */
using Welremex;
using Unity.Mathematics;

namespace AI
{
    public struct NodeOffsetsEnumerator
    {
        /// <summary>
        /// Holds the bits not yet returned; the mask loses one bit on every call that finds one,
        /// and reaching zero ends enumeration.
        /// </summary>
        private ENavMeshNodeConnection nodeConnections;

        /// <summary>
        /// Takes a copy of the mask, so the caller's value is left unchanged as enumeration
        /// consumes bits.
        /// </summary>
        public NodeOffsetsEnumerator(ENavMeshNodeConnection nodeConnections)
        {
            this.nodeConnections = nodeConnections;
        }

        /// <summary>
        /// Once no bits remain, returns false and leaves result at default.
        /// </summary>
        public bool MoveNext(out Vector3Byte result)
        {
            // nodeConnections contains no 1 bits
            if (nodeConnections == 0)
            {
                result = default;
                return false;
            }

            // tzcnt gives the index of the lowest set bit; for a mask of 0b1010 it is 1, so
            // singleBit is 0b10.
            int index = math.tzcnt((uint)nodeConnections);
            ENavMeshNodeConnection singleBit = (ENavMeshNodeConnection)(ushort)(1 << index);
            // x & (x - 1) clears the lowest set bit: 0b1010 becomes 0b1000, so the next call finds
            // index 3.
            nodeConnections &= (ENavMeshNodeConnection)((ushort)nodeConnections & ((ushort)nodeConnections - 1));

            // Offsets are (x, y, z), with y as the vertical component, matching the Up and Down
            // cases; every diagonal connection is level.
            switch (singleBit)
            {
                case ENavMeshNodeConnection.LeftDown:
                    result = new Vector3Byte(-1, -1, 0);
                    return true;

                case ENavMeshNodeConnection.LeftForward:
                    result = new Vector3Byte(-1, 0, 0);
                    return true;

                case ENavMeshNodeConnection.LeftUp:
                    result = new Vector3Byte(-1, 1, 0);
                    return true;

                case ENavMeshNodeConnection.RightDown:
                    result = new Vector3Byte(1, -1, 0);
                    return true;

                case ENavMeshNodeConnection.RightForward:
                    result = new Vector3Byte(1, 0, 0);
                    return true;

                case ENavMeshNodeConnection.RightUp:
                    result = new Vector3Byte(1, 1, 0);
                    return true;


                case ENavMeshNodeConnection.ForwardDown:
                    result = new Vector3Byte(0, -1, 1);
                    return true;

                case ENavMeshNodeConnection.ForwardForward:
                    result = new Vector3Byte(0, 0, 1);
                    return true;

                case ENavMeshNodeConnection.ForwardUp:
                    result = new Vector3Byte(0, 1, 1);
                    return true;

                case ENavMeshNodeConnection.BackDown:
                    result = new Vector3Byte(0, -1, -1);
                    return true;

                case ENavMeshNodeConnection.BackForward:
                    result = new Vector3Byte(0, 0, -1);
                    return true;

                case ENavMeshNodeConnection.BackUp:
                    result = new Vector3Byte(0, 1, -1);
                    return true;

                case ENavMeshNodeConnection.DiagonalForwardRight:
                    result = new Vector3Byte(1, 0, 1);
                    return true;

                case ENavMeshNodeConnection.DiagonalForwardLeft:
                    result = new Vector3Byte(-1, 0, 1);
                    return true;

                case ENavMeshNodeConnection.DiagonalBackRight:
                    result = new Vector3Byte(1, 0, -1);
                    return true;

                case ENavMeshNodeConnection.DiagonalBackLeft:
                    result = new Vector3Byte(-1, 0, -1);
                    return true;
            }

            // A bit that matches none of the named connections returns false here, after it has
            // already been cleared from the mask, even if higher bits remain.
            result = default;
            return false;
        }

        public bool MoveNext(out Vector3Byte result, out ENavMeshNodeConnection connection)
        {
            // nodeConnections contains no 1 bits
            if (nodeConnections == 0)
            {
                result = default;
                // An exhausted mask reports None as the connection.
                connection = ENavMeshNodeConnection.None;
                return false;
            }

            // Uses the same lowest-bit search as the first overload, with the mask narrowed to 16
            // bits before the count.
            int index = math.tzcnt((int)(ushort)nodeConnections);
            ENavMeshNodeConnection singleBit = (ENavMeshNodeConnection)(ushort)(1 << index);
            
            // The single bit is reported before the mask changes, so callers can tell which
            // connection produced the offset.
            connection = singleBit;
            
            nodeConnections &= (ENavMeshNodeConnection)((ushort)nodeConnections & ((ushort)nodeConnections - 1));

            switch (singleBit)
            {
                case ENavMeshNodeConnection.LeftDown:
                    result = new Vector3Byte(-1, -1, 0);
                    return true;

                case ENavMeshNodeConnection.LeftForward:
                    result = new Vector3Byte(-1, 0, 0);
                    return true;

                case ENavMeshNodeConnection.LeftUp:
                    result = new Vector3Byte(-1, 1, 0);
                    return true;

                case ENavMeshNodeConnection.RightDown:
                    result = new Vector3Byte(1, -1, 0);
                    return true;

                case ENavMeshNodeConnection.RightForward:
                    result = new Vector3Byte(1, 0, 0);
                    return true;

                case ENavMeshNodeConnection.RightUp:
                    result = new Vector3Byte(1, 1, 0);
                    return true;


                case ENavMeshNodeConnection.ForwardDown:
                    result = new Vector3Byte(0, -1, 1);
                    return true;

                case ENavMeshNodeConnection.ForwardForward:
                    result = new Vector3Byte(0, 0, 1);
                    return true;

                case ENavMeshNodeConnection.ForwardUp:
                    result = new Vector3Byte(0, 1, 1);
                    return true;

                case ENavMeshNodeConnection.BackDown:
                    result = new Vector3Byte(0, -1, -1);
                    return true;

                case ENavMeshNodeConnection.BackForward:
                    result = new Vector3Byte(0, 0, -1);
                    return true;

                case ENavMeshNodeConnection.BackUp:
                    result = new Vector3Byte(0, 1, -1);
                    return true;

                case ENavMeshNodeConnection.DiagonalForwardRight:
                    result = new Vector3Byte(1, 0, 1);
                    return true;

                case ENavMeshNodeConnection.DiagonalForwardLeft:
                    result = new Vector3Byte(-1, 0, 1);
                    return true;

                case ENavMeshNodeConnection.DiagonalBackRight:
                    result = new Vector3Byte(1, 0, -1);
                    return true;

                case ENavMeshNodeConnection.DiagonalBackLeft:
                    result = new Vector3Byte(-1, 0, -1);
                    return true;
            }

            // An unmatched bit still comes back through connection, while result is default and
            // the call returns false.
            result = default;
            return false;
        }
    }
}

/*
 * Wraps an int so blueprint handles compare and hash by that value alone.
 */
using System;

namespace Blueprints
{
    // Handle of a stored blueprint.
    public struct BlueprintID : IEquatable<BlueprintID>
    {
        public int Value;

        public BlueprintID(int value)
        {
            Value = value;
        }

        public bool Equals(BlueprintID other) => Value == other.Value;

        public override bool Equals(object obj) => obj is BlueprintID other && Equals(other);

        /// <summary>
        /// The hash is the raw value, so equal IDs always hash alike.
        /// </summary>
        public override int GetHashCode() => Value;
    }
}

/*
 * Hands out NPC ids from a shared counter with atomic increments, so the first id is 1 and 0 stays
 * invalid; Reserve lifts the counter to ids read from saves.
 */
using System;
using System.Threading;

namespace NPC
{
    // Unique id of an NPC or monster; 0 is invalid.
    public struct NPCID : IEquatable<NPCID>
    {
        static int lastID;

        public int id;

        public NPCID(int id)
        {
            this.id = id;
        }

        public bool IsValid { get { return id > 0; } }

        public static NPCID GenerateID()
        {
            return new NPCID(Interlocked.Increment(ref lastID));
        }

        // Keeps generated ids above an id that was loaded.
        internal static void Reserve(int loaded)
        {
            // Raises lastID to loaded only when it is lower, retrying if another thread changed it
            // in between; with lastID at 40, Reserve(50) makes the next GenerateID return 51.
            int cur;
            while ((cur = Volatile.Read(ref lastID)) < loaded && Interlocked.CompareExchange(ref lastID, loaded, cur) != cur) { }
        }

        public bool Equals(NPCID other) { return id == other.id; }
        public override bool Equals(object obj) { return obj is NPCID other && other.id == id; }
        public override int GetHashCode() { return id; }
        public static bool operator ==(NPCID a, NPCID b) { return a.id == b.id; }
        public static bool operator !=(NPCID a, NPCID b) { return a.id != b.id; }
        public override string ToString() { return id.ToString(); }
    }
}

namespace NPC
{
    // Movement speed of an NPC (blocks per second) and a multiplier on it.
    public struct NPCSpeed
    {
        public float Multiplier;
        public float Speed;

        public NPCSpeed(float speed) : this(1f, speed) { }

        public NPCSpeed(float multiplier, float speed)
        {
            Multiplier = multiplier;
            Speed = speed;
        }
    }
}

namespace Jobs
{
    // Settings shapes of the guard jobs (GuardJobSettingData).
    public class GuardJobSettings
    {
        public enum EGuardSleepType : byte
        {
            Day,
            Night
        }

        // Damage dealt again over time after a hit: count ticks, one every interval seconds.
        public struct DamageTickData
        {
            public int count;
            public float interval;
        }
    }
}

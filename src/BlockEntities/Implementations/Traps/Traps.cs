/*
 * Settings for a trap block: which monsters it targets, which way it fires, damage, speed, force
 * and freeze effects, reload time and audio, ammo, block types for its loaded, partial and empty
 * states, and its ranges.
 */
namespace BlockEntities.Implementations.Traps
{
    public enum ETrapFilter : ushort { Any, Unslowed, Atleast1000hp }
    /// <summary>
    /// Up and Down plus four sideways styles, one for each signed X or Z direction.
    /// </summary>
    public enum ETrapStyle : ushort
    {
        Up,
        Down,
        SidewaysXP,
        SidewaysXN,
        SidewaysZP,
        SidewaysZN
    }

    public struct TrapConfig
    {
        public float ReloadTimeSeconds;
        public float Damage;
        public float HitSpeedMultiplier;
        public float HitForce;
        public float FreezeTime;

        public AudioManager.AudioClipIndex ShootAudio;

        public ETrapStyle Style;
        public ETrapFilter Filter;

        public ushort AmmoMax;
        public ushort AmmoType;

        public ushort TrapLoadedType;
        public ushort TrapPartialType;
        public ushort TrapEmptyType;

        public ushort Range;
        public ushort RangeExplosive;
        public bool ExplosiveFriendlyFire;
        public string TrapName;
    }
}

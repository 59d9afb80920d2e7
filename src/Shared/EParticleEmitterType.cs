namespace Shared
{
    // Kinds of particle emitter the client can show.
    public enum EParticleEmitterType
    {
        Fuse,
    }
}

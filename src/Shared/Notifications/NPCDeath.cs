namespace Shared.Notifications
{
    // Why an NPC died, for the colony's death notification.
    public static class NPCDeath
    {
        public enum EReason : byte
        {
            Misc,
            Player,
            NPC,
            Monster,
            Trap,
            Starving,
            Fired
        }
    }
}

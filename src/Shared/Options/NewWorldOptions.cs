namespace Shared.Options
{
    /// <summary>
    /// What the start asks for when it makes a new world.
    /// </summary>
    public class NewWorldOptions
    {
        public string WorldName;
        public string Seed;
        public string DifficultyKey;
    }
}

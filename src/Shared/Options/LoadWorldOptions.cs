/*
 * Carries only the name of the world to load.
 */
namespace Shared.Options
{
    public class LoadWorldOptions
    {
        public string WorldName;
    }
}

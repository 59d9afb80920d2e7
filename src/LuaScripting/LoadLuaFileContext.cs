namespace LuaScripting
{
    // A lua file a mod lists: its script ID, load order and path.
    public class LoadLuaFileContext
    {
        public string ID;
        public int SortIndex;
        public string FilePath;
    }
}

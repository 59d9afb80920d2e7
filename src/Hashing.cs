/// <summary>
/// Stable string hashes (the same on every run, unlike string.GetHashCode).
/// </summary>
public static class Hashing
{
    public static int HashToSeed(string text)
    {
        // FNV-1a over the UTF-16 code units
        uint hash = 2166136261;
        foreach (char c in text ?? "")
        {
            hash = (hash ^ c) * 16777619;
        }
        return (int)hash;
    }
}

// Stand-in for the game: the game's fixed string hash. Every name-to-hash step (ZDO keys,
// prefab hashes, RPC method hashes) goes through this one function, so a hash is the same in every
// process and every run.
public static class StringExtensionMethods
{
    // 32-bit FNV-1a over the UTF-16 code units of the string.
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint h = 2166136261u;
            if (str != null)
            {
                foreach (char c in str)
                {
                    h ^= (byte)c;
                    h *= 16777619u;
                    h ^= (byte)(c >> 8);
                    h *= 16777619u;
                }
            }
            return (int)h;
        }
    }
}

// Stand-in for the game: World, a save world - its name and seed.
public class World
{
    public string m_name;
    public string m_seedName;
    public int m_seed;

    public World(string name, string seedName)
    {
        m_name = name;
        m_seedName = seedName ?? "";
        m_seed = m_seedName.GetStableHashCode();
    }
}

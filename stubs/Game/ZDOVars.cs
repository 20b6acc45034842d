// Stand-in for the game: ZDOVars, the hashes of the ZDO keys the game's own code shares.
public static class ZDOVars
{
    // A creature guarding a point: whether it patrols, and the point.
    public static readonly int s_patrol = "patrol".GetStableHashCode();
    public static readonly int s_patrolPoint = "patrolPoint".GetStableHashCode();
    // The prefix (as a number) of the per-player "fought this creature" keys on a creature's ZDO:
    // s_attackers.ToString() + player name.
    public static readonly int s_attackers = "attackers".GetStableHashCode();
}

// Stand-in for the game: Vector2i, a pair of ints (an inventory slot, a sector). A value
// with equality, so it keys dictionaries.
using System;

public struct Vector2i : IEquatable<Vector2i>
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public bool Equals(Vector2i other)
    {
        return x == other.x && y == other.y;
    }

    public override bool Equals(object obj)
    {
        return obj is Vector2i && Equals((Vector2i)obj);
    }

    public override int GetHashCode()
    {
        return x * 73856093 ^ y * 19349663;
    }

    public static bool operator ==(Vector2i a, Vector2i b)
    {
        return a.Equals(b);
    }

    public static bool operator !=(Vector2i a, Vector2i b)
    {
        return !a.Equals(b);
    }
}

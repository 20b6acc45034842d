// Stand-in for the game: Vector2s, a pair of shorts (a zone coordinate). A value with
// equality, so it keys dictionaries.
using System;

public struct Vector2s : IEquatable<Vector2s>
{
    public short x;
    public short y;

    public Vector2s(int x, int y)
    {
        this.x = (short)x;
        this.y = (short)y;
    }

    public bool Equals(Vector2s other)
    {
        return x == other.x && y == other.y;
    }

    public override bool Equals(object obj)
    {
        return obj is Vector2s && Equals((Vector2s)obj);
    }

    public override int GetHashCode()
    {
        return (x << 16) ^ (ushort)y;
    }
}

// Stand-in for 7 Days to Die's Vector3i and Vector2i (the real game cannot be had here); only what src/ uses.
using System;
using UnityEngine;

public struct Vector3i : IEquatable<Vector3i>
{
    public int x;
    public int y;
    public int z;

    public static readonly Vector3i zero = new Vector3i(0, 0, 0);
    public static readonly Vector3i up = new Vector3i(0, 1, 0);

    public Vector3i(int _x, int _y, int _z)
    {
        x = _x;
        y = _y;
        z = _z;
    }

    public Vector3 ToVector3() => new Vector3(x, y, z);

    public static Vector3i operator +(Vector3i a, Vector3i b) => new Vector3i(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3i operator -(Vector3i a, Vector3i b) => new Vector3i(a.x - b.x, a.y - b.y, a.z - b.z);
    public static bool operator ==(Vector3i a, Vector3i b) => a.x == b.x && a.y == b.y && a.z == b.z;
    public static bool operator !=(Vector3i a, Vector3i b) => !(a == b);

    public bool Equals(Vector3i other) => this == other;
    public override bool Equals(object obj) => obj is Vector3i v && this == v;
    public override int GetHashCode() => HashCode.Combine(x, y, z);
    public override string ToString() => "(" + x + ", " + y + ", " + z + ")";
}

public struct Vector2i : IEquatable<Vector2i>
{
    public int x;
    public int y;

    public Vector2i(int _x, int _y)
    {
        x = _x;
        y = _y;
    }

    public static bool operator ==(Vector2i a, Vector2i b) => a.x == b.x && a.y == b.y;
    public static bool operator !=(Vector2i a, Vector2i b) => !(a == b);

    public bool Equals(Vector2i other) => this == other;
    public override bool Equals(object obj) => obj is Vector2i v && this == v;
    public override int GetHashCode() => HashCode.Combine(x, y);
    public override string ToString() => "(" + x + ", " + y + ")";
}

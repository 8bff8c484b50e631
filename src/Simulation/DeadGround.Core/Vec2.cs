namespace DeadGround.Core;

/// <summary>A point or direction on the arena floor, in world units.</summary>
public readonly struct Vec2 : IEquatable<Vec2>
{
    public static readonly Vec2 Zero = new(0f, 0f);
    public static readonly Vec2 Right = new(1f, 0f);

    public Vec2(float x, float y)
    {
        X = x;
        Y = y;
    }

    public float X { get; }
    public float Y { get; }

    public float LengthSquared => (X * X) + (Y * Y);

    public static Vec2 operator +(Vec2 a, Vec2 b) => new(a.X + b.X, a.Y + b.Y);
    public static Vec2 operator -(Vec2 a, Vec2 b) => new(a.X - b.X, a.Y - b.Y);
    public static Vec2 operator -(Vec2 a) => new(-a.X, -a.Y);
    public static Vec2 operator *(Vec2 a, float scale) => new(a.X * scale, a.Y * scale);
    public static Vec2 operator /(Vec2 a, float divisor) => new(a.X / divisor, a.Y / divisor);
    public static bool operator ==(Vec2 a, Vec2 b) => a.Equals(b);
    public static bool operator !=(Vec2 a, Vec2 b) => !a.Equals(b);

    /// <summary>The unit vector along this one; a zero vector stays zero.</summary>
    public Vec2 Normalized() => Normalized(Zero);

    /// <summary>The unit vector along this one, or <paramref name="fallback"/> when this one has no direction.</summary>
    public Vec2 Normalized(Vec2 fallback)
    {
        var lengthSquared = LengthSquared;
        if (lengthSquared <= 0f)
        {
            return fallback;
        }
        return this / MathF.Sqrt(lengthSquared);
    }

    /// <summary>This vector, shortened to <paramref name="max"/> when it is longer.</summary>
    public Vec2 LimitLength(float max)
    {
        var lengthSquared = LengthSquared;
        if (lengthSquared <= max * max)
        {
            return this;
        }
        return this * (max / MathF.Sqrt(lengthSquared));
    }

    public Vec2 Rotated(float radians)
    {
        var cos = MathF.Cos(radians);
        var sin = MathF.Sin(radians);
        return new Vec2((X * cos) - (Y * sin), (X * sin) + (Y * cos));
    }

    public float DistanceSquaredTo(Vec2 other) => (this - other).LengthSquared;

    public static Vec2 FromAngle(float radians) => new(MathF.Cos(radians), MathF.Sin(radians));

    public static Vec2 Lerp(Vec2 a, Vec2 b, float t) => a + ((b - a) * t);

    public bool Equals(Vec2 other) => X == other.X && Y == other.Y;

    public override bool Equals(object? obj) => obj is Vec2 other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(X, Y);

    public override string ToString() => $"({X}, {Y})";
}

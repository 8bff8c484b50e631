namespace DeadGround.Core;

public static class Geometry
{
    /// <summary>The squared distance from a point to the segment a–b; to a itself when the segment has no length.</summary>
    public static float DistanceSquaredToSegment(Vec2 point, Vec2 a, Vec2 b) =>
        point.DistanceSquaredTo(ClosestOnSegment(point, a, b));

    /// <summary>The point of the segment a–b nearest to <paramref name="point"/>.</summary>
    public static Vec2 ClosestOnSegment(Vec2 point, Vec2 a, Vec2 b)
    {
        var along = b - a;
        var lengthSquared = along.LengthSquared;
        if (lengthSquared <= 0f)
        {
            return a;
        }
        var t = Math.Clamp((((point.X - a.X) * along.X) + ((point.Y - a.Y) * along.Y)) / lengthSquared, 0f, 1f);
        return a + (along * t);
    }
}

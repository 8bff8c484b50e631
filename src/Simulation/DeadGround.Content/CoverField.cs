using DeadGround.Core;

namespace DeadGround.Content;

/// <summary>
/// One arena's cover as flat arrays, each block a segment with a radius (a disc when the segment has
/// no length): what stops the player, the enemies and the shots.
/// </summary>
public sealed class CoverField
{
    /// <summary>How near a body must stand to a block to count as against it.</summary>
    private const float Contact = 0.5f;

    public CoverField(IReadOnlyList<CoverDef> cover)
    {
        From = new Vec2[cover.Count];
        To = new Vec2[cover.Count];
        Radius = new float[cover.Count];
        for (var k = 0; k < cover.Count; k++)
        {
            From[k] = cover[k].From;
            To[k] = cover[k].To;
            Radius[k] = cover[k].Radius;
        }
    }

    public Vec2[] From { get; }
    public Vec2[] To { get; }
    public float[] Radius { get; }

    /// <summary>Whether a circle overlaps any block.</summary>
    [HotPath]
    public bool Covers(Vec2 point, float radius)
    {
        for (var k = 0; k < Radius.Length; k++)
        {
            var reach = radius + Radius[k];
            if (Geometry.DistanceSquaredToSegment(point, From[k], To[k]) < reach * reach)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Moves a circle out of every block it overlaps, to the block's surface along the line from the
    /// block's segment, or along <paramref name="fallback"/> when its centre lies on the segment.
    /// </summary>
    /// <returns>Whether the circle moved.</returns>
    [HotPath]
    public bool PushOut(ref Vec2 position, float radius, Vec2 fallback)
    {
        var moved = false;
        for (var k = 0; k < Radius.Length; k++)
        {
            var reach = radius + Radius[k];
            var closest = Geometry.ClosestOnSegment(position, From[k], To[k]);
            var away = position - closest;
            if (away.LengthSquared >= reach * reach)
            {
                continue;
            }
            position = closest + (away.Normalized(fallback.Normalized(Vec2.Right)) * reach);
            moved = true;
        }
        return moved;
    }

    /// <summary>The block a circle moving from → to touches first, and where it first touches it.</summary>
    /// <returns>The block's index, or -1 with <paramref name="stop"/> at <paramref name="to"/> when it touches none.</returns>
    [HotPath]
    public int Hit(Vec2 from, Vec2 to, float radius, out Vec2 stop)
    {
        var best = -1;
        var bestT = float.MaxValue;
        for (var k = 0; k < Radius.Length; k++)
        {
            var t = FirstTouch(from, to, From[k], To[k], radius + Radius[k]);
            if (t >= 0f && t < bestT)
            {
                bestT = t;
                best = k;
            }
        }
        stop = best < 0 ? to : from + ((to - from) * bestT);
        return best;
    }

    /// <summary>
    /// For a body stopped against a block, the unit direction along that block's face on the side
    /// nearer <paramref name="heading"/>; zero when it stands against none.
    /// </summary>
    [HotPath]
    public Vec2 Around(Vec2 position, float radius, Vec2 heading)
    {
        for (var k = 0; k < Radius.Length; k++)
        {
            var reach = radius + Radius[k] + Contact;
            var normal = position - Geometry.ClosestOnSegment(position, From[k], To[k]);
            if (normal.LengthSquared > reach * reach || normal.LengthSquared <= 0f)
            {
                continue;
            }
            normal = normal.Normalized();
            var face = new Vec2(-normal.Y, normal.X);
            return Dot(face, heading) < 0f ? -face : face;
        }
        return Vec2.Zero;
    }

    /// <summary>The first fraction of from → to at which the point comes within reach of a–b, or -1.</summary>
    private static float FirstTouch(Vec2 from, Vec2 to, Vec2 a, Vec2 b, float reach)
    {
        if (Geometry.DistanceSquaredToSegment(from, a, b) <= reach * reach)
        {
            return 0f;
        }

        var travel = to - from;
        var first = Earliest(EnterCircle(from, travel, a, reach), EnterCircle(from, travel, b, reach));
        if (a == b)
        {
            return first;
        }

        // The capsule's flat sides: the side the point starts on, within the segment's length.
        var axis = b - a;
        var length = MathF.Sqrt(axis.LengthSquared);
        var unit = axis / length;
        var normal = new Vec2(-unit.Y, unit.X);
        var offset = Dot(from - a, normal);
        var rate = Dot(travel, normal);
        if (rate == 0f)
        {
            return first;
        }
        var t = ((offset > 0f ? reach : -reach) - offset) / rate;
        var along = Dot(from + (travel * t) - a, unit);
        return t is >= 0f and <= 1f && along >= 0f && along <= length ? Earliest(first, t) : first;
    }

    /// <summary>When the point from + t·travel first enters the circle, t in [0, 1], or -1.</summary>
    private static float EnterCircle(Vec2 from, Vec2 travel, Vec2 centre, float reach)
    {
        var a = travel.LengthSquared;
        if (a <= 0f)
        {
            return -1f;
        }
        var offset = from - centre;
        var b = Dot(offset, travel);
        var discriminant = (b * b) - (a * (offset.LengthSquared - (reach * reach)));
        if (discriminant < 0f)
        {
            return -1f;
        }
        var t = (-b - MathF.Sqrt(discriminant)) / a;
        return t is >= 0f and <= 1f ? t : -1f;
    }

    private static float Earliest(float a, float b) => a < 0f ? b : b < 0f ? a : MathF.Min(a, b);

    private static float Dot(Vec2 a, Vec2 b) => (a.X * b.X) + (a.Y * b.Y);
}

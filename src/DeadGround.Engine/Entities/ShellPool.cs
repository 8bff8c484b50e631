using DeadGround.Core;

namespace DeadGround.Entities;

/// <summary>
/// Shells that land on a mark (a lobber's, or a lobbed weapon's) and direct bolts (an orbiter's),
/// struct-of-arrays, sized once.
/// </summary>
public sealed class ShellPool
{
    public ShellPool(int capacity)
    {
        Position = new Vec2[capacity];
        Target = new Vec2[capacity];
        Velocity = new Vec2[capacity];
        Damage = new float[capacity];
        BlastRadius = new float[capacity];
        TicksLeft = new int[capacity];
        OwnerType = new int[capacity];
        Direct = new bool[capacity];
        FromPlayer = new bool[capacity];
    }

    public int Count { get; private set; }

    public Vec2[] Position { get; }
    public Vec2[] Target { get; }
    public Vec2[] Velocity { get; }
    public float[] Damage { get; }
    public float[] BlastRadius { get; }
    public int[] TicksLeft { get; }

    /// <summary>The enemy type that fired it, for the damage record.</summary>
    public int[] OwnerType { get; }

    /// <summary>A bolt that flies straight and hits what it touches, rather than landing on a mark.</summary>
    public bool[] Direct { get; }
    public bool[] FromPlayer { get; }

    /// <summary>
    /// A shell that lands on <paramref name="target"/> after distance / speed (at least one tick), its
    /// velocity set to arrive exactly then.
    /// </summary>
    /// <returns>False when the pool is full.</returns>
    public bool Add(Vec2 from, Vec2 target, int ownerType, float speed, float damage, float blastRadius,
        bool fromPlayer = false)
    {
        var distance = MathF.Sqrt(from.DistanceSquaredTo(target));
        var ticks = Math.Max(1, (int)MathF.Ceiling(distance / MathF.Max(speed, 0.0001f) * GameTime.TicksPerSecond));
        if (!Place(from, (target - from) / (ticks * GameTime.SecondsPerTick), ownerType, damage, ticks))
        {
            return false;
        }
        var k = Count - 1;
        Target[k] = target;
        BlastRadius[k] = blastRadius;
        FromPlayer[k] = fromPlayer;
        return true;
    }

    /// <summary>A bolt flying at <paramref name="velocity"/> for at most <paramref name="ticks"/>.</summary>
    /// <returns>False when the pool is full.</returns>
    public bool AddDirect(Vec2 from, Vec2 velocity, int ownerType, float damage, int ticks)
    {
        if (!Place(from, velocity, ownerType, damage, Math.Max(1, ticks)))
        {
            return false;
        }
        Direct[Count - 1] = true;
        return true;
    }

    private bool Place(Vec2 from, Vec2 velocity, int ownerType, float damage, int ticks)
    {
        if (Count >= Position.Length)
        {
            return false;
        }
        var k = Count++;
        Position[k] = from;
        Target[k] = from;
        Velocity[k] = velocity;
        Damage[k] = damage;
        BlastRadius[k] = 0f;
        TicksLeft[k] = ticks;
        OwnerType[k] = ownerType;
        Direct[k] = false;
        FromPlayer[k] = false;
        return true;
    }

    public void RemoveAt(int index)
    {
        var last = --Count;
        Position[index] = Position[last];
        Target[index] = Target[last];
        Velocity[index] = Velocity[last];
        Damage[index] = Damage[last];
        BlastRadius[index] = BlastRadius[last];
        TicksLeft[index] = TicksLeft[last];
        OwnerType[index] = OwnerType[last];
        Direct[index] = Direct[last];
        FromPlayer[index] = FromPlayer[last];
    }

    public void Clear() => Count = 0;
}

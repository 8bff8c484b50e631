using DeadGround.Core;

namespace DeadGround.Entities;

/// <summary>The player's shots in flight, struct-of-arrays, sized once.</summary>
public sealed class ProjectilePool
{
    public ProjectilePool(int capacity)
    {
        Position = new Vec2[capacity];
        Velocity = new Vec2[capacity];
        Damage = new float[capacity];
        TicksLeft = new int[capacity];
        PierceLeft = new int[capacity];
        LastHit = new long[capacity];
        Split = new bool[capacity];
    }

    public int Count { get; private set; }

    public Vec2[] Position { get; }
    public Vec2[] Velocity { get; }
    public float[] Damage { get; }
    public int[] TicksLeft { get; }
    public int[] PierceLeft { get; }

    /// <summary>The id of the enemy this shot last went through, so it cannot hit it twice; 0 for none.</summary>
    public long[] LastHit { get; }

    /// <summary>Whether the shot came off a split, so it does not split again.</summary>
    public bool[] Split { get; }

    /// <summary>Adds a shot; one fired into a full pool is dropped.</summary>
    public void Add(Vec2 position, Vec2 velocity, float damage, int ticks, int pierce, bool split)
    {
        if (Count >= Position.Length)
        {
            return;
        }
        var k = Count++;
        Position[k] = position;
        Velocity[k] = velocity;
        Damage[k] = damage;
        TicksLeft[k] = ticks;
        PierceLeft[k] = pierce;
        LastHit[k] = 0;
        Split[k] = split;
    }

    public void RemoveAt(int index)
    {
        var last = --Count;
        Position[index] = Position[last];
        Velocity[index] = Velocity[last];
        Damage[index] = Damage[last];
        TicksLeft[index] = TicksLeft[last];
        PierceLeft[index] = PierceLeft[last];
        LastHit[index] = LastHit[last];
        Split[index] = Split[last];
    }

    public void Clear() => Count = 0;
}

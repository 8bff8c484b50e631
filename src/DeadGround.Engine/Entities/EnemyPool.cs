using DeadGround.Content;
using DeadGround.Core;

namespace DeadGround.Entities;

/// <summary>The live bodies, struct-of-arrays, sized once. Removing swaps the last body into the gap.</summary>
public sealed class EnemyPool
{
    private long _nextId = 1;

    public EnemyPool(int capacity)
    {
        Position = new Vec2[capacity];
        Velocity = new Vec2[capacity];
        Heading = new Vec2[capacity];
        Knockback = new Vec2[capacity];
        Health = new float[capacity];
        MaxHealth = new float[capacity];
        Speed = new float[capacity];
        Radius = new float[capacity];
        Armour = new float[capacity];
        ContactDamage = new float[capacity];
        KnockbackResistance = new float[capacity];
        Wander = new float[capacity];
        Id = new long[capacity];
        Type = new int[capacity];
        Timer = new int[capacity];
        State = new EnemyState[capacity];
        Elite = new EnemyElite[capacity];
        Generation = new byte[capacity];
    }

    public int Count { get; private set; }
    public bool IsFull => Count >= Position.Length;

    public Vec2[] Position { get; }
    public Vec2[] Velocity { get; }
    public Vec2[] Heading { get; }
    public Vec2[] Knockback { get; }
    public float[] Health { get; }
    public float[] MaxHealth { get; }
    public float[] Speed { get; }
    public float[] Radius { get; }
    public float[] Armour { get; }
    public float[] ContactDamage { get; }
    public float[] KnockbackResistance { get; }

    /// <summary>A runner's current turn off the straight line, in radians.</summary>
    public float[] Wander { get; }

    /// <summary>Unique for the run, from 1, so a shot can remember what it last hit across swaps.</summary>
    public long[] Id { get; }
    public int[] Type { get; }
    public int[] Timer { get; }
    public EnemyState[] State { get; }
    public EnemyElite[] Elite { get; }

    /// <summary>0 for a spawned body, 1 for what a split left behind.</summary>
    public byte[] Generation { get; }

    /// <summary>Places a body of the kind, its health and radius scaled; an elite takes the table's changes.</summary>
    /// <returns>The body's slot, or -1 when the pool is full.</returns>
    public int Add(Vec2 position, int type, in EnemyDef def, EnemyElite elite, EliteTuning elites, float scale,
        byte generation = 0)
    {
        if (IsFull)
        {
            return -1;
        }

        var k = Count++;
        var health = def.MaxHealth * scale * (elite == EnemyElite.None ? 1f : elites.HealthMultiplier);
        Position[k] = position;
        Velocity[k] = Vec2.Zero;
        Heading[k] = Vec2.Right;
        Knockback[k] = Vec2.Zero;
        Health[k] = health;
        MaxHealth[k] = health;
        Speed[k] = def.Speed * (elite == EnemyElite.Hasted ? elites.HastedSpeedMultiplier : 1f);
        Radius[k] = def.Radius * scale;
        Armour[k] = elite == EnemyElite.Armoured ? elites.ArmouredReduction : 0f;
        ContactDamage[k] = def.ContactDamage;
        KnockbackResistance[k] = def.KnockbackResistance;
        Wander[k] = 0f;
        Id[k] = _nextId++;
        Type[k] = type;
        Timer[k] = 0;
        State[k] = EnemyState.Chase;
        Elite[k] = elite;
        Generation[k] = generation;
        return k;
    }

    public void RemoveAt(int index)
    {
        var last = --Count;
        if (index == last)
        {
            return;
        }
        Position[index] = Position[last];
        Velocity[index] = Velocity[last];
        Heading[index] = Heading[last];
        Knockback[index] = Knockback[last];
        Health[index] = Health[last];
        MaxHealth[index] = MaxHealth[last];
        Speed[index] = Speed[last];
        Radius[index] = Radius[last];
        Armour[index] = Armour[last];
        ContactDamage[index] = ContactDamage[last];
        KnockbackResistance[index] = KnockbackResistance[last];
        Wander[index] = Wander[last];
        Id[index] = Id[last];
        Type[index] = Type[last];
        Timer[index] = Timer[last];
        State[index] = State[last];
        Elite[index] = Elite[last];
        Generation[index] = Generation[last];
    }

    public void Clear() => Count = 0;
}

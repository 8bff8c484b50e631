using DeadGround.Core;

namespace DeadGround.Entities;

/// <summary>XP gems on the floor, sized once.</summary>
public sealed class GemPool
{
    public GemPool(int capacity)
    {
        Position = new Vec2[capacity];
        Value = new float[capacity];
    }

    public int Count { get; private set; }

    public Vec2[] Position { get; }
    public float[] Value { get; }

    /// <summary>Drops a gem; one dropped into a full pool is lost.</summary>
    public void Add(Vec2 position, float value)
    {
        if (Count >= Position.Length)
        {
            return;
        }
        Position[Count] = position;
        Value[Count] = value;
        Count++;
    }

    public void RemoveAt(int index)
    {
        var last = --Count;
        Position[index] = Position[last];
        Value[index] = Value[last];
    }

    public void Clear() => Count = 0;
}

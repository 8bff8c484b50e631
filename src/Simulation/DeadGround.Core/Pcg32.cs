namespace DeadGround.Core;

/// <summary>A PCG32 generator (XSH-RR output on a 64-bit LCG): small, fast, and the same on every machine.</summary>
public struct Pcg32
{
    private const ulong Multiplier = 6364136223846793005UL;

    private ulong _state;
    private readonly ulong _increment;

    /// <param name="seed">The starting point.</param>
    /// <param name="stream">Which of the generator's independent sequences to walk.</param>
    public Pcg32(ulong seed, ulong stream)
    {
        _state = 0UL;
        _increment = (stream << 1) | 1UL;
        NextUInt();
        _state += seed;
        NextUInt();
    }

    public uint NextUInt()
    {
        var old = _state;
        _state = (old * Multiplier) + _increment;
        var shifted = (uint)(((old >> 18) ^ old) >> 27);
        var rotation = (int)(old >> 59);
        return (shifted >> rotation) | (shifted << ((-rotation) & 31));
    }

    /// <summary>A float in [0, 1), from the top 24 bits so every value is exact.</summary>
    public float NextFloat() => (NextUInt() >> 8) * (1f / 16777216f);

    public float NextFloat(float min, float max) => min + ((max - min) * NextFloat());

    /// <summary>An int in [min, maxExclusive); min when the range is empty.</summary>
    public int NextInt(int min, int maxExclusive)
    {
        if (maxExclusive <= min)
        {
            return min;
        }
        var range = (ulong)(maxExclusive - min);
        return min + (int)((NextUInt() * range) >> 32);
    }

    public float NextAngle() => NextFloat() * MathF.Tau;

    /// <summary>
    /// An index drawn by weight, from one draw over <paramref name="total"/>, the weights' sum; the last
    /// positive weight takes any rounding left over. -1 when no weight is positive.
    /// </summary>
    public int NextWeighted(ReadOnlySpan<float> weights, float total)
    {
        var point = NextFloat(0f, total);
        var chosen = -1;
        for (var k = 0; k < weights.Length; k++)
        {
            if (weights[k] <= 0f)
            {
                continue;
            }
            chosen = k;
            if (point < weights[k])
            {
                break;
            }
            point -= weights[k];
        }
        return chosen;
    }
}

using DeadGround.Core;

namespace DeadGround.Stats;

/// <summary>The player's stats: a base per stat, and the value after every modifier.</summary>
public sealed class StatBlock
{
    private const int Count = (int)Stat.HitInvulnerability + 1;

    private readonly float[] _base = new float[Count];
    private readonly float[] _added = new float[Count];
    private readonly float[] _scale = new float[Count];
    private readonly float[] _value = new float[Count];

    /// <summary>The value as of the last <see cref="Recompute"/>.</summary>
    public float this[Stat stat] => _value[(int)stat];

    public void SetBase(Stat stat, float value) => _base[(int)stat] = value;

    /// <summary>Each stat becomes (base + its Add values) × its Multiply values. Allocates nothing.</summary>
    [HotPath]
    public void Recompute(ReadOnlySpan<Modifier> modifiers)
    {
        Array.Clear(_added);
        Array.Fill(_scale, 1f);
        foreach (var modifier in modifiers)
        {
            var stat = (int)modifier.Stat;
            if (modifier.Op == ModifierOp.Multiply)
            {
                _scale[stat] *= modifier.Value;
            }
            else
            {
                _added[stat] += modifier.Value;
            }
        }

        for (var k = 0; k < Count; k++)
        {
            _value[k] = (_base[k] + _added[k]) * _scale[k];
        }
    }
}

using DeadGround.Core;

namespace DeadGround.Content;

public sealed class ArenaCatalogue
{
    private readonly IReadOnlyList<ArenaDef> _defs;
    private readonly CoverField[] _cover;

    public ArenaCatalogue(IReadOnlyList<ArenaDef> defs)
    {
        _defs = defs;
        _cover = new CoverField[defs.Count];
        for (var k = 0; k < defs.Count; k++)
        {
            _cover[k] = new CoverField(defs[k].Cover);
        }
    }

    public int Count => _defs.Count;

    public ArenaDef this[int index] => _defs[index];

    /// <summary>The arena's cover, built once.</summary>
    public CoverField CoverFor(int index) => _cover[index];

    /// <summary>The act-by-act path: a shuffle of the catalogue, a new one each time acts outrun it.</summary>
    public void DrawSequence(ref Pcg32 rng, int[] into) => Shuffle(ref rng, Count, into);

    /// <summary>Fills <paramref name="into"/> with back-to-back Fisher–Yates shuffles of 0..count−1.</summary>
    internal static void Shuffle(ref Pcg32 rng, int count, int[] into)
    {
        var order = new int[count];
        for (var start = 0; start < into.Length; start += count)
        {
            var length = Math.Min(count, into.Length - start);
            for (var k = 0; k < count; k++)
            {
                order[k] = k;
            }
            for (var k = count - 1; k > 0; k--)
            {
                var swap = rng.NextInt(0, k + 1);
                (order[k], order[swap]) = (order[swap], order[k]);
            }
            Array.Copy(order, 0, into, start, length);
        }
    }
}

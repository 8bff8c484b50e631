using DeadGround.Core;

namespace DeadGround.Content;

public sealed class BossCatalogue
{
    private readonly IReadOnlyList<BossDef> _defs;

    public BossCatalogue(IReadOnlyList<BossDef> defs)
    {
        _defs = defs;
    }

    public int Count => _defs.Count;

    public BossDef this[int index] => _defs[index];

    /// <summary>Which boss each act meets: a shuffle of the catalogue, a new one each time acts outrun it.</summary>
    public void DrawSequence(ref Pcg32 rng, int[] into) => ArenaCatalogue.Shuffle(ref rng, Count, into);
}

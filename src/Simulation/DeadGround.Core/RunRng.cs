namespace DeadGround.Core;

/// <summary>One generator per <see cref="RngStream"/>, all from the run's seed.</summary>
/// <remarks>A class, so the sim can hold it in a readonly field and still draw through a ref.</remarks>
public sealed class RunRng
{
    private readonly Pcg32[] _streams;

    public RunRng(ulong seed)
    {
        Seed = seed;
        _streams = new Pcg32[Enum.GetValues<RngStream>().Length];
        for (var k = 0; k < _streams.Length; k++)
        {
            _streams[k] = new Pcg32(seed, (ulong)k);
        }
    }

    public ulong Seed { get; }

    public ref Pcg32 Stream(RngStream stream) => ref _streams[(int)stream];
}

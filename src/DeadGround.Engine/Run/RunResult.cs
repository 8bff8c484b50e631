namespace DeadGround.Run;

/// <summary>The record of one run.</summary>
/// <param name="KilledBy">The enemy type that dealt the last hit of a lost run; -1 otherwise.</param>
/// <param name="Arenas">The act-by-act arena path, as catalogue indices.</param>
public sealed record RunResult(
    ulong Seed,
    ulong ContentHash,
    int Ticks,
    SimStatus Status,
    int Level,
    float Xp,
    int Kills,
    int[] KillsByType,
    float[] DamageByType,
    int[] OffersByUpgrade,
    int KilledBy,
    TakenUpgrade[] Upgrades,
    int[] Arenas,
    int ActsCleared);

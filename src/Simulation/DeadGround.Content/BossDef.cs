namespace DeadGround.Content;

/// <summary>A boss as bosses.json writes it.</summary>
public sealed record BossDef(
    string Id, string Name, BossKind Kind, float Radius, float Speed, BossTuning Tuning, float KnockbackResistance)
{
    /// <summary>The index of the boss's body in its pack's enemy catalogue; the pack sets it.</summary>
    public int EnemyType { get; init; }
}

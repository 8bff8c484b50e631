namespace DeadGround.Run;

/// <summary>The sim's own numbers, beside the content's: pool sizes, the player's body and feel.</summary>
public sealed record SimConfig
{
    public static readonly SimConfig Default = new();

    public int EnemyCapacity { get; init; } = 384;
    public int ProjectileCapacity { get; init; } = 768;
    public int GemCapacity { get; init; } = 768;
    public int ShellCapacity { get; init; } = 128;
    public float HashCellSize { get; init; } = 64f;

    public float PlayerRadius { get; init; } = 14f;
    public float ProjectileRadius { get; init; } = 4f;
    public float MoveSpeed { get; init; } = 230f;
    public float PlayerMaxHealth { get; init; } = 100f;

    /// <summary>The share of the gap to the wanted velocity closed each tick, while moving and while stopping.</summary>
    public float AccelerationFraction { get; init; } = 0.25f;
    public float DecelerationFraction { get; init; } = 0.3f;

    public float DodgeDistance { get; init; } = 150f;
    public int DodgeDurationTicks { get; init; } = 12;
    public float DodgeCooldownSeconds { get; init; } = 1.2f;
    public float DodgeInvulnerableSeconds { get; init; } = 0.15f;
    public float HitInvulnerableSeconds { get; init; } = 0.5f;

    public float KnockbackSpeed { get; init; } = 260f;

    /// <summary>The share of knockback lost each tick.</summary>
    public float KnockbackDecayFraction { get; init; } = 0.2f;

    /// <summary>The angle between neighbouring balls of one volley.</summary>
    public float FanSpreadRadians { get; init; } = 0.12f;

    public float PickupRadius { get; init; } = 90f;
    public float GemCollectRadius { get; init; } = 20f;
    public float GemAttractSpeed { get; init; } = 420f;
    public float EnemySeparationSpeed { get; init; } = 60f;
}

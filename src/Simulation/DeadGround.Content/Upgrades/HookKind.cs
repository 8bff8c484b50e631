namespace DeadGround.Upgrades;

/// <summary>The moments a card's effect can fire on; the sim keeps one bit per kind.</summary>
public enum HookKind
{
    Tick,
    ShotFired,
    ProjectileHit,
    EnemyKilled,
    DamageIncoming,
    DamageTaken,
    WaveCleared,
    DodgeEnded,
}

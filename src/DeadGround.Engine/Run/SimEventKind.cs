namespace DeadGround.Run;

/// <summary>What happened in a tick, for the shell's sounds and effects.</summary>
public enum SimEventKind
{
    ShotFired,
    ProjectileHit,
    ShotBlocked,
    EnemyHurt,
    EnemyKilled,
    GemDropped,
    GemCollected,
    LevelUp,
    PlayerHurt,
    PlayerDied,
    Revived,
    Explosion,
    HookEffect,
    ShellFired,
    ShellLanded,
    WaveCleared,
    BossArrived,
    BossPhase,
    BossStrike,
    BossSweep,
    BossKilled,
    ActCleared,
    ActStarted,
    PlayerWon,
}

namespace DeadGround.Core;

/// <summary>The run's separate random streams: draws on one never shift another.</summary>
public enum RngStream
{
    Arena,
    Boss,
    Spawn,
    EnemyAi,
    Cards,
    Crit,
}

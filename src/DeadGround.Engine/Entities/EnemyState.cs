namespace DeadGround.Entities;

/// <summary>Where a body is in its archetype's moves; every body starts in <see cref="Chase"/>.</summary>
public enum EnemyState : byte
{
    Chase,
    Standoff,
    Windup,
    Dash,
    Recover,
    Orbit,
}

/*
 * Names each player stat StatBlock stores, one array slot per member.
 */
namespace DeadGround.Stats;

/// <summary>Every number a card can move.</summary>
public enum Stat
{
    Damage,
    FireRate,
    ProjectileSpeed,
    ProjectileCount,
    ProjectileLifetime,
    Pierce,
    Spread,
    BlastRadius,
    MoveSpeed,
    MaxHealth,
    DodgeCooldown,
    PickupRadius,
    XpMultiplier,
    Armour,
    DodgeDistance,
    DodgeInvulnerability,
    /// <summary>
    /// Must stay last: StatBlock sizes its arrays as this value plus one.
    /// </summary>
    HitInvulnerability,
}

using DeadGround.Upgrades;

namespace DeadGround.Content;

/// <summary>A starting weapon as weapons.json writes it; its numbers are the bases of the player's stats.</summary>
public sealed record WeaponDef(
    string Id,
    string Name,
    string Description,
    WeaponKind Kind,
    float Damage,
    float ShotsPerSecond,
    float ProjectileSpeed,
    float SpreadRadians,
    int Pierce,
    float LifetimeSeconds,
    int ProjectileCount,
    float BlastRadius,
    IReadOnlyList<HookDef> Hooks);

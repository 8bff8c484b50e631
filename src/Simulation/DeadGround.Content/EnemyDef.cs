namespace DeadGround.Content;

/// <summary>An enemy kind as enemies.json writes it; a boss's body gets its resistance from bosses.json.</summary>
public sealed record EnemyDef(
    string Id,
    string Name,
    EnemyArchetype Archetype,
    float MaxHealth,
    float ContactDamage,
    float Speed,
    float Radius,
    float SpawnCost,
    float FirstMinute,
    float Weight,
    float WeightPerMinute,
    EnemyTuning Tuning,
    float KnockbackResistance = 0f);

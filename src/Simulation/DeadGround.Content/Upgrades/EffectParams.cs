namespace DeadGround.Upgrades;

/// <summary>An effect's numbers, in the order <see cref="EffectSchema.ParameterNames"/> gives; unused slots are 0.</summary>
public readonly record struct EffectParams(float P0, float P1, float P2);

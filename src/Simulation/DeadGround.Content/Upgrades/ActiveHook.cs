namespace DeadGround.Upgrades;

/// <summary>A hook the run has taken on; <paramref name="SourceId"/> is the card's index, or -1 for the weapon's own.</summary>
public readonly record struct ActiveHook(EffectId Effect, EffectParams Params, int SourceId);

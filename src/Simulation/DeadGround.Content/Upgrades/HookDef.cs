/*
 * A card hook: when it fires, which effect, with what numbers.
 */
namespace DeadGround.Upgrades;

public readonly record struct HookDef(HookKind On, EffectId Effect, EffectParams Params);

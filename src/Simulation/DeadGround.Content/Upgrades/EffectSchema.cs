/*
 * Maps each EffectId to the HookKind that fires it and to its parameter names. Both switches throw
 * ArgumentOutOfRangeException on a value outside the enum, so each new EffectId needs an arm in
 * both.
 */
namespace DeadGround.Upgrades;

/// <summary>
/// What each effect fires on and the names of the numbers it reads, in P0..P2 order, as the sim's
/// effect methods use them.
/// </summary>
public static class EffectSchema
{
    /// <summary>
    /// Several effects share a moment: for example, ExplodeOnHit, ChainToNearby and SplitOnHit all
    /// fire on ProjectileHit.
    /// </summary>
    public static HookKind KindOf(EffectId effect) => effect switch
    {
        EffectId.EchoRepeat or EffectId.HealthCostPerShot => HookKind.ShotFired,
        EffectId.ExplodeOnHit or EffectId.ChainToNearby or EffectId.SplitOnHit => HookKind.ProjectileHit,
        EffectId.LifestealOnKill => HookKind.EnemyKilled,
        EffectId.PulseAroundPlayer => HookKind.Tick,
        EffectId.EmpowerAfterHit or EffectId.ResetEscalation => HookKind.DamageTaken,
        EffectId.EscalateOnWaveCleared or EffectId.HealOnWaveCleared => HookKind.WaveCleared,
        EffectId.ImmuneToContactAtSpeed or EffectId.ReviveOnLethalHit => HookKind.DamageIncoming,
        EffectId.BurstOnDodgeEnd => HookKind.DodgeEnded,
        _ => throw new ArgumentOutOfRangeException(nameof(effect), effect, "Not an effect."),
    };

    /// <summary>
    /// The list's length is how many numbers an effect reads, from none for ResetEscalation to
    /// three for ChainToNearby, PulseAroundPlayer and BurstOnDodgeEnd; a name's position is its P
    /// slot.
    /// </summary>
    public static IReadOnlyList<string> ParameterNames(EffectId effect) => effect switch
    {
        EffectId.EchoRepeat => ["every", "fraction"],
        EffectId.HealthCostPerShot => ["cost"],
        EffectId.ExplodeOnHit => ["radius", "fraction"],
        EffectId.ChainToNearby => ["hops", "range", "fraction"],
        EffectId.SplitOnHit => ["share", "spreadDegrees"],
        EffectId.LifestealOnKill => ["heal", "cap"],
        EffectId.PulseAroundPlayer => ["radius", "fraction", "everyTicks"],
        EffectId.EmpowerAfterHit => ["scale"],
        EffectId.ResetEscalation => [],
        EffectId.EscalateOnWaveCleared => ["step"],
        EffectId.HealOnWaveCleared => ["heal"],
        EffectId.ImmuneToContactAtSpeed => ["speedFraction"],
        EffectId.ReviveOnLethalHit => ["health"],
        EffectId.BurstOnDodgeEnd => ["radius", "fraction", "knockback"],
        _ => throw new ArgumentOutOfRangeException(nameof(effect), effect, "Not an effect."),
    };
}

namespace DeadGround.Upgrades;

/// <summary>The effects the sim runs; <see cref="EffectSchema"/> says what each fires on and reads.</summary>
public enum EffectId
{
    EchoRepeat,
    HealthCostPerShot,
    ExplodeOnHit,
    ChainToNearby,
    SplitOnHit,
    LifestealOnKill,
    PulseAroundPlayer,
    EmpowerAfterHit,
    ResetEscalation,
    EscalateOnWaveCleared,
    HealOnWaveCleared,
    ImmuneToContactAtSpeed,
    ReviveOnLethalHit,
    BurstOnDodgeEnd,
}

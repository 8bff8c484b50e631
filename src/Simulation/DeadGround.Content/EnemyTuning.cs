using DeadGround.Core;

namespace DeadGround.Content;

/// <summary>An archetype's own numbers; a kind reads only those of its archetype, and the rest are 0.</summary>
public readonly record struct EnemyTuning(
    int TurnIntervalTicks,
    float TurnRadians,
    float StandoffRange,
    int AttackIntervalTicks,
    float ShellSpeed,
    float ShellDamage,
    float ShellBlastRadius,
    float TriggerRange,
    int WindupTicks,
    float DashSpeed,
    int DashTicks,
    int RecoverTicks,
    int SplitCount,
    float SplitScale,
    float OrbitRadius,
    float OrbitBias,
    float ShieldArcCosine,
    float ShieldTurnRadians)
{
    /// <summary>The cosine of a half arc in degrees, so a facing test is one dot product.</summary>
    public static float ArcCosine(float halfArcDegrees) => MathF.Cos(halfArcDegrees * (MathF.PI / 180f));

    public static float RadiansPerTick(float degreesPerSecond) =>
        degreesPerSecond * (MathF.PI / 180f) * GameTime.SecondsPerTick;
}

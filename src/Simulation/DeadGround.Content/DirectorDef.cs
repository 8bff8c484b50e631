using DeadGround.Core;

namespace DeadGround.Content;

/// <summary>director.json: the point budget and the wave rhythm.</summary>
public sealed record DirectorDef(
    float BudgetBase,
    float BudgetPerMinute,
    float BudgetPerMinuteSquared,
    int MaxEnemies,
    float SuppressionSeconds,
    float SpawnIntervalSeconds,
    int MaxSpawnsPerWave,
    float SpawnRadius,
    float SpawnRadiusJitter,
    float WaveFraction,
    float MinimumWaveCost,
    float ReleaseSeconds,
    float ClearedFraction,
    float WaveTimeoutSeconds,
    float LullSeconds,
    float LullSecondsPerMinute,
    float MinimumLullSeconds)
{
    /// <summary>The points the act has earned by this tick of its clock.</summary>
    public float BudgetAtTick(int tick)
    {
        var minutes = Ticks.MinutesAt(tick);
        return BudgetBase + (BudgetPerMinute * minutes) + (BudgetPerMinuteSquared * minutes * minutes);
    }
}

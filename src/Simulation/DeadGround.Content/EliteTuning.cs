namespace DeadGround.Content;

/// <summary>enemies.json's elites table: what makes a body elite, and how often one comes.</summary>
public readonly record struct EliteTuning(
    float HealthMultiplier,
    float SpawnCostMultiplier,
    float ArmouredReduction,
    float HastedSpeedMultiplier,
    string SplitInto,
    int SplitCount,
    float FirstMinute,
    float ChancePerMinute,
    float MaxChance)
{
    /// <summary>0 before <see cref="FirstMinute"/>, then growing by the minute up to <see cref="MaxChance"/>.</summary>
    public float ChanceAt(float minutes) =>
        minutes < FirstMinute ? 0f : MathF.Min(MaxChance, (minutes - FirstMinute) * ChancePerMinute);
}

namespace DeadGround.Core;

/// <summary>The fixed timestep: the sim only ever advances by whole ticks.</summary>
public static class GameTime
{
    public const int TicksPerSecond = 60;
    public const float SecondsPerTick = 1f / TicksPerSecond;
}

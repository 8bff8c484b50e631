namespace DeadGround.Core;

/// <summary>A whole number of ticks, converted from the seconds the content is written in.</summary>
public readonly struct Ticks
{
    public Ticks(int value)
    {
        Value = value;
    }

    public int Value { get; }

    /// <summary>The nearest whole tick to a time in seconds.</summary>
    public static Ticks FromSeconds(float seconds) => new((int)MathF.Round(seconds * GameTime.TicksPerSecond));

    /// <summary>
    /// The float divisor keeps the result fractional, so a tick partway through a minute gives a
    /// partial minute.
    /// </summary>
    public static float MinutesAt(int tick) => tick / (GameTime.TicksPerSecond * 60f);
}

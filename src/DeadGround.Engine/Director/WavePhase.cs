namespace DeadGround.Director;

public enum WavePhase
{
    /// <summary>A breather: nothing spawns.</summary>
    Lull,

    /// <summary>A wave's bodies come in bursts.</summary>
    Release,

    /// <summary>The wave is out; it is cleared when it is mostly dead, or when it has gone on too long.</summary>
    Hold,

    /// <summary>The act's waves are done: its boss comes, and nothing else spawns.</summary>
    Boss,
}

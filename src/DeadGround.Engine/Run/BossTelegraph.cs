namespace DeadGround.Run;

/// <summary>The warning the shell draws for what a boss is winding up.</summary>
public enum BossTelegraph
{
    None,
    Slam,
    Sweep,
    Fissure,
    Lunge,
    Crouch,
    Cut,
    Plant,
}

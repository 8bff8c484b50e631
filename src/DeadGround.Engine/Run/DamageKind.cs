namespace DeadGround.Run;

/// <summary>How a hit on the player arrived, for the hooks that care.</summary>
public enum DamageKind
{
    Contact,
    Blast,
    Bolt,
}

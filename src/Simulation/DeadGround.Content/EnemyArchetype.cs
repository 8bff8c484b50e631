namespace DeadGround.Content;

/// <summary>How a body moves and attacks; each has its intent in the sim.</summary>
public enum EnemyArchetype
{
    Runner,
    Lobber,
    Charger,
    Orbiter,
    Shielder,
    Boss,
}

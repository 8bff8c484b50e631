namespace DeadGround.Run;

/// <summary>A card the player took, when and at what level.</summary>
public sealed record TakenUpgrade(int Index, string Id, int Tick, int Level);

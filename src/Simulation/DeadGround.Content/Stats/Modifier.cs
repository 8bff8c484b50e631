namespace DeadGround.Stats;

/// <summary>One change to one stat; <paramref name="SourceId"/> is the card's registry index.</summary>
public readonly record struct Modifier(Stat Stat, ModifierOp Op, float Value, int SourceId);

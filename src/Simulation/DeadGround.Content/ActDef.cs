namespace DeadGround.Content;

/// <summary>One act: its waves, then a boss with this much health.</summary>
public readonly record struct ActDef(int Waves, float BossHealth);

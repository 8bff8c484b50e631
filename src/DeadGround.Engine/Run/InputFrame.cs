using DeadGround.Core;

namespace DeadGround.Run;

/// <summary>One tick of the player's input, as the shell reads it.</summary>
/// <param name="AimRange">How far off a lobbed shell lands; 0 for as far as it flies.</param>
public readonly record struct InputFrame(Vec2 Move, Vec2 Aim, bool Fire, bool Dodge, float AimRange = 0f);

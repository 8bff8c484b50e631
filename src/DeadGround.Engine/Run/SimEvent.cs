using DeadGround.Core;

namespace DeadGround.Run;

/// <param name="Target">The enemy id it concerns, or 0.</param>
public readonly record struct SimEvent(SimEventKind Kind, Vec2 Position, Vec2 Direction, float Value, long Target);

using DeadGround.Core;

namespace DeadGround.Content;

/// <summary>A block of cover: a disc where <paramref name="From"/> equals <paramref name="To"/>, else a capsule.</summary>
public readonly record struct CoverDef(Vec2 From, Vec2 To, float Radius);

/*
 * Names the two boss kinds, Breaker and Harrier.
 */
namespace DeadGround.Content;

public enum BossKind
{
    Breaker,
    Harrier,
}

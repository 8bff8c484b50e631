/*
 * A body's elite kind; anything but None multiplies its health.
 */
namespace DeadGround.Entities;

public enum EnemyElite : byte
{
    None,
    Armoured,
    Hasted,
    Splitting,
}

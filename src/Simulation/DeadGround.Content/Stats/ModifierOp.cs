/*
 * StatBlock.Recompute sums the Add values onto the base, then applies every Multiply.
 */
namespace DeadGround.Stats;

public enum ModifierOp
{
    Add,
    Multiply,
}

/*
 * The four upgrade categories, in declaration order from Offence to Transformative.
 */
namespace DeadGround.Upgrades;

public enum UpgradeCategory
{
    Offence,
    Defence,
    Utility,
    Transformative,
}

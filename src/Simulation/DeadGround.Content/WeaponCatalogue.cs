/*
 * Holds the weapon definitions in order and looks one up by id with an ordinal, case-sensitive
 * scan, where the earliest duplicate wins.
 */
namespace DeadGround.Content;

public sealed class WeaponCatalogue
{
    private readonly IReadOnlyList<WeaponDef> _defs;

    public WeaponCatalogue(IReadOnlyList<WeaponDef> defs)
    {
        _defs = defs;
    }

    public int Count => _defs.Count;

    public WeaponDef this[int index] => _defs[index];

    /// <summary>The weapon's index, or -1 when there is none of that id.</summary>
    public int IndexOf(string id)
    {
        for (var k = 0; k < _defs.Count; k++)
        {
            if (string.Equals(_defs[k].Id, id, StringComparison.Ordinal))
            {
                return k;
            }
        }
        return -1;
    }

    /// <summary>
    /// Converts degrees to radians: 90 gives π/2, about 1.5708.
    /// </summary>
    public static float Radians(float degrees) => degrees * (MathF.PI / 180f);
}

namespace DeadGround.Content;

public enum WeaponKind
{
    /// <summary>Volleys of balls that fly, pierce, and stop on cover.</summary>
    Projectile,

    /// <summary>Shells that land on a mark at the aimed range and burst there.</summary>
    Lobbed,
}

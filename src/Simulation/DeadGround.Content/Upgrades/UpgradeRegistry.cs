namespace DeadGround.Upgrades;

/// <summary>The card pool, indexed in upgrades.json's order.</summary>
public sealed class UpgradeRegistry
{
    /// <summary>No cards: nothing is ever offered, so a run never pauses for one.</summary>
    public static readonly UpgradeRegistry Empty = new(Array.Empty<UpgradeDef>());

    private readonly IReadOnlyList<UpgradeDef> _defs;

    public UpgradeRegistry(IReadOnlyList<UpgradeDef> defs)
    {
        _defs = defs;
    }

    public int Count => _defs.Count;

    public UpgradeDef this[int index] => _defs[index];
}

namespace DeadGround.Upgrades;

/// <summary>A card on offer; <paramref name="Index"/> is its registry index.</summary>
public readonly record struct UpgradeCard(
    int Index, string Id, string Name, string Description, Rarity Rarity, UpgradeCategory Category);

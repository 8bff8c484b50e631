namespace DeadGround.Upgrades;

/// <summary>In the order of progression.json's rarityWeights, one weight each.</summary>
public enum Rarity
{
    Common,
    Uncommon,
    Rare,
    Legendary,
}

using DeadGround.Stats;

namespace DeadGround.Upgrades;

/// <summary>One card as upgrades.json writes it.</summary>
/// <param name="BotValue">How much an automatic player wants the card.</param>
/// <param name="RequiresWeapons">The weapons it is dealt to; null for any weapon.</param>
public sealed record UpgradeDef(
    string Id,
    string Name,
    string Description,
    Rarity Rarity,
    UpgradeCategory Category,
    int MaxStacks,
    int MinLevel,
    IReadOnlyList<Modifier> Modifiers,
    IReadOnlyList<HookDef> Hooks,
    float BotValue,
    IReadOnlyList<string>? RequiresWeapons);
